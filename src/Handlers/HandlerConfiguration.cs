/*
 * Builds one handler for each TextMessageType value, all sharing the same UserConnection and
 * StatusUpdater, and lets the base handlers look them up by type.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Terrasoft.Core;
using Talneren.Sender.BpmSmsIntegration.Enums;

namespace Talneren.Sender.BpmSmsIntegration.Handlers
{
	public class HandlerConfiguration
	{
		private readonly IDictionary<TextMessageType, IBpmTextMessageHandler> _handlers;

		public HandlerConfiguration(UserConnection userConnection, StatusUpdater statusUpdater)
		{
			// Every defined TextMessageType gets an entry below, so GetHandler finds each of them.
			// A value outside the enum makes the indexer throw KeyNotFoundException.
			_handlers = new ConcurrentDictionary<TextMessageType, IBpmTextMessageHandler>();
			_handlers.Add(TextMessageType.Bulk, new BulkMessageHandler(userConnection, statusUpdater));
			_handlers.Add(TextMessageType.Contact, new ContactMessageHandler(statusUpdater));
			_handlers.Add(TextMessageType.Test, new TestMessageHandler(userConnection));
		}

		public IBpmTextMessageHandler GetHandler(TextMessageType textMessageType)
		{
			return _handlers[textMessageType];
		}
	}
}
