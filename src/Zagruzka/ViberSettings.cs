namespace Talneren.Sender.BpmSmsIntegration.Zagruzka
{
	public class ViberSettings
	{
		public string Template { get; set; }
		public string ButtonText { get; set; }
		public string ButtonUrl { get; set; }
		public System.Guid Image { get; set; }
		public string ImageUrl { get; set; }
		public ViberAuthData AuthData { get; set; }
		public string ServiceUrl { get; set; } = "http://lk.zagruzka.com:9080";

	}
}
