using Talneren.Sender.BpmSmsIntegration.Entities;
using Talneren.Sender.Smpp;

namespace Talneren.Sender.BpmSmsIntegration.Handlers {
	/// <summary>
	/// Per-type reaction to the four gateway outcomes for a sent message.
	/// </summary>
	public interface IBpmTextMessageHandler {
		void Delivery(BpmTextMessage bpmMessage);
		void SendingError(BpmTextMessage bpmMessage);
		void SuccessSent(BpmTextMessage bpmMessage);
		void Read(SimpleTextMessage message);
	}
}
