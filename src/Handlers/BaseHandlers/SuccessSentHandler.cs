/*
 * Receives acknowledgements that a message left successfully and passes each one to the per-type
 * handler chosen by its TextMessageType.
 */
using Talneren.Sender.Core;
using Talneren.Sender.Core.Handlers;

namespace Talneren.Sender.BpmSmsIntegration.Handlers.BaseHandlers
{
	public class SuccessSentHandler : ISuccessSentHandler
	{
		private readonly HandlerConfiguration _handlersConfig;

		public SuccessSentHandler(HandlerConfiguration handlersConfig)
		{
			_handlersConfig = handlersConfig;
		}

		public void Handle(IProviderConnection connection, IMessage message)
		{
			// Only BpmTextMessage instances can be routed, because the handler is picked by their
			// Type.
			var textMessage = message as BpmTextMessage;
			_handlersConfig.GetHandler(textMessage.Type).SuccessSent(textMessage);
		}
	}
}
