/*
 * Hands out one process-wide BpmLogger, created on first use with double-checked locking.
 */
using Terrasoft.Core;

namespace Talneren.Sender.BpmSmsIntegration.Logger
{
	public class LoggerFactory
	{
		private static readonly object SyncRoot = new object();

		private static BpmLogger _logger;

		public static BpmLogger GetLogger(UserConnection userConnection) {
			if (_logger == null)
			{
				lock (SyncRoot)
				{
					if (_logger == null)
					{
						// Only the first caller's userConnection is kept. Later arguments are
						// ignored and all rows go through that first connection.
						_logger = new BpmLogger(userConnection);
					}
				}
			}

			return _logger;
		}
	}
}
