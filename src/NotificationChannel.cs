/*
 * Broadcasts a message to every channel that MsgChannelManager holds. The message object is
 * serialized to JSON and wrapped in a SimpleMessage whose header carries the sender name. That
 * message is then posted to each channel in turn. While the manager is not running, each public
 * call logs a warning and drops the message, without throwing.
 */
using Common.Logging;
using Newtonsoft.Json;
using Terrasoft.Messaging.Common;

namespace Talneren.Sender.BpmSmsIntegration
{
    public class NotificationChannel
    {
        private static readonly ILog Log = LogManager.GetLogger("WebSocket");
        public const string ProcessEngineSenderName = "ProcessEngine";
        public const string ProcessEngineBackHistoryStateSenderName = "ProcessEngineBackHistoryState";

        private static bool CheckCanPostMessage()
        {
            if (!MsgChannelManager.IsRunning)
            {
                Log.WarnFormat("Can't post message while MsgChannelManager is not running");
                return false;
            }
            return true;
        }

        private static void PostMessageInternal(IMsgChannel channel, string sender, string msg)
        {
            var imsg = new SimpleMessage { Id = default, Body = msg };
            imsg.Header.Sender = sender;

            // Logs the full message body at debug level for every channel.
            Log.Debug($"Channel {channel.Name} post for {sender} msg: {msg}");
            channel.PostMessage(imsg);
        }

        /// <summary>
        /// The message goes to all channels, not to one user. The JSON is built only after the
        /// running check passes.
        /// </summary>
        public static void PostMessage(Terrasoft.Core.UserConnection userConnection, string senderName, object message)
        {
            if (!CheckCanPostMessage())
            {
                return;
            }

            string messageText = JsonConvert.SerializeObject(message);
            PostMessageToAll(senderName, messageText);
        }

        public static void PostMessageToAll(string senderName, string messageText)
        {
            if (!CheckCanPostMessage())
            {
                return;
            }

            foreach (IMsgChannel msgChannel in MsgChannelManager.Instance.Channels.Values)
            {
                PostMessageInternal(msgChannel, senderName, messageText);
            }
        }
    }
}
