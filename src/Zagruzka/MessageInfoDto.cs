#region

using System;

#endregion

namespace Talneren.Sender.BpmSmsIntegration.Zagruzka
{
	public class MessageInfoDto
	{
		public string MsgType { get; set; }
		public string Status { get; set; }
		public string TransactionId { get; set; }
		public string PTag { get; set; }
		public string PartnerMsgId { get; set; }
		public Guid StatusId { get; set; }
	}
}
