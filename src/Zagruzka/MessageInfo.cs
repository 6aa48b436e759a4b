namespace Talneren.Sender.BpmSmsIntegration.Zagruzka
{
	public class MessageInfo
	{
		public string MsgType { get; set; }
		public string Status { get; set; }
		public string TransactionId { get; set; }
		public string PTag { get; set; }
		public string PartnerMsgId { get; set; }
	}
}
