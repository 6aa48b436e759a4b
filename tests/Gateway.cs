/*
 * Seeds the shared test database with SMSC providers, one sender name and one shop-name setting,
 * then opens SMPP connections for the provider rows, and offers the insert and status helpers the
 * job tests build on. Static fields initialize in text order before the static constructor body
 * runs, so both node processes are listening and all six provider rows exist before
 * ConstructForExistProviders reads the table. First use of any member starts all of this. Rows go
 * in through TestHost.Execute with @p0, @p1… bound in argument order, and statuses come back as
 * GUID text.
 */
using System;
using Talneren.Sender.BpmSmsIntegration.Enums;
using static Talneren.Sender.BpmSmsIntegration.Tests.TestHost;

namespace Talneren.Sender.BpmSmsIntegration.Tests
{
	/// <summary>
	/// The SMSC stand-ins and the providers pointed at them, opened once as the CRM does at start.
	/// Providers differ in some property, so that each has a connection of its own.
	/// </summary>
	public static class Gateway
	{
		public static readonly StandIn Smsc = new StandIn("stubs/smsc/smsc.js", "--system-id", "smr", "--password", "secret");
		/// <summary>
		/// Started like Smsc but with the extra --read argument; the Reading provider points here,
		/// and its test expects the HasRead status.
		/// </summary>
		public static readonly StandIn ReadingSmsc = new StandIn("stubs/smsc/smsc.js", "--system-id", "smr", "--password", "secret", "--read");
		/// <summary>
		/// Five of the six providers share Smsc's port and differ only in password, throttling and
		/// active flag, passed in the SmrPassword, SmrThrottling and SmrActive column order.
		/// </summary>
		public static readonly Guid Active = AddProvider(Smsc.Port, "secret", 0, true);
		public static readonly Guid WrongPassword = AddProvider(Smsc.Port, "wrong", 0, true);
		public static readonly Guid Throttled = AddProvider(Smsc.Port, "secret", 1, true);
		public static readonly Guid Reopened = AddProvider(Smsc.Port, "secret", 50, true);
		public static readonly Guid Inactive = AddProvider(Smsc.Port, "secret", 0, false);
		public static readonly Guid Reading = AddProvider(ReadingSmsc.Port, "secret", 0, true);
		/// <summary>
		/// Only an id here; the row is inserted in the static constructor, and every bulk from
		/// AddBulk refers to it, which is why the SMSC output reads "from Shop".
		/// </summary>
		public static readonly Guid SenderName = Guid.NewGuid();

		static Gateway()
		{
			Execute("INSERT INTO SmrSenderName (Id, SmrName) VALUES (@p0, 'Shop')", SenderName);
			Execute("INSERT INTO SysSettings (Code, Value) VALUES ('ShopName', 'Horns and Hoofs')");
			// Binding results are written to SmrSmsProviderLog, which the Start test reads for the
			// Active and WrongPassword providers.
			new SmppConnectionConstructor(UserConnection).ConstructForExistProviders();
		}

		/// <summary>
		/// Login is always smr, the system id the SMSC process was started with, so the password
		/// argument alone decides whether binding succeeds; active is stored as 1 or 0 by
		/// TestHost.Command.
		/// </summary>
		private static Guid AddProvider(int port, string password, int throttling, bool active)
		{
			var id = Guid.NewGuid();
			// SMPP 3.4, unknown NPI and TON, default encoding
			Execute("INSERT INTO SmrSMSProviders (Id, SmrHost, SmrPort, SmrLogin, SmrPassword, SmrThrottling, SmrActive, "
				+ "SmrVersionId, SmrNPIId, SmrTONId, SmrEncodingId) VALUES (@p0, '127.0.0.1', @p1, 'smr', @p2, @p3, @p4, "
				+ "'783ddde5-d4b5-460a-b5e4-6321f988ff6b', '22b580af-c52e-4fde-bb60-b5625a44e2cf', "
				+ "'6d2b1d02-abae-4ca6-83b1-567566645aa0', '20a1901a-da8c-46be-ab86-0cbec1b9944f')",
				id, port, password, throttling, active);
			return id;
		}

		public static Guid AddContact(string name, string mobilePhone, bool doNotUseSms = false)
		{
			var id = Guid.NewGuid();
			Execute("INSERT INTO Contact (Id, Name, MobilePhone, DoNotUseSms) VALUES (@p0, @p1, @p2, @p3)",
				id, name, mobilePhone, doNotUseSms);
			return id;
		}

		/// <summary>
		/// The phone is not a column of Account; it goes into a Mobile AccountCommunication row
		/// tied to the new account.
		/// </summary>
		public static Guid AddAccount(string name, string mobilePhone)
		{
			var id = Guid.NewGuid();
			Execute("INSERT INTO Account (Id, Name) VALUES (@p0, @p1)", id, name);
			Execute("INSERT INTO AccountCommunication (Id, AccountId, CommunicationTypeId, Number) VALUES (@p0, @p1, @p2, @p3)",
				Guid.NewGuid(), id, BpmConstants.CommunicationType.Mobile, mobilePhone);
			return id;
		}

		public static Guid AddBulk(Guid providerId, string template)
		{
			var id = Guid.NewGuid();
			// The name includes the new id, so each bulk's name is unique in the shared database.
			Execute("INSERT INTO SmrBulkSms (Id, SmrName, SmrTemplate, SmrProviderId, SmrSenderNameId) VALUES (@p0, @p1, @p2, @p3, @p4)",
				id, "Bulk " + id, template, providerId, SenderName);
			return id;
		}

		public static Guid AddAudience(Guid bulkId, Guid contactId, Guid accountId = default)
		{
			var id = Guid.NewGuid();
			// Guid.Empty becomes SQL NULL, so an audience row names either a contact or an
			// account, as the StartBulk test does with its account recipient.
			Execute("INSERT INTO SmrBulkSmsAudience (Id, SmrBulkSmsId, SmrContactId, SmrAccountId) VALUES (@p0, @p1, @p2, @p3)",
				id, bulkId, contactId == Guid.Empty ? null : contactId, accountId == Guid.Empty ? null : accountId);
			return id;
		}

		public static Guid AudienceStatus(Guid audienceId) =>
			Status(Scalar("SELECT SmrStatusId FROM SmrBulkSmsAudience WHERE Id = @p0", audienceId));

		public static Guid BulkStatus(Guid bulkId) => Status(Scalar("SELECT SmrStatusId FROM SmrBulkSms WHERE Id = @p0", bulkId));

		/// <summary>
		/// GUIDs are read back as text; a NULL column (DBNull) or a query with no rows (null from
		/// Scalar) both give Guid.Empty.
		/// </summary>
		public static Guid Status(object value) => value is string text ? Guid.Parse(text) : Guid.Empty;
	}
}
