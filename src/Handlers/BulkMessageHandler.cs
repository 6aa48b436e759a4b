/*
 * Tracks a bulk's progress as its messages are sent, rejected or delivered. Each callback bumps
 * the bulk's counter from MessageCounterFactory and writes the recipient's audience status. When
 * the counter reports that all messages have reached a stage, the callback sets the bulk status
 * and posts an UpdateStatusMessage on the notification channel. SmsSender.SendBulk resets the
 * counter and sets its Total under the same bulk id before sending, and these checks depend on
 * that. Sent follows IsAllProcessed, and Closed follows IsAllFinished.
 */
using Terrasoft.Core;
using Terrasoft.Messaging.Common;
using Talneren.Sender.BpmSmsIntegration;
using Talneren.Sender.BpmSmsIntegration.Entities;
using Talneren.Sender.Smpp;

namespace Talneren.Sender.BpmSmsIntegration.Handlers
{
	public class BulkMessageHandler : IBpmTextMessageHandler
	{
		private readonly UserConnection _userConnection;
		private readonly StatusUpdater _statusUpdater;

		public BulkMessageHandler(UserConnection userConnection, StatusUpdater statusUpdater)
		{
			_userConnection = userConnection;
			_statusUpdater = statusUpdater;
		}

		public void Delivery(BpmTextMessage bpmMessage)
		{
			var message = bpmMessage as BulkTextMessage;
			// The counter is looked up by bulk id, so every callback for one bulk updates the same
			// progress.
			var counter = MessageCounterFactory.GetCounter(message.BulkId);
			counter.IncDelivered();
			_statusUpdater.UpdateAudienceStatus(message.AudienceId, BpmConstants.SmsStatus.Delivered);

			// The bulk is closed and the channel notified only once the counter reports all
			// messages finished.
			if (counter.IsAllFinished)
			{
				_statusUpdater.UpdateBulkStatus(message.BulkId, BpmConstants.BulkStatus.Closed);
				var sendMessage = new UpdateStatusMessage { BulkId = message.BulkId, StatusId = BpmConstants.BulkStatus.Closed };
				NotificationChannel.PostMessage(_userConnection, "BpmSmsIntegrationHandler", sendMessage);
			}
		}

		public void SendingError(BpmTextMessage bpmMessage)
		{
			var message = (BulkTextMessage)bpmMessage;
			var counter = MessageCounterFactory.GetCounter(message.BulkId);
			counter.IncNotDelivered();

			_statusUpdater.UpdateAudienceStatus(message.AudienceId, BpmConstants.SmsStatus.Rejected);

			// StatusId is filled in by whichever branch matches. If neither matches, nothing is
			// posted.
			var updateMessage = new UpdateStatusMessage { BulkId = message.BulkId };

			// Closed is checked first, so a rejection that ends the bulk reports Closed rather
			// than Sent. Otherwise the rejection may be the last message to finish processing,
			// which marks the bulk Sent.
			if (counter.IsAllFinished)
			{
				_statusUpdater.UpdateBulkStatus(message.BulkId, BpmConstants.BulkStatus.Closed);
				updateMessage.StatusId = BpmConstants.BulkStatus.Closed;
				NotificationChannel.PostMessage(_userConnection, "BpmSmsIntegrationHandler", updateMessage);
			}
			else if (counter.IsAllProcessed)
			{
				_statusUpdater.UpdateBulkStatus(message.BulkId, BpmConstants.BulkStatus.Sent);
				updateMessage.StatusId = BpmConstants.BulkStatus.Sent;
				NotificationChannel.PostMessage(_userConnection, "BpmSmsIntegrationHandler", updateMessage);
			}
		}

		public void SuccessSent(BpmTextMessage bpmMessage)
		{
			var message = (BulkTextMessage)bpmMessage;
			var counter = MessageCounterFactory.GetCounter(message.BulkId);
			counter.IncSend();

			_statusUpdater.UpdateAudienceStatus(message.AudienceId, BpmConstants.SmsStatus.Sent);

			// Sent can be reached here or in SendingError, depending on which outcome brings the
			// counter to IsAllProcessed.
			if (counter.IsAllProcessed)
			{
				_statusUpdater.UpdateBulkStatus(message.BulkId, BpmConstants.BulkStatus.Sent);
				var sendMessage = new UpdateStatusMessage { BulkId = message.BulkId, StatusId = BpmConstants.BulkStatus.Sent };
				NotificationChannel.PostMessage(_userConnection, "BpmSmsIntegrationHandler", sendMessage);
			}
		}

		public void Read(SimpleTextMessage smsMessage)
		{
			// Read receipts change only the recipient's row and leave the counter and the bulk
			// status alone.
			var message = (BulkTextMessage)smsMessage;
			_statusUpdater.UpdateAudienceStatus(message.AudienceId, BpmConstants.SmsStatus.HasRead);
		}
	}
}
