/*
 * Opens SMPP connections for providers and wires them to handlers. The constructor builds one
 * DataStorage and one HandlerConfiguration around a StatusUpdater, and every handler created here
 * shares that configuration. ConstructForExistProviders does this for all active providers in the
 * database, while ConstructForProvider replaces the connection of a single provider. Connections
 * are obtained from and removed from SmppConnectionFactory by their connection properties, and
 * exceptions are logged against the provider Id rather than thrown.
 */
namespace Talneren.Sender.BpmSmsIntegration
{
	using System;

	using Talneren.Sender.Smpp;
	using Talneren.Sender.BpmSmsIntegration.Logger;
	using Talneren.Sender.BpmSmsIntegration.Handlers;
	using Talneren.Sender.BpmSmsIntegration.Handlers.BaseHandlers;

	using Terrasoft.Core;

	public class SmppConnectionConstructor
	{
		private readonly BpmLogger _logger;
		private readonly DataStorage _bpmDatabase;
		private readonly HandlerConfiguration _handlerConfiguration;

		public SmppConnectionConstructor(UserConnection userConnection)
		{
			_logger = LoggerFactory.GetLogger(userConnection);
			var statusUpdater = new StatusUpdater(userConnection);
			_bpmDatabase = new DataStorage(userConnection);
			_handlerConfiguration = new HandlerConfiguration(userConnection, statusUpdater);
		}

		public void ConstructForExistProviders()
		{
			var providers = _bpmDatabase.GetProvidersConnectionProperties();
			// Each provider has its own try block, so a failing connection is logged and the loop
			// continues with the rest.
			foreach (var provider in providers)
			{
				try
				{
					var connection = SmppConnectionFactory.GetConnection(provider.Properties);
					connection.SetConnectionStateChangeHandler(new ConnectionStateChangeHandler(provider.Id, _logger));
					connection.SetSendingErrorHandler(new SendingErrorHandler(_handlerConfiguration));
					connection.SetSuccessSentHandler(new SuccessSentHandler(_handlerConfiguration));
					connection.SetDeliveryNotificationHandler(new DeliveryHandler(_handlerConfiguration));
					connection.SetReadHandler(new ReadHandler(_handlerConfiguration));
					connection.Open();
				}
				catch (Exception exception)
				{
					_logger.AddRecord(exception.Message, provider.Id);
				}
			}
		}

		public void ConstructForProvider(Guid providerId, SmppConnectionProperties newProps, SmppConnectionProperties oldProps = null)
		{
			try
			{
				// The old connection is removed before the new one is opened. Passing only
				// oldProps just removes a connection, and passing only newProps just opens one.
				if (oldProps != null)
				{
					SmppConnectionFactory.RemoveConnection(oldProps);
				}
				if (newProps != null)
				{
					var connection = SmppConnectionFactory.GetConnection(newProps);
					connection.SetConnectionStateChangeHandler(new ConnectionStateChangeHandler(providerId, _logger));
					connection.SetSendingErrorHandler(new SendingErrorHandler(_handlerConfiguration));
					connection.SetSuccessSentHandler(new SuccessSentHandler(_handlerConfiguration));
					connection.SetDeliveryNotificationHandler(new DeliveryHandler(_handlerConfiguration));
					connection.SetReadHandler(new ReadHandler(_handlerConfiguration));
					connection.Open();
				}
			}
			catch (Exception exception)
			{
				_logger.AddRecord(exception.Message, providerId);
			}
		}
	}
}
