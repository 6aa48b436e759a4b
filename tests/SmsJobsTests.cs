/*
 * Drives SmsSender end to end against the SMSC node processes and the shared database. Each test
 * creates its own bulks, contacts and accounts under new GUIDs, so leftovers from other tests do
 * not match its queries. Sending finishes after StartBulk returns, so outcomes are polled with
 * WaitUntil against the SMSC's printed lines, the status columns and the notifications PostedFor
 * filters by bulk. Using a Gateway member first runs its static setup, which binds the providers
 * before any test reads them.
 */
using System;
using System.Linq;
using System.Threading;
using Talneren.Sender.BpmSmsIntegration.Entities;
using Talneren.Sender.BpmSmsIntegration.Enums;
using Talneren.Sender.Core;
using Talneren.Sender.Smpp;
using Xunit;
using static Talneren.Sender.BpmSmsIntegration.Tests.Gateway;
using static Talneren.Sender.BpmSmsIntegration.Tests.TestHost;

namespace Talneren.Sender.BpmSmsIntegration.Tests
{
	public class SmsJobsTests
	{
		private readonly SmsSender _sender;
		private readonly DataStorage _storage = new DataStorage(UserConnection);

		public SmsJobsTests()
		{
			_sender = new SmsSender(UserConnection);
		}

		/// <summary>
		/// Connections are found by these properties, so rereading them after a provider row
		/// changes gives the properties of the new connection.
		/// </summary>
		private SmppConnectionProperties Properties(Guid providerId) =>
			_storage.GetProviderConnectionProperties(providerId).Properties;

		/// <summary>
		/// Ordered by rowid, so messages come back in the order they were logged.
		/// </summary>
		private static string[] Log(Guid providerId) =>
			Column("SELECT SmrMessage FROM SmrSmsProviderLog WHERE SmrProviderId = @p0 ORDER BY rowid", providerId)
				.Cast<string>().ToArray();

		[Fact]
		public void Start_BindsActiveProvidersAndLogsWhatFailed()
		{
			Assert.Equal(ConnectionState.Bounded, SmppConnectionFactory.GetConnection(Properties(Active)).State);
			Assert.Equal(new[] { "Connecting", "Bounded" }, Log(Active).Take(2));

			// The refused bind leaves no usable connection, so starting a bulk on this provider
			// answers ConnectionClosed instead of sending.
			Assert.Contains(Log(WrongPassword), message => message.Contains("refused"));
			var bulkId = AddBulk(WrongPassword, "Hello");
			AddAudience(bulkId, AddContact("Anna", "89120001001"));
			Assert.Equal(StartBulkStatus.ConnectionClosed, _sender.StartBulk(bulkId));
		}

		[Fact]
		public void ConstructForProvider_ClosesTheOldConnectionAndOpensTheNew()
		{
			// Read before the row changes; ConstructForProvider needs both the old properties, to
			// close that connection, and the new ones.
			var oldProperties = Properties(Reopened);
			var oldConnection = SmppConnectionFactory.GetConnection(oldProperties);
			Assert.Equal(ConnectionState.Bounded, oldConnection.State);
			// A new throttling value changes the properties, so the new connection is a different
			// one from the old.
			Execute("UPDATE SmrSMSProviders SET SmrThrottling = 100 WHERE Id = @p0", Reopened);

			new SmppConnectionConstructor(UserConnection).ConstructForProvider(Reopened, Properties(Reopened), oldProperties);

			Assert.Equal(ConnectionState.Closed, oldConnection.State);
			Assert.Equal(ConnectionState.Bounded, SmppConnectionFactory.GetConnection(Properties(Reopened)).State);
		}

