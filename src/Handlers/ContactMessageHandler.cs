/*
 * Maps gateway outcomes for individual contact SMS onto the stored SMS record named by
 * ContactSmsId. There is no counter and no bulk status, so each callback writes exactly one
 * status: Delivered, Rejected or Sent.
 */
using Talneren.Sender.BpmSmsIntegration;
using Talneren.Sender.BpmSmsIntegration.Entities;
using Talneren.Sender.Smpp;

namespace Talneren.Sender.BpmSmsIntegration.Handlers
{
	public class ContactMessageHandler : IBpmTextMessageHandler
	{
		private readonly StatusUpdater _statusUpdater;

		public ContactMessageHandler(StatusUpdater statusUpdater)
		{
			_statusUpdater = statusUpdater;
		}

		public void Delivery(BpmTextMessage bpmMessage)
		{
			// The cast requires every Contact-typed message to be a ContactTextMessage.
			var message = (ContactTextMessage)bpmMessage;
			_statusUpdater.UpdateContactSmsStatus(message.ContactSmsId, BpmConstants.SmsStatus.Delivered);
		}

		public void SendingError(BpmTextMessage bpmMessage)
		{
			var message = (ContactTextMessage)bpmMessage;
			_statusUpdater.UpdateContactSmsStatus(message.ContactSmsId, BpmConstants.SmsStatus.Rejected);
		}

		public void SuccessSent(BpmTextMessage bpmMessage)
		{
			var message = (ContactTextMessage)bpmMessage;
			_statusUpdater.UpdateContactSmsStatus(message.ContactSmsId, BpmConstants.SmsStatus.Sent);
		}

		/// <summary>
		/// Read receipts are ignored for these messages.
		/// </summary>
		public void Read(SimpleTextMessage smsMessage)
		{
			// do nothing
		}
	}
}
