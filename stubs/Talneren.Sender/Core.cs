// Stand-in for the sender library's core types (Talneren.Sender.Core), written for this package's
// build and tests: only the members the package uses.
using Talneren.Sender.Core.Handlers;

namespace Talneren.Sender.Core
{
	/// <summary>A sending session; messages of one session can be cancelled together.</summary>
	public interface ISession
	{
		string Id { get; set; }
	}

	/// <summary>Anything a provider connection sends.</summary>
	public interface IMessage
	{
	}

	/// <summary>A message the provider refused.</summary>
	public interface ISendingError
	{
		IMessage Message { get; }
	}

	public enum ConnectionState
	{
		Closed,
		Connecting,
		Bounded
	}

	/// <summary>A connection to one provider; its events go to the handlers set on it.</summary>
	public interface IProviderConnection
	{
		ConnectionState State { get; }
		void Open();
		void SendMessage(IMessage message);
		void CancelSendingSession(ISession session);
		void SetConnectionStateChangeHandler(IConnectionStateChangeHandler handler);
		void SetSendingErrorHandler(ISendingErrorHandler handler);
		void SetSuccessSentHandler(ISuccessSentHandler handler);
		void SetDeliveryNotificationHandler(IDeliveryHandler handler);
		void SetReadHandler(IReadHandler handler);
	}
}

namespace Talneren.Sender.Core.Handlers
{
	public interface IConnectionStateChangeHandler
	{
		void Handle(IProviderConnection connection, ConnectionState state);
	}

	public interface IDeliveryHandler
	{
		void Handle(IProviderConnection connection, IMessage message);
	}

	public interface IReadHandler
	{
		void Handle(IProviderConnection connection, IMessage message);
	}

	public interface ISuccessSentHandler
	{
		void Handle(IProviderConnection connection, IMessage message);
	}

	public interface ISendingErrorHandler
	{
		void Handle(IProviderConnection connection, ISendingError error);
	}
}
