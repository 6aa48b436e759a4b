/*
 * Writes every connection state change of one SMPP provider to the provider log through BpmLogger,
 * tagged with that provider's id, so one instance serves one provider.
 */
using System;
using Talneren.Sender.Core;
using Talneren.Sender.Core.Handlers;
using Talneren.Sender.BpmSmsIntegration.Logger;

namespace Talneren.Sender.BpmSmsIntegration.Handlers.BaseHandlers
{
	public class ConnectionStateChangeHandler : IConnectionStateChangeHandler
	{
		private readonly Guid _providerId;
		private readonly BpmLogger _bpmLogger;
		
		public ConnectionStateChangeHandler(Guid providerId, BpmLogger bpmLogger)
		{
			_providerId = providerId;
			_bpmLogger = bpmLogger;
		}

		public void Handle(IProviderConnection connection, ConnectionState state)
		{
			// The state's enum name becomes the logged text, and the connection argument is not
			// used.
			_bpmLogger.AddRecord(state.ToString(), _providerId);
		}
	}
}
