/*
 * Session type whose only state is a settable string Id.
 */
using Talneren.Sender.Core;

namespace Talneren.Sender.BpmSmsIntegration
{
    public class BulkSession : ISession
    {
        public string Id { get; set; }
    }
}
