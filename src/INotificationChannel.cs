namespace Talneren.Sender.BpmSmsIntegration
{
	public interface INotificationChannel
	{
		void PostMessage(string senderName, object message);
	}
}