		[Fact]
		public void StartBulk_SortsTheAudienceSendsPersonalTextsAndClosesTheBulk()
		{
			var bulkId = AddBulk(Active, "Hello, [#Contact.Name#]! [$ShopName$]");
			// Five recipients, one per outcome: empty phone, SMS forbidden, a number too short to
			// be valid, a formatted contact number and an account number.
			var noPhone = AddAudience(bulkId, AddContact("Boris", ""));
			var forbidden = AddAudience(bulkId, AddContact("Vera", "89120002002", doNotUseSms: true));
			var invalid = AddAudience(bulkId, AddContact("Gleb", "12345"));
			var contact = AddAudience(bulkId, AddContact("Ivan", "+7 (912) 345-67-89"));
			var account = AddAudience(bulkId, Guid.Empty, AddAccount("Horns", "8 912 000 20 05"));

			Assert.Equal(StartBulkStatus.Success, _sender.StartBulk(bulkId));

			// StartBulk answers before the messages are delivered, so wait for the bulk to close.
			WaitUntil(() => BulkStatus(bulkId) == BpmConstants.BulkStatus.Closed, "the bulk closed");
			Assert.Equal(BpmConstants.SmsStatus.PhoneIsEmpty, AudienceStatus(noPhone));
			Assert.Equal(BpmConstants.SmsStatus.Forbidden, AudienceStatus(forbidden));
			Assert.Equal(BpmConstants.SmsStatus.Rejected, AudienceStatus(invalid));
			Assert.Equal(BpmConstants.SmsStatus.Delivered, AudienceStatus(contact));
			Assert.Equal(BpmConstants.SmsStatus.Delivered, AudienceStatus(account));
			// Phones are sent normalized: "+7 (912) 345-67-89" becomes 79123456789 and "8 912 000
			// 20 05" becomes 79120002005, the leading 8 replaced by 7.
			Assert.Single(Smsc.Lines("from Shop to 79123456789: Hello, Ivan! Horns and Hoofs"));
			// The account recipient has no contact, so the Contact.Name macro resolves to an empty
			// string.
			Assert.Single(Smsc.Lines("from Shop to 79120002005: Hello, ! Horns and Hoofs"));
			Assert.NotNull(Scalar("SELECT SmrSendStartDate FROM SmrBulkSms WHERE Id = @p0 AND SmrSendDueDate IS NOT NULL", bulkId));
			var statuses = PostedFor(bulkId).Select(m => m.StatusId).ToList();
			// Two bulk notifications are expected, Sent first and Closed after it.
			Assert.Equal(new[] { BpmConstants.BulkStatus.Sent, BpmConstants.BulkStatus.Closed }, statuses);
		}

		[Fact]
		public void StartBulk_AnswersTheFailedCheckAndSendsNothing()
		{
			var inactive = AddBulk(Inactive, "Hello");
			AddAudience(inactive, AddContact("Dina", "89120003001"));
			Assert.Equal(StartBulkStatus.ProviderNotActive, _sender.StartBulk(inactive));
			Assert.Equal(TestMessageStatus.ProviderNotActive, _sender.SendTestMessage(inactive, "89120003001", Guid.NewGuid()));

			var empty = AddBulk(Active, "Hello");
			Assert.Equal(StartBulkStatus.AudienceIsEmpty, _sender.StartBulk(empty));
			// A refused start leaves the status column NULL, read as Guid.Empty.
			Assert.Equal(Guid.Empty, BulkStatus(empty));
		}

		[Fact]
		public void StartBulk_WithNobodyToSendTo_ClosesTheBulkAtOnce()
		{
			var bulkId = AddBulk(Active, "Hello");
			var audience = AddAudience(bulkId, AddContact("Efim", "89120003002", doNotUseSms: true));

			Assert.Equal(StartBulkStatus.Success, _sender.StartBulk(bulkId));

			// Checked without waiting: with no one sendable the bulk is already closed when
			// StartBulk returns.
			Assert.Equal(BpmConstants.BulkStatus.Closed, BulkStatus(bulkId));
			Assert.Equal(BpmConstants.SmsStatus.Forbidden, AudienceStatus(audience));
			Assert.Equal(new[] { BpmConstants.BulkStatus.Closed }, PostedFor(bulkId).Select(m => m.StatusId));
		}

		[Fact]
		public void SendTestMessage_SendsTheContactsTextToTheGivenPhone()
		{
			var bulkId = AddBulk(Active, "Test for [#Contact.Name#]");
			var contactId = AddContact("Olga", "89120004001");

			Assert.Equal(TestMessageStatus.Success, _sender.SendTestMessage(bulkId, "8 912 000 40 09", contactId));

			WaitUntil(() => Smsc.Lines("from Shop to 79120004009: Test for Olga").Count == 1, "the test message");
			// A test message belongs to no bulk, so its notifications are recorded with an empty
			// bulk id.
			WaitUntil(() => PostedFor(Guid.Empty).Any(m => m.StatusId == BpmConstants.SmsStatus.Sent), "the Sent notification");
		}

		[Fact]
		public void SendContactSmsAndActionPanelSms_RecordTheMessageUntilDelivered()
		{
			var contactId = AddContact("Pavel", "");
			// MobilePhone is empty; the number to use comes only from this communication row.
			Execute("INSERT INTO ContactCommunication (Id, ContactId, CommunicationTypeId, Number) VALUES (@p0, @p1, @p2, '89120005001')",
				Guid.NewGuid(), contactId, BpmConstants.CommunicationType.Mobile);
			var accountId = AddAccount("Hoofs", "89120005002");

			_sender.SendContactSms(new ContactSmsProperties
			{
				ContactId = contactId, ProviderId = Active, SenderName = "Shop", Text = "Hi, [#Contact.Name#]",
				UsingNumberTypes = UsingNumberTypes.Mobile, UsingAllNumbers = true
			});
			var answer = _sender.SendActionPanelSms(new ActionPanelSmsProperties
			{
				Id = accountId, Schema = "Account", ProviderId = Active, SenderName = "Shop", Phone = "89120005002",
				Text = "Dear [#Account.Name#]"
			});

			Assert.Equal(StartBulkStatus.Success, answer);
			WaitUntil(() => Column("SELECT SmrStatusId FROM SmrContactSms WHERE SmrContactId = @p0 OR SmrAccountId = @p1", contactId, accountId)
				.Count(s => Status(s) == BpmConstants.SmsStatus.Delivered) == 2, "both messages delivered");
			Assert.Equal("Hi, Pavel", Scalar("SELECT SmrText FROM SmrContactSms WHERE SmrContactId = @p0 AND SmrPhone = '89120005001'", contactId));
			Assert.Equal("Dear Hoofs", Scalar("SELECT SmrText FROM SmrContactSms WHERE SmrAccountId = @p0", accountId));
		}

