/*
 * Text message that also carries the audience and bulk Guids of a bulk send.
 */
using System;

namespace Talneren.Sender.BpmSmsIntegration
{
    public class BulkTextMessage : BpmTextMessage
    {
        public Guid AudienceId { get; set; }

        public Guid BulkId { get; set; }
    }
}
