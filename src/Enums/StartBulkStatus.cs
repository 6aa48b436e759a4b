/*
 * Result of SmsSender.StartBulk, which SendActionPanelSms also returns.
 */
namespace Talneren.Sender.BpmSmsIntegration.Enums
{
	public enum StartBulkStatus
	{
		Success,
		ProviderNotActive,
		ConnectionClosed,
		AudienceIsEmpty
	}
}
