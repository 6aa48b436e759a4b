/*
 * Receives send failures from the connection and passes the failed message to the per-type handler
 * chosen by its TextMessageType.
 */
using Talneren.Sender.Core;
using Talneren.Sender.Core.Handlers;

namespace Talneren.Sender.BpmSmsIntegration.Handlers.BaseHandlers
{
	public class SendingErrorHandler : ISendingErrorHandler
	{

		private readonly HandlerConfiguration _handlersConfig;

		public SendingErrorHandler(HandlerConfiguration handlersConfig)
		{
			_handlersConfig = handlersConfig;
		}

		public void Handle(IProviderConnection connection, ISendingError error)
		{
			// The failed message travels inside the error object and must be a BpmTextMessage for
			// routing.
			var textMessage = error.Message as BpmTextMessage;
			_handlersConfig.GetHandler(textMessage.Type).SendingError(textMessage);
		}
	}
}
