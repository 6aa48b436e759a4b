/*
 * Extends the SMPP TextMessage with a TextMessageType tag.
 */
using Talneren.Sender.BpmSmsIntegration.Enums;
using Talneren.Sender.Smpp;

namespace Talneren.Sender.BpmSmsIntegration
{
    public class BpmTextMessage : TextMessage
    {
        public TextMessageType Type { get; set; }
    }
}
