/*
 * Sends SMS through an SMPP provider in four ways: bulk mailings, a test message for a bulk,
 * messages to a contact's phones, and one action-panel message. Each path reads provider settings
 * through DataStorage, gets a connection from SmppConnectionFactory, fills macro templates with
 * BpmMacrosConstructor, builds messages with MessageConstructor and calls SendMessage. Send
 * outcomes come back through the handlers under Handlers, routed by message type. The bulk paths
 * also write audience and bulk statuses with StatusUpdater and log start and stop through the
 * shared BpmLogger.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Terrasoft.Core;
using Terrasoft.Core.Entities;
using Terrasoft.Messaging.Common;
using Talneren.Sender.BpmSmsIntegration.Enums;
using Talneren.Sender.BpmSmsIntegration.Entities;
using Talneren.Sender.Core;
using Talneren.Sender.Smpp;
using Terrasoft.Common;
using Talneren.Sender.BpmSmsIntegration.Logger;

namespace Talneren.Sender.BpmSmsIntegration
{
	public class SmsSender
	{
		private readonly UserConnection _userConnection;
		private readonly DataStorage _dataStorage;
		private readonly BpmLogger _logger;
		private readonly StatusUpdater _statusUpdater;
		private readonly BpmMacrosConstructor _macrosConstructor;
		private readonly BpmMacrosValidator _macrosValidator;
		private readonly MessageConstructor _messageConstructor;

		public SmsSender(UserConnection userConnection)
		{
			_userConnection = userConnection;
			_dataStorage = new DataStorage(userConnection);
			// This logger is shared by every SmsSender, so rows go through the first
			// UserConnection that asked for it.
			_logger = LoggerFactory.GetLogger(userConnection);
			_statusUpdater = new StatusUpdater(userConnection);
			_macrosConstructor = new BpmMacrosConstructor(userConnection);
			_macrosValidator = new BpmMacrosValidator(userConnection);
			_messageConstructor = new MessageConstructor();
		}

		/// <summary>
		/// Marks the bulk Closed and posts that on the notification channel. It is used when
		/// nothing is left to send.
		/// </summary>
		private void CloseBulk(Guid bulkId)
		{
			_statusUpdater.UpdateBulkStatus(bulkId, BpmConstants.BulkStatus.Closed);
			var message = new UpdateStatusMessage { BulkId = bulkId, StatusId = BpmConstants.BulkStatus.Closed };
			NotificationChannel.PostMessage(_userConnection, "BpmSmsIntegrationHandler", message);
		}

		/// <summary>
		/// Checks the macros in text against the Contact and Account schemas only. Success is false
		/// if any column or setting is missing.
		/// </summary>
		public ValidateMacrosResult ValidateMacros(string text)
		{
			var schemas = new List<string> { BpmConstants.Schema.Contact, BpmConstants.Schema.Account };
			return _macrosValidator.ValidateMacros(schemas, text);
		}

		/// <summary>
		/// Splits the audience and sends. Rows without a phone become PhoneIsEmpty, rows with a
		/// phone but DoNotUseSms become Forbidden, and the rest are sent. Example: 10 rows, 2
		/// without a phone and 3 forbidden give a counter Total of 5 and five SendMessage calls. If
		/// no row is left to send, the bulk is closed at once.
		/// </summary>
		private void SendBulk(IProviderConnection connection, BulkProperties bulkInfo, List<AudienceProperties> allAudience)
		{
			var hasPhoneAudience = allAudience.Where(a => !string.IsNullOrEmpty(a.Phone)).ToList();

			// Logged before any filtering, so a bulk whose recipients all lack phones is still
			// logged as started.
			_logger.AddRecord($"Bulk [{bulkInfo.Name}] started successfully", bulkInfo.Provider.Id);

			// Except compares AudienceProperties by reference, which works here because
			// hasPhoneAudience holds the same instances as allAudience.
			var noPhoneAudienceIds = allAudience.Except(hasPhoneAudience).Select(a => a.AudienceId).ToList();
			_statusUpdater.UpdateAudienceStatus(noPhoneAudienceIds, BpmConstants.SmsStatus.PhoneIsEmpty);
			if (hasPhoneAudience.Count > 0)
			{
				var haveProcessingContract = hasPhoneAudience.Where(a => !a.DoNotUseSms).ToList();
				var noProcessingContractIds = hasPhoneAudience.Except(haveProcessingContract).Select(a => a.AudienceId).ToList();
				_statusUpdater.UpdateAudienceStatus(noProcessingContractIds, BpmConstants.SmsStatus.Forbidden);

				if (haveProcessingContract.Count > 0)
				{
					// Reset and Total must be set before the first SendMessage, because
					// BulkMessageHandler reads the counter under this bulk id to decide when the
					// bulk is Sent or Closed.
					var counter = MessageCounterFactory.GetCounter(bulkInfo.Id);
					counter.Reset();
					counter.Total = haveProcessingContract.Count;

					_statusUpdater.UpdateBulkStatus(bulkInfo.Id, BpmConstants.BulkStatus.Sending);

					// A row may have a contact, an account or both, so each schema gets one
					// batched generation call.
					var contactIds = haveProcessingContract.Where(x => x.ContactId != Guid.Empty).Select(x => x.ContactId).ToList();
					var accountIds = haveProcessingContract.Where(x => x.AccountId != Guid.Empty).Select(x => x.AccountId).ToList();
					// Keys are contact or account ids, and both generated maps are merged into
					// this one.
					IDictionary<Guid, string> generateTexts = new Dictionary<Guid, string>();

					if (contactIds.Count != 0)
					{
						var generateTextsForContacts = _macrosConstructor.ConstructTextFromTemplate(BpmConstants.Schema.Contact,
							bulkInfo.Template, contactIds.ToArray());
						DictionaryUtilities.AddRange(generateTexts, generateTextsForContacts);
					}

					if (accountIds.Count != 0)
					{
						var generateTextsForAccounts = _macrosConstructor.ConstructTextFromTemplate(BpmConstants.Schema.Account,
							bulkInfo.Template, accountIds.ToArray());
						DictionaryUtilities.AddRange(generateTexts, generateTextsForAccounts);
					}

					foreach (var audience in haveProcessingContract)
					{
						// Each row needs a ContactId or an AccountId. When both are set the
						// contact's text is used; otherwise the account's text is used.
						var generatedText = generateTexts[audience.ContactId == Guid.Empty ? audience.AccountId : audience.ContactId];
						var textMessage = _messageConstructor.ConstructBulkTextMessage(generatedText, bulkInfo, audience);
						connection.SendMessage(textMessage);
					}
				}
				else
				{
					// Every recipient with a phone has opted out, so nothing is sent and the bulk
					// is closed.
					CloseBulk(bulkInfo.Id);
					return;
				}
			}
			else
			{
				// No recipient has a phone, so the bulk is closed without sending.
				CloseBulk(bulkInfo.Id);
			}
		}

		/// <summary>
		/// Checks in order that the provider is active, the connection is bound and the audience is
		/// non-empty, and only then sends. Every early return leaves the bulk's stored status
		/// unchanged.
		/// </summary>
		public StartBulkStatus StartBulk(Guid bulkId)
		{
			var bulkInfo = _dataStorage.GetBulkProperties(bulkId);

			if (!bulkInfo.Provider.IsActive)
			{
				return StartBulkStatus.ProviderNotActive;
			}

			var connection = SmppConnectionFactory.GetConnection(bulkInfo.Provider.Properties);
			// Only a connection in the Bounded state is used. Any other state returns
			// ConnectionClosed at once.
			if (connection.State != ConnectionState.Bounded)
			{
				return StartBulkStatus.ConnectionClosed;
			}

			var allAudience = _dataStorage.GetBulkAudience(bulkInfo.Id);
			if (allAudience.Count == 0)
			{
				return StartBulkStatus.AudienceIsEmpty;
			}

			SendBulk(connection, bulkInfo, allAudience);
			return StartBulkStatus.Success;
		}

		/// <summary>
		/// Sends the bulk's template, filled from the record of contactId, to any given phone.
		/// Audience, counter and bulk status are not touched, and TestMessageHandler reports the
		/// outcome.
		/// </summary>
		public TestMessageStatus SendTestMessage(Guid bulkId, string phone, Guid contactId)
		{
			var bulk = _dataStorage.GetBulkProperties(bulkId);

			if (!bulk.Provider.IsActive)
			{
				return TestMessageStatus.ProviderNotActive;
			}

			var connection = SmppConnectionFactory.GetConnection(bulk.Provider.Properties);
			if (connection.State != ConnectionState.Bounded)
			{
				return TestMessageStatus.ConnectionClosed;
			}

			var contactIds = new List<Guid> { contactId };
			var generateTexts = _macrosConstructor.ConstructTextFromTemplate(BpmConstants.Schema.Contact,
				bulk.Template, contactIds.ToArray());

			// The generated map is keyed by contact id, so the lookup uses contactId.
			var textMessage = _messageConstructor.ConstructTestTextMessage(generateTexts[contactId], bulk, phone);

			connection.SendMessage(textMessage);
			return TestMessageStatus.Success;
		}

		/// <summary>
		/// If GetContactUseSms allows it, sends the filled text to each of the contact's phones
		/// that match the chosen kinds. When SMS is not allowed or no phone matches, nothing is
		/// sent and nothing is returned to signal it.
		/// </summary>
		public void SendContactSms(ContactSmsProperties contactSmsProperties)
		{
			var providerConnectionProperties = _dataStorage.GetProviderConnectionProperties(contactSmsProperties.ProviderId);
			var connection = SmppConnectionFactory.GetConnection(providerConnectionProperties.Properties);

			if (_dataStorage.GetContactUseSms(contactSmsProperties.ContactId))
			{
				var contactPhones = _dataStorage.GetContactPhones(contactSmsProperties.ContactId, 
					contactSmsProperties.UsingNumberTypes, contactSmsProperties.UsingAllNumbers);
				if (contactPhones.Count > 0)
				{
					// The text is generated once and reused for every phone.
					var generatedText = _macrosConstructor.ConstructTextFromTemplate(BpmConstants.Schema.Contact,
						contactSmsProperties.Text, new List<Guid> { contactSmsProperties.ContactId }.ToArray())[contactSmsProperties.ContactId];
					foreach (var phone in contactPhones)
					{
						// Each phone gets its own SMS id. The SMS row is inserted before
						// SendMessage, so a status update for smsId has a row to change.
						var smsId = Guid.NewGuid();
						var textMessage =
							_messageConstructor.ConstructContactTextMessage(generatedText, phone, contactSmsProperties.SenderName,
								smsId, contactSmsProperties.ContactId);
						_dataStorage.InsertContactSms(generatedText, phone, smsId, contactSmsProperties.ContactId, BpmConstants.Schema.Contact);
						connection.SendMessage(textMessage);
					}
				}
			}
		}

		/// <summary>
		/// Sends one message to a given phone, filling macros from any schema's record. It checks
		/// only that the connection is bound and reuses StartBulkStatus as its result.
		/// </summary>
		public StartBulkStatus SendActionPanelSms(ActionPanelSmsProperties communicationPanelSmsProperties)
		{
			var providerConnectionProperties = _dataStorage.GetProviderConnectionProperties(communicationPanelSmsProperties.ProviderId);
			var connection = SmppConnectionFactory.GetConnection(providerConnectionProperties.Properties);

			var schema = communicationPanelSmsProperties.Schema;
			var entityId = communicationPanelSmsProperties.Id;
			if (connection.State != ConnectionState.Bounded)
			{
				return StartBulkStatus.ConnectionClosed;
			}

			var smsId = Guid.NewGuid();
			// Schema selects whose fields fill the macros, so entityId must be a record of that
			// schema.
			var generatedText = _macrosConstructor.ConstructTextFromTemplate(schema,
				communicationPanelSmsProperties.Text, new List<Guid> { entityId }.ToArray())[entityId];

			var textMessage =
				   _messageConstructor.ConstructContactTextMessage(generatedText, communicationPanelSmsProperties.Phone,
					   communicationPanelSmsProperties.SenderName, smsId, entityId);
			// The row is stored before sending, under the same smsId given to the message.
			_dataStorage.InsertContactSms(generatedText, communicationPanelSmsProperties.Phone, smsId, entityId, schema);

			connection.SendMessage(textMessage);
			return StartBulkStatus.Success;
		}

		/// <summary>
		/// Cancels the bulk's sending session on its provider connection, marks the bulk Stopped
		/// and logs the stop. The bulk's message counter is left as it is.
		/// </summary>
		public void CancelBulk(Guid bulkId)
		{
			var bulkInfo = _dataStorage.GetBulkProperties(bulkId);
			var connection = SmppConnectionFactory.GetConnection(bulkInfo.Provider.Properties);

			connection.CancelSendingSession(bulkInfo.Session);
			_statusUpdater.UpdateBulkStatus(bulkInfo.Id, BpmConstants.BulkStatus.Stopped);
			_logger.AddRecord($"Bulk [{bulkInfo.Name}] stopped", bulkInfo.Provider.Id);
		}
	}

	/// <summary>
	/// Lists macro names that matched no column or setting. Success is true only when both lists
	/// are empty.
	/// </summary>
	public class ValidateMacrosResult
	{
		public bool Success => NotFoundColumns.Count == 0 && NotFoundSettings.Count == 0;
		public List<string> NotFoundColumns { get; set; } = new List<string>();
		public List<string> NotFoundSettings { get; set; } = new List<string>();
	}
}
