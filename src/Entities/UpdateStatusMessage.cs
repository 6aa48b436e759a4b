/*
 * Payload posted on the "BpmSmsIntegrationHandler" notification channel to report a new status for
 * a bulk.
 */
using System;
using System.Runtime.Serialization;

namespace Talneren.Sender.BpmSmsIntegration.Entities
{
	[DataContract]
	public class UpdateStatusMessage
	{
		[DataMember]
		public Guid BulkId { get; set; }

		[DataMember]
		public Guid StatusId { get; set; }
	}
}
