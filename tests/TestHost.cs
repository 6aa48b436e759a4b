/*
 * Builds the one shared SQLite database from the package schema and the host schema, creates the
 * UserConnection on it and starts the message channel manager with a channel that records each
 * posted status, all on first use of the class. The query helpers open a new connection per call
 * and bind positional @p0, @p1… parameters. WaitUntil polls a condition, and StandIn starts a node
 * script, learns its port from its first output line and keeps the later lines for tests to
 * search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Talneren.Sender.BpmSmsIntegration;
using Talneren.Sender.BpmSmsIntegration.Entities;
using Terrasoft.Core;
using Terrasoft.Messaging.Common;
using Xunit;

// The package keeps process-wide state (the first UserConnection, counters per bulk, pooled
// connections), so the tests share one database and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talneren.Sender.BpmSmsIntegration.Tests
{
	/// <summary>
	/// Does the CRM's part for the tests: one database made from the two schema files, the message
	/// channel manager with a channel that records what is posted, and the SMSC stand-ins.
	/// </summary>
	public static class TestHost
	{
		/// <summary>
		/// Initialized before the static constructor body, which uses it to find the schema files.
		/// </summary>
		public static readonly string Root = FindRoot();
		public static readonly UserConnection UserConnection;
		/// <summary>
		/// Written by the recording channel and read by PostedFor, both under a lock on this list.
		/// </summary>
		public static readonly List<UpdateStatusMessage> Posted = new List<UpdateStatusMessage>();
		private static readonly string ConnectionString;

		static TestHost()
		{
			// A new file name per run, so runs never share a database.
			var path = Path.Combine(Path.GetTempPath(), $"bpmsms-tests-{Guid.NewGuid()}.db");
			ConnectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
			// ExecuteNonQuery runs every statement in the file; the package schema goes in before
			// the host schema.
			Execute(File.ReadAllText(Path.Combine(Root, "src", "schema.sql")));
			Execute(File.ReadAllText(Path.Combine(Root, "stubs", "Terrasoft", "schema.sql")));
			UserConnection = new UserConnection(path);
			// The channel is registered before Start.
			MsgChannelManager.Instance.Channels["page"] = new RecordingChannel();
			MsgChannelManager.Instance.Start();
		}

		private static string FindRoot()
		{
			var directory = AppContext.BaseDirectory;
			// Walks up from the build output folder until a folder holding stubs/smsc is found.
			while (!Directory.Exists(Path.Combine(directory, "stubs", "smsc")))
			{
				directory = Path.GetDirectoryName(directory);
			}
			return directory;
		}

		public static void Execute(string sql, params object[] values)
		{
			using (var connection = new SqliteConnection(ConnectionString))
			using (var command = Command(connection, sql, values))
			{
				command.ExecuteNonQuery();
			}
		}

		public static List<object> Column(string sql, params object[] values)
		{
			var result = new List<object>();
			using (var connection = new SqliteConnection(ConnectionString))
			using (var command = Command(connection, sql, values))
			using (var reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					result.Add(reader.GetValue(0));
				}
			}
			return result;
		}

		/// <summary>
		/// Reads the whole first column and returns its first value, or null when there are no
		/// rows.
		/// </summary>
		public static object Scalar(string sql, params object[] values) => Column(sql, values).FirstOrDefault();

		private static SqliteCommand Command(SqliteConnection connection, string sql, object[] values)
		{
			connection.Open();
			var command = connection.CreateCommand();
			command.CommandText = sql;
			for (var i = 0; i < values.Length; i++)
			{
				// GUIDs are bound as their string form and booleans as 1 or 0, matching how rows
				// are read back; null becomes DBNull.
				var value = values[i] is Guid guid ? guid.ToString() : values[i] is bool flag ? (flag ? 1 : 0) : values[i];
				// Names follow argument positions: values[0] is @p0, values[1] is @p1.
				command.Parameters.AddWithValue("@p" + i, value ?? DBNull.Value);
			}
			return command;
		}

		public static void WaitUntil(Func<bool> condition, string what)
		{
			var watch = Stopwatch.StartNew();
			while (!condition())
			{
				// The condition is checked every 50 ms; the test fails once 15 seconds pass
				// without it holding.
				Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "Timed out waiting: " + what);
				Thread.Sleep(50);
			}
		}

		public static List<UpdateStatusMessage> PostedFor(Guid bulkId)
		{
			lock (Posted)
			{
				return Posted.Where(m => m.BulkId == bulkId).ToList();
			}
		}

		private class RecordingChannel : IMsgChannel
		{
			public string Name => "page";

			public void PostMessage(SimpleMessage message)
			{
				// Every posted message must come from the integration handler, or the posting call
				// fails.
				Assert.Equal("BpmSmsIntegrationHandler", message.Header.Sender);
				lock (Posted)
				{
					// The body is JSON text of an UpdateStatusMessage.
					Posted.Add(JsonConvert.DeserializeObject<UpdateStatusMessage>((string)message.Body));
				}
			}
		}
	}

	/// <summary>A node stand-in (SMSC or Zagruzka) started for the run, with what it printed.</summary>
	public class StandIn
	{
		private readonly List<string> _lines = new List<string>();

		public StandIn(string script, params string[] arguments)
		{
			// Runs from the root so the relative script paths resolve.
			var start = new ProcessStartInfo("node") { RedirectStandardOutput = true, WorkingDirectory = TestHost.Root };
			start.ArgumentList.Add(script);
			start.ArgumentList.Add("--port");
			// The script is given port 0 and is expected to print its real port first; the text
			// after the last colon is parsed, so a first line ending in ":40123" gives 40123.
			start.ArgumentList.Add("0");
			foreach (var argument in arguments)
			{
				start.ArgumentList.Add(argument);
			}
			var process = Process.Start(start);
			// The node process is killed when the test process exits.
			AppDomain.CurrentDomain.ProcessExit += (sender, args) => process.Kill();
			var first = process.StandardOutput.ReadLine();
			Port = int.Parse(first.Substring(first.LastIndexOf(':') + 1));
			// A background thread keeps draining output so later lines are captured while tests
			// run.
			new Thread(() =>
			{
				string line;
				while ((line = process.StandardOutput.ReadLine()) != null)
				{
					lock (_lines)
					{
						_lines.Add(line);
					}
				}
			}) { IsBackground = true }.Start();
		}

		public int Port { get; }

		/// <summary>
		/// Returns a copy of the matching lines, taken under the same lock the reader thread uses.
		/// </summary>
		public List<string> Lines(string containing)
		{
			lock (_lines)
			{
				return _lines.Where(l => l.Contains(containing)).ToList();
			}
		}
	}
}
