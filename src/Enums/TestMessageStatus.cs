/*
 * Result of SmsSender.SendTestMessage: provider activity is checked first, then the connection
 * binding.
 */
namespace Talneren.Sender.BpmSmsIntegration.Enums
{
	public enum TestMessageStatus
	{
		Success,
		ProviderNotActive,
		ConnectionClosed
	}
}
