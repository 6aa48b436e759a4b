/*
 * Selects the IBpmTextMessageHandler that HandlerConfiguration routes a gateway callback to.
 */
namespace Talneren.Sender.BpmSmsIntegration.Enums
{
	public enum TextMessageType
	{
		Test,
		Bulk,
		Contact
	}
}
