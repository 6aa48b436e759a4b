/*
 * Receives delivery reports from the connection and passes each one to the per-type handler chosen
 * by the message's TextMessageType.
 */
using Talneren.Sender.Core;
using Talneren.Sender.Core.Handlers;

namespace Talneren.Sender.BpmSmsIntegration.Handlers.BaseHandlers
{
	public class DeliveryHandler : IDeliveryHandler
	{
		private readonly HandlerConfiguration _handlersConfig;

		public DeliveryHandler(HandlerConfiguration handlersConfig)
		{
			_handlersConfig = handlersConfig;
		}

		public void Handle(IProviderConnection connection, IMessage message)
		{
			// Only BpmTextMessage instances can be routed, because the handler is picked by their
			// Type.
			var textMessage = message as BpmTextMessage;
			_handlersConfig.GetHandler(textMessage.Type).Delivery(textMessage);
		}
	}
}