		[Fact]
		public void SendContactSms_OneNumberPerType_SendsOnlyToTheAskedTypes()
		{
			// Each call adds a fresh contact, so the rows queried at the end belong to that call
			// alone.
			string[] SentTo(UsingNumberTypes types, bool allNumbers)
			{
				var contactId = AddContact("Rita", "");
				var numbers = new[]
				{
					(BpmConstants.CommunicationType.Business, "89120006001"),
					(BpmConstants.CommunicationType.Mobile, "89120006002"),
					(BpmConstants.CommunicationType.Other, "89120006003"),
					(BpmConstants.CommunicationType.Mobile, "89120006004")
				};
				foreach (var (type, number) in numbers)
				{
					Execute("INSERT INTO ContactCommunication (Id, ContactId, CommunicationTypeId, Number) VALUES (@p0, @p1, @p2, @p3)",
						Guid.NewGuid(), contactId, type, number);
				}
				_sender.SendContactSms(new ContactSmsProperties
				{
					ContactId = contactId, ProviderId = Active, SenderName = "Shop", Text = "Hi",
					UsingNumberTypes = types, UsingAllNumbers = allNumbers
				});
				return Column("SELECT SmrPhone FROM SmrContactSms WHERE SmrContactId = @p0 ORDER BY SmrPhone", contactId)
					.Cast<string>().ToArray();
			}

			// With one number per type, only the first Mobile row (…002) gets a message, and the
			// Business and Other numbers get none.
			Assert.Equal(new[] { "89120006002" }, SentTo(UsingNumberTypes.Mobile, false));
			// With all numbers, both Mobile numbers and the Other number are used; Business is
			// still excluded.
			Assert.Equal(new[] { "89120006002", "89120006003", "89120006004" },
				SentTo(UsingNumberTypes.Mobile | UsingNumberTypes.Other, true));
		}

		[Fact]
		public void CancelBulk_StopsTheBulkBeforeTheQueuedMessagesGoOut()
		{
			// Throttled has throttling 1; the test expects at most one of the four messages to
			// reach the SMSC within 2.5 seconds of cancelling.
			var bulkId = AddBulk(Throttled, "Cancelled bulk");
			for (var i = 1; i <= 4; i++)
			{
				AddAudience(bulkId, AddContact("Recipient", "8912000700" + i));
			}

			Assert.Equal(StartBulkStatus.Success, _sender.StartBulk(bulkId));
			_sender.CancelBulk(bulkId);

			// The Stopped status is already stored when CancelBulk returns.
			Assert.Equal(BpmConstants.BulkStatus.Stopped, BulkStatus(bulkId));
			Thread.Sleep(2500);
			Assert.True(Smsc.Lines("Cancelled bulk").Count <= 1);
		}

		[Fact]
		public void StartBulk_WhenRecipientsReadTheirMessages_MarksThemHasRead()
		{
			var bulkId = AddBulk(Reading, "Read me");
			var audience = AddAudience(bulkId, AddContact("Sofia", "89120008001"));

			Assert.Equal(StartBulkStatus.Success, _sender.StartBulk(bulkId));

			// Reading points at the SMSC started with --read, whose reports are expected to move
			// the recipient to HasRead.
			WaitUntil(() => AudienceStatus(audience) == BpmConstants.SmsStatus.HasRead, "the message read");
		}

		[Fact]
		public void BulkCounter_CountsReceiptsThatArriveOnSeveralThreadsAtOnce()
		{
			// A counter for a new bulk id, so no other test's counts are mixed in.
			var counter = MessageCounterFactory.GetCounter(Guid.NewGuid());
			counter.Total = 2000000;

			System.Threading.Tasks.Parallel.For(0, 4, thread =>
			{
				// Four threads, 500,000 iterations each, give 2,000,000 sends and deliveries,
				// exactly Total; a lost increment would leave the flags false.
				for (var i = 0; i < counter.Total / 4; i++)
				{
					counter.IncSend();
					counter.IncDelivered();
				}
			});

			Assert.True(counter.IsAllProcessed && counter.IsAllFinished);
		}
	}
}
