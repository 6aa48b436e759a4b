// Example host: a console program that does the CRM's part for the package. It makes the database,
// starts the message channels and the provider connections, then runs the commands it reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.Logging;
using Common.Logging.Simple;
using Microsoft.Data.Sqlite;
using Talneren.Sender.BpmSmsIntegration.Entities;
using Talneren.Sender.BpmSmsIntegration.Enums;
using Talneren.Sender.BpmSmsIntegration.Zagruzka;
using Talneren.Sender.Smpp;
using Terrasoft.Core;
using Terrasoft.Messaging.Common;

namespace Talneren.Sender.BpmSmsIntegration.Example
{
	internal static class Program
	{
		/// <summary>
		/// Printed for an unknown command and, through the catch in Main, when a word is missing or
		/// fails to parse. Each TEXT is the rest of the line, so it may hold spaces; every other
		/// argument is one word without spaces.
		/// </summary>
		private const string Usage = "usage: start-bulk BULK | test BULK PHONE CONTACT"
			+ " | contact-sms PROVIDER CONTACT Mobile,Business,Other all|one SENDER TEXT"
			+ " | panel-sms PROVIDER Contact|Account RECORD PHONE SENDER TEXT | cancel BULK | validate TEXT"
			+ " | reopen PROVIDER | limit-inc contact|account ID CATEGORY TYPE | limited BULK CATEGORY TYPE"
			+ " | viber URL LOGIN PASSWORD SENDER PHONE AUDIENCE BULK TEXT";

		/// <summary>
		/// Shared by Main and Run: Main builds all of them once before reading any command, and Run
		/// assumes they are set.
		/// </summary>
		private static UserConnection _userConnection;
		private static DataStorage _storage;
		private static SmsSender _sender;
		private static SmppConnectionConstructor _constructor;
		// Provider properties as last loaded, to close their connections when a provider changes.
		private static Dictionary<Guid, SmppConnectionProperties> _loadedProviders;

