/*
 * Text message that also carries a contact Guid and a ContactSmsId Guid.
 */
using System;

namespace Talneren.Sender.BpmSmsIntegration
{
    public class ContactTextMessage : BpmTextMessage
    {
        public Guid ContactSmsId { get; set; }

        public Guid ContactId { get; set; }
    }
}
