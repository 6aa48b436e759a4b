// Stand-in for the CRM host's settings, utilities and client message channels
// (Terrasoft.Core.Configuration, Terrasoft.Common, Terrasoft.Messaging.Common).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Terrasoft.Core;
using Terrasoft.Core.DB;

namespace Terrasoft.Core.Configuration
{
	/// <summary>Reads the host's settings table (Code, Value).</summary>
	public static class SysSettings
	{
		public static bool TryGetValue(UserConnection userConnection, string code, out object value)
		{
			var select = new Select(userConnection)
				.Column("Value")
				.From("SysSettings")
				.Where("Code").IsEqual(Column.Parameter(code));
			using (var dbExecutor = userConnection.EnsureDBConnection())
			using (var reader = select.ExecuteReader(dbExecutor))
			{
				value = reader.Read() ? reader.GetValue(0) : null;
				return value != null;
			}
		}
	}
}

namespace Terrasoft.Common
{
	public static class DictionaryUtilities
	{
		public static void AddRange<TKey, TValue>(IDictionary<TKey, TValue> target, IDictionary<TKey, TValue> source)
		{
			foreach (var pair in source)
			{
				target.Add(pair.Key, pair.Value);
			}
		}
	}
}

namespace Terrasoft.Messaging.Common
{
	/// <summary>A channel to the host's client pages.</summary>
	public interface IMsgChannel
	{
		string Name { get; }
		void PostMessage(SimpleMessage message);
	}

	public class MsgHeader
	{
		public string Sender { get; set; }
	}

	public class SimpleMessage
	{
		public Guid Id { get; set; }
		public object Body { get; set; }
		public MsgHeader Header { get; } = new MsgHeader();
	}

	/// <summary>The host starts the manager and adds its channels.</summary>
	public class MsgChannelManager
	{
		public static MsgChannelManager Instance { get; } = new MsgChannelManager();

		public static bool IsRunning { get; private set; }

		public IDictionary<string, IMsgChannel> Channels { get; } = new ConcurrentDictionary<string, IMsgChannel>();

		public void Start()
		{
			IsRunning = true;
		}
	}
}
