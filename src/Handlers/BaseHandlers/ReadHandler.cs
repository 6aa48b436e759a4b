#region

using Talneren.Sender.BpmSmsIntegration.Enums;
using Talneren.Sender.Core;
using Talneren.Sender.Core.Handlers;
using Talneren.Sender.Smpp;

#endregion

namespace Talneren.Sender.BpmSmsIntegration.Handlers.BaseHandlers
{
	public class ReadHandler : IReadHandler
	{
		private readonly HandlerConfiguration _handlersConfig;

		public ReadHandler(HandlerConfiguration handlersConfig)
		{
			_handlersConfig = handlersConfig;
		}

		#region Implementation of IReadHandler

		public void Handle(IProviderConnection connection, IMessage message)
		{
			var smsMessage = message as SimpleTextMessage;

			_handlersConfig.GetHandler(TextMessageType.Bulk).Read(smsMessage);
		}

		#endregion
	}
}
