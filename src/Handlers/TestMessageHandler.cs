/*
 * Reports the outcome of a single test SMS sent for a bulk. It writes no audience or bulk
 * statuses: it posts Sent or Rejected on the notification channel under the bulk's id. Delivery
 * and read reports are ignored.
 */
using Talneren.Sender.BpmSmsIntegration.Entities;
using Talneren.Sender.Smpp;
using Terrasoft.Core;
using Terrasoft.Messaging.Common;

namespace Talneren.Sender.BpmSmsIntegration.Handlers
{
	public class TestMessageHandler : IBpmTextMessageHandler
	{
		private readonly UserConnection _userConnection;

		public TestMessageHandler(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		public void Delivery(BpmTextMessage bpmMessage)
		{
			// do nothing
		}

		public void SendingError(BpmTextMessage bpmMessage)
		{
			// Test messages must be BulkTextMessage instances, because BulkId names the bulk being
			// tested.
			var message = (BulkTextMessage)bpmMessage;
			// StatusId carries an SMS status here, unlike BulkMessageHandler, which posts bulk
			// statuses on the same channel.
			var updateMessage = new UpdateStatusMessage { BulkId = message.BulkId, StatusId = BpmConstants.SmsStatus.Rejected };
			NotificationChannel.PostMessage(_userConnection, "BpmSmsIntegrationHandler", updateMessage);
		}

		public void SuccessSent(BpmTextMessage bpmMessage)
		{
			var message = (BulkTextMessage)bpmMessage;
			var updateMessage = new UpdateStatusMessage { BulkId = message.BulkId, StatusId = BpmConstants.SmsStatus.Sent };
			NotificationChannel.PostMessage(_userConnection, "BpmSmsIntegrationHandler", updateMessage);
		}

		public void Read(SimpleTextMessage smsMessage)
		{
			// do nothing
		}
	}
}
