/*
 * One bulk recipient. SendBulk skips it when Phone is empty or DoNotUseSms is set, and fills
 * macros from ContactId, else AccountId.
 */
using System;

namespace Talneren.Sender.BpmSmsIntegration.Entities
{
	public class AudienceProperties
	{
		public Guid AudienceId { get; set; }
		public Guid ContactId { get; set; }
		public Guid AccountId { get; set; }
		public string Phone { get; set; }
		public bool DoNotUseSms { get; set; }
	}
}
