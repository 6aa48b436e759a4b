using Talneren.Sender.BpmSmsIntegration.Entities;

namespace Talneren.Sender.BpmSmsIntegration.Handlers {
	/// <summary>
	/// Per-type reaction to the three gateway outcomes for a sent message.
	/// </summary>
	public interface IBpmTextMessageHandler {
		void Delivery(BpmTextMessage bpmMessage);
		void SendingError(BpmTextMessage bpmMessage);
		void SuccessSent(BpmTextMessage bpmMessage);
	}
}
