namespace Talneren.Sender.BpmSmsIntegration.Zagruzka
{
	public class ViberAuthData
	{
		public string Login { get; set; }
		public string Password { get; set; }
		public string SenderName { get; set; }
	}
}
