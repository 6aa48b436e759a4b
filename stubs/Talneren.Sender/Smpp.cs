// Stand-in for the sender library's SMPP types (Talneren.Sender.Smpp), written for this package's
// build and tests: messages, connection properties, the SMPP 3.4 values and the connection pool.
using System.Collections.Generic;
using Talneren.Sender.Core;

namespace Talneren.Sender.Smpp
{
	public class SimpleTextMessage : IMessage
	{
		public string SourceAddress { get; set; }
		public string DestinationAddress { get; set; }
		public string Text { get; set; }
	}

	public class TextMessage : SimpleTextMessage
	{
		public ISession Session { get; set; }
	}

	/// <summary>Compared by value: equal properties stand for the same connection.</summary>
	public record SmppConnectionProperties
	{
		public string Host { get; set; }
		public int Port { get; set; }
		public string SystemId { get; set; }
		public string Password { get; set; }
		public string SystemType { get; set; }
		/// <summary>Messages a second; 0 sends without a pause.</summary>
		public uint MaxSpeed { get; set; }
		public InterfaceVersion Version { get; set; } = InterfaceVersion.V34;
		public NumberingPlanIndicator Npi { get; set; }
		public TypeOfNumber Ton { get; set; }
		public DataCoding Encoding { get; set; }
	}

	public enum InterfaceVersion : byte
	{
		V33 = 0x33,
		V34 = 0x34
	}

	public enum NumberingPlanIndicator : byte
	{
		Unknown = 0,
		ISDN = 1,
		Data = 3,
		National = 8,
		Internet = 14
	}

	public enum TypeOfNumber : byte
	{
		Unknown = 0,
		International = 1,
		National = 2,
		NetworkSpecific = 3,
		Subscriber = 4,
		Alphanumeric = 5,
		Abbreviated = 6
	}

	public enum DataCoding : byte
	{
		Default = 0,
		IA5 = 1,
		Latin1 = 3,
		UnicodeUTF16UCS2 = 8
	}

	/// <summary>
	/// Keeps one connection per set of property values for the life of the process.
	/// </summary>
	public static class SmppConnectionFactory
	{
		private static readonly Dictionary<SmppConnectionProperties, SmppConnection> Connections =
			new Dictionary<SmppConnectionProperties, SmppConnection>();

		public static IProviderConnection GetConnection(SmppConnectionProperties properties)
		{
			lock (Connections)
			{
				if (!Connections.TryGetValue(properties, out var connection))
				{
					connection = new SmppConnection(properties);
					Connections.Add(properties, connection);
				}
				return connection;
			}
		}

		/// <summary>Unbinds and closes the connection of these properties, if there is one.</summary>
		public static void RemoveConnection(SmppConnectionProperties properties)
		{
			SmppConnection connection;
			lock (Connections)
			{
				if (!Connections.Remove(properties, out connection))
				{
					return;
				}
			}
			connection.Close(true);
		}
	}
}