		private static void Main(string[] args)
		{
			// The first command-line argument names the SQLite file; without one it is sms.db,
			// relative to the working directory.
			var databasePath = args.Length > 0 ? args[0] : "sms.db";
			// The schema scripts run only when the file is missing, and an existing file is used
			// as it is. A run that fails part way through the scripts still leaves a file, and the
			// next start then does not set it up again.
			if (!File.Exists(databasePath))
			{
				// Opening the connection creates the file. The package script and then the host
				// script are joined into one command text, and Microsoft.Data.Sqlite runs each
				// statement in it.
				using (var connection = new SqliteConnection("Data Source=" + databasePath))
				using (var command = connection.CreateCommand())
				{
					connection.Open();
					command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "package-schema.sql"))
						+ File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "host-schema.sql"));
					command.ExecuteNonQuery();
				}
			}
			// Set before the package objects below are built, so loggers obtained from then on use
			// this adapter.
			LogManager.Adapter = new ConsoleLoggerFactoryAdapter();
			// Registered under the same key as the channel's Name, and the manager is started
			// before any sender is built.
			MsgChannelManager.Instance.Channels["console"] = new ConsoleChannel();
			MsgChannelManager.Instance.Start();

			_userConnection = new UserConnection(databasePath);
			_storage = new DataStorage(_userConnection);
			_sender = new SmsSender(_userConnection);
			_constructor = new SmppConnectionConstructor(_userConnection);
			// The snapshot is taken before the connections are constructed, and reopen later
			// passes these values as the old properties. A repeated provider Id would make
			// ToDictionary throw.
			_loadedProviders = _storage.GetProvidersConnectionProperties().ToDictionary(p => p.Id, p => p.Properties);
			_constructor.ConstructForExistProviders();
			Console.WriteLine($"{_loadedProviders.Count} provider(s) started; type commands, one a line");

			string line;
			// ReadLine gives null at the end of input, which ends the program; each line is one
			// command.
			while ((line = Console.ReadLine()) != null)
			{
				try
				{
					// Empty entries are dropped so that repeated spaces do not shift word
					// positions. The raw line is passed along so that Text can keep the spacing
					// inside message text.
					Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), line);
				}
				catch (Exception exception) when (exception is FormatException || exception is ArgumentException
					|| exception is IndexOutOfRangeException)
				{
					// Guid.Parse throws FormatException, Enum.Parse throws ArgumentException, and
					// a missing word throws IndexOutOfRangeException. Any such exception thrown
					// deeper in a call also lands here and prints the usage instead of its own
					// message.
					Console.WriteLine(Usage);
				}
				catch (Exception exception)
				{
					Console.WriteLine("error: " + exception.Message);
				}
			}
		}

		// The text argument is the rest of the line from the given word on.
		private static string Text(string line, int word)
		{
			// Splitting into at most word + 1 parts leaves everything from that word on in the
			// last part. For "validate Hi there" and word 1 the parts are validate and "Hi there".
			// A line with fewer words throws IndexOutOfRangeException, which prints the usage.
			var words = line.Split(' ', word + 1, StringSplitOptions.RemoveEmptyEntries);
			return words[word];
		}

		private static void Run(string[] words, string line)
		{
			// A blank or all-space line has no words and is skipped without output.
			if (words.Length == 0)
			{
				return;
			}
			switch (words[0])
			{
				case "start-bulk":
					Console.WriteLine(_sender.StartBulk(Guid.Parse(words[1])));
					break;
				case "test":
					Console.WriteLine(_sender.SendTestMessage(Guid.Parse(words[1]), words[2], Guid.Parse(words[3])));
					break;
				case "contact-sms":
					// Enum.Parse takes a comma list such as Mobile,Business and combines the named
					// values, so the list must contain no spaces. A fifth word other than all or
					// one throws FormatException.
					_sender.SendContactSms(new ContactSmsProperties
					{
						ProviderId = Guid.Parse(words[1]),
						ContactId = Guid.Parse(words[2]),
						UsingNumberTypes = Enum.Parse<UsingNumberTypes>(words[3]),
						UsingAllNumbers = words[4] == "all" ? true : words[4] == "one" ? false : throw new FormatException(),
						SenderName = words[5],
						Text = Text(line, 6)
					});
					Console.WriteLine("queued");
					break;
				case "panel-sms":
					// Schema is passed exactly as typed (Contact or Account per the usage), with
					// no check here.
					Console.WriteLine(_sender.SendActionPanelSms(new ActionPanelSmsProperties
					{
						ProviderId = Guid.Parse(words[1]),
						Schema = words[2],
						Id = Guid.Parse(words[3]),
						Phone = words[4],
						SenderName = words[5],
						Text = Text(line, 6)
					}));
					break;
				case "cancel":
					_sender.CancelBulk(Guid.Parse(words[1]));
					Console.WriteLine("stopped");
					break;
				case "validate":
					var result = _sender.ValidateMacros(Text(line, 1));
					Console.WriteLine(result.Success ? "valid" : "unknown columns: " + string.Join(", ", result.NotFoundColumns)
						+ "; unknown settings: " + string.Join(", ", result.NotFoundSettings));
					break;
				case "reopen":
					var providerId = Guid.Parse(words[1]);
					var provider = _storage.GetProviderConnectionProperties(providerId);
					// A provider missing from the snapshot leaves oldProperties null.
					_loadedProviders.TryGetValue(providerId, out var oldProperties);
					// An inactive provider gets null as its new properties.
					var newProperties = provider.IsActive ? provider.Properties : null;
					_constructor.ConstructForProvider(providerId, newProperties, oldProperties);
					// The snapshot then holds what was just passed, null included, so the next
					// reopen of this provider compares against it.
					_loadedProviders[providerId] = newProperties;
					// Shows the state of the connection SmppConnectionFactory keeps for the new
					// property values, or closed when there are none.
					Console.WriteLine(newProperties == null ? "closed" : SmppConnectionFactory.GetConnection(newProperties).State.ToString());
					break;
				case "limit-inc":
					var id = Guid.Parse(words[2]);
					// Only the words contact or account are accepted. The id goes to the matching
					// slot of Inc and Guid.Empty goes to the other, so limit-inc account X C T
					// calls Inc(Guid.Empty, X, C, T).
					var isContact = words[1] == "contact" ? true : words[1] == "account" ? false : throw new FormatException();
					new LimitSentService(_userConnection).Inc(isContact ? id : Guid.Empty, isContact ? Guid.Empty : id,
						Guid.Parse(words[3]), Guid.Parse(words[4]));
					Console.WriteLine("recorded");
					break;
				case "limited":
					var audience = _storage.GetBulkAudience(Guid.Parse(words[1]));
					// The command lists CATEGORY before TYPE, but the call gets TYPE (words[3])
					// before CATEGORY (words[2]).
					var limited = new LimitSentService(_userConnection).GetLimitedAudience(audience, Guid.Parse(words[3]), Guid.Parse(words[2]));
					Console.WriteLine($"{limited.Count} reached the limit");
					foreach (var recipient in limited)
					{
						Console.WriteLine($"{recipient.AudienceId} contact {recipient.ContactId} account {recipient.AccountId} {recipient.Phone}");
					}
					break;
				case "viber":
					// The Viber settings exist only for this call, built from the words; none of
					// them are kept between commands.
					var settings = new ViberSettings
					{
						ServiceUrl = words[1],
						AuthData = new ViberAuthData { Login = words[2], Password = words[3], SenderName = words[4] }
					};
					// Words 6 and 7 are AUDIENCE and BULK, the text runs from word 8 to the end,
					// and PHONE (word 5) goes last.
					Console.WriteLine(ViberSender.Send(settings, Guid.Parse(words[6]), Guid.Parse(words[7]), Text(line, 8), words[5]));
					break;
				default:
					Console.WriteLine(Usage);
					break;
			}
		}

		/// <summary>The host's client channel: prints every posted message.</summary>
		private class ConsoleChannel : IMsgChannel
		{
			/// <summary>
			/// Equal to the key Main stores this channel under.
			/// </summary>
			public string Name => "console";

			public void PostMessage(SimpleMessage message)
			{
				Console.WriteLine($"posted by {message.Header.Sender}: {message.Body}");
			}
		}

		private class ConsoleLoggerFactoryAdapter : AbstractSimpleLoggerFactoryAdapter
		{
			/// <summary>
			/// Logs every level and shows the level, time and logger name, with the time as hours,
			/// minutes and seconds only.
			/// </summary>
			public ConsoleLoggerFactoryAdapter() : base(LogLevel.All, true, true, true, "HH:mm:ss")
			{
			}

			protected override ILog CreateLogger(string name, LogLevel level, bool showLevel, bool showDateTime,
				bool showLogName, string dateTimeFormat)
			{
				return new ConsoleLogger(name, level, showLevel, showDateTime, showLogName, dateTimeFormat);
			}
		}

		private class ConsoleLogger : AbstractSimpleLogger
		{
			public ConsoleLogger(string name, LogLevel level, bool showLevel, bool showDateTime, bool showLogName,
				string dateTimeFormat) : base(name, level, showLevel, showDateTime, showLogName, dateTimeFormat)
			{
			}

			protected override void WriteInternal(LogLevel level, object message, Exception exception)
			{
				// The base class's FormatOutput builds the whole entry, including any exception,
				// and it is written with a single WriteLine.
				var output = new StringBuilder();
				FormatOutput(output, level, message, exception);
				Console.WriteLine(output);
			}
		}
	}
}
