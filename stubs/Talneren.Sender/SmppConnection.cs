// Stand-in for the sender library's SMPP connection: a small SMPP 3.4 transceiver client over TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Talneren.Sender.Core;
using Talneren.Sender.Core.Handlers;

namespace Talneren.Sender.Smpp
{
	/// <summary>
	/// Binds as transceiver, sends queued messages as submit_sm at most MaxSpeed a second, and
	/// raises the handlers for responses and delivery receipts.
	/// </summary>
	internal class SmppConnection : IProviderConnection
	{
		private const uint Response = 0x80000000;
		private const uint GenericNack = 0x80000000;
		private const uint BindTransceiver = 0x00000009;
		private const uint SubmitSm = 0x00000004;
		private const uint DeliverSm = 0x00000005;
		private const uint Unbind = 0x00000006;
		private const uint EnquireLink = 0x00000015;
		private const uint InvalidCommandId = 0x00000003;
		private const ushort MessagePayloadTag = 0x0424;

		private readonly SmppConnectionProperties _properties;
		private readonly object _writeLock = new object();
		// Guards the queue and the current stream; senders wait on it.
		private readonly List<TextMessage> _queue = new List<TextMessage>();
		private readonly ConcurrentDictionary<uint, TextMessage> _submitted = new ConcurrentDictionary<uint, TextMessage>();
		private readonly ConcurrentDictionary<string, TextMessage> _accepted = new ConcurrentDictionary<string, TextMessage>();
		private TcpClient _client;
		private NetworkStream _stream;
		private int _sequence;

		private IConnectionStateChangeHandler _stateHandler;
		private ISendingErrorHandler _sendingErrorHandler;
		private ISuccessSentHandler _successSentHandler;
		private IDeliveryHandler _deliveryHandler;
		private IReadHandler _readHandler;

		public SmppConnection(SmppConnectionProperties properties)
		{
			_properties = properties;
		}

		public ConnectionState State { get; private set; } = ConnectionState.Closed;

		public void SetConnectionStateChangeHandler(IConnectionStateChangeHandler handler) => _stateHandler = handler;
		public void SetSendingErrorHandler(ISendingErrorHandler handler) => _sendingErrorHandler = handler;
		public void SetSuccessSentHandler(ISuccessSentHandler handler) => _successSentHandler = handler;
		public void SetDeliveryNotificationHandler(IDeliveryHandler handler) => _deliveryHandler = handler;
		public void SetReadHandler(IReadHandler handler) => _readHandler = handler;

		/// <summary>
		/// Connects and binds; a refused connection or bind closes the connection and throws.
		/// </summary>
		public void Open()
		{
			if (State != ConnectionState.Closed)
			{
				return;
			}
			ChangeState(ConnectionState.Connecting);
			NetworkStream stream;
			try
			{
				_client = new TcpClient();
				_client.Connect(_properties.Host, _properties.Port);
				stream = _client.GetStream();
				var bind = new PduWriter().CString(_properties.SystemId).CString(_properties.Password)
					.CString(_properties.SystemType).Byte((byte)_properties.Version)
					.Byte((byte)_properties.Ton).Byte((byte)_properties.Npi).CString("");
				Write(stream, BindTransceiver, 0, NextSequence(), bind);
				var response = ReadPdu(stream);
				if (response.CommandId != (BindTransceiver | Response) || response.Status != 0)
				{
					throw new InvalidOperationException(
						$"Bind to {_properties.Host}:{_properties.Port} refused, status 0x{response.Status:X8}");
				}
			}
			catch
			{
				Close(false);
				throw;
			}
			lock (_queue)
			{
				_stream = stream;
			}
			ChangeState(ConnectionState.Bounded);
			new Thread(() => ReadLoop(stream)) { IsBackground = true }.Start();
			new Thread(() => SendLoop(stream)) { IsBackground = true }.Start();
		}

		public void SendMessage(IMessage message)
		{
			lock (_queue)
			{
				_queue.Add((TextMessage)message);
				Monitor.PulseAll(_queue);
			}
		}

		/// <summary>Drops the queued messages of the session that are not yet sent.</summary>
		public void CancelSendingSession(ISession session)
		{
			lock (_queue)
			{
				_queue.RemoveAll(m => m.Session != null && m.Session.Id == session.Id);
			}
		}

		public void Close(bool unbind)
		{
			NetworkStream stream;
			lock (_queue)
			{
				stream = _stream;
				_stream = null;
				Monitor.PulseAll(_queue);
			}
			if (unbind && stream != null)
			{
				try
				{
					Write(stream, Unbind, 0, NextSequence(), new PduWriter());
				}
				catch (IOException)
				{
				}
			}
			_client?.Close();
			if (State != ConnectionState.Closed)
			{
				ChangeState(ConnectionState.Closed);
			}
		}

		private void ChangeState(ConnectionState state)
		{
			State = state;
			Raise(() => _stateHandler?.Handle(this, state));
		}

		// A handler's fault must not break the connection's threads.
		private static void Raise(Action action)
		{
			try
			{
				action();
			}
			catch (Exception)
			{
			}
		}

		private uint NextSequence()
		{
			return (uint)Interlocked.Increment(ref _sequence);
		}

		private void SendLoop(NetworkStream stream)
		{
			var pause = _properties.MaxSpeed > 0 ? (int)(1000 / _properties.MaxSpeed) : 0;
			while (true)
			{
				TextMessage message;
				lock (_queue)
				{
					while (_queue.Count == 0 && _stream == stream)
					{
						Monitor.Wait(_queue);
					}
					if (_stream != stream)
					{
						return;
					}
					message = _queue[0];
					_queue.RemoveAt(0);
				}
				try
				{
					Submit(stream, message);
				}
				catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
				{
					return;
				}
				Thread.Sleep(pause);
			}
		}

		private void Submit(NetworkStream stream, TextMessage message)
		{
			var text = TextEncoding().GetBytes(message.Text ?? string.Empty);
			var ton = (byte)_properties.Ton;
			var npi = (byte)_properties.Npi;
			var pdu = new PduWriter().CString("")
				.Byte(ton).Byte(npi).CString(message.SourceAddress ?? string.Empty)
				.Byte(ton).Byte(npi).CString(message.DestinationAddress)
				// esm_class, protocol_id, priority_flag, schedule and validity
				.Byte(0).Byte(0).Byte(0).CString("").CString("")
				// registered_delivery asks for a delivery receipt
				.Byte(1).Byte(0).Byte((byte)_properties.Encoding).Byte(0);
			if (text.Length <= 254)
			{
				pdu.Byte((byte)text.Length).Bytes(text);
			}
			else
			{
				pdu.Byte(0).Short(MessagePayloadTag).Short((ushort)text.Length).Bytes(text);
			}
			var sequence = NextSequence();
			_submitted[sequence] = message;
			Write(stream, SubmitSm, 0, sequence, pdu);
		}

		private Encoding TextEncoding()
		{
			switch (_properties.Encoding)
			{
				case DataCoding.Latin1:
					return Encoding.Latin1;
				case DataCoding.UnicodeUTF16UCS2:
					return Encoding.BigEndianUnicode;
				default:
					return Encoding.ASCII;
			}
		}

		private void ReadLoop(NetworkStream stream)
		{
			try
			{
				while (true)
				{
					Dispatch(stream, ReadPdu(stream));
				}
			}
			catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
			{
			}
			lock (_queue)
			{
				if (_stream != stream)
				{
					return;
				}
			}
			Close(false);
		}

		private void Dispatch(NetworkStream stream, Pdu pdu)
		{
			switch (pdu.CommandId)
			{
				case SubmitSm | Response:
					if (!_submitted.TryRemove(pdu.Sequence, out var message))
					{
						return;
					}
					if (pdu.Status == 0)
					{
						_accepted[pdu.CString()] = message;
						Raise(() => _successSentHandler?.Handle(this, message));
					}
					else
					{
						Raise(() => _sendingErrorHandler?.Handle(this, new SendingError(message)));
					}
					break;
				case DeliverSm:
					Write(stream, DeliverSm | Response, 0, pdu.Sequence, new PduWriter().CString(""));
					OnReceipt(pdu);
					break;
				case EnquireLink:
					Write(stream, EnquireLink | Response, 0, pdu.Sequence, new PduWriter());
					break;
				case Unbind:
					Write(stream, Unbind | Response, 0, pdu.Sequence, new PduWriter());
					Close(false);
					break;
				default:
					if ((pdu.CommandId & Response) == 0)
					{
						Write(stream, GenericNack, InvalidCommandId, pdu.Sequence, new PduWriter());
					}
					break;
			}
		}

		/// <summary>
		/// Matches a receipt to the message sent under its id: DELIVRD raises Delivery, READ raises
		/// Read; any other state raises nothing.
		/// </summary>
		private void OnReceipt(Pdu pdu)
		{
			// service_type, source and destination addresses, then esm_class to sm_default_msg_id
			pdu.CString();
			pdu.Skip(2);
			pdu.CString();
			pdu.Skip(2);
			pdu.CString();
			pdu.Skip(3);
			pdu.CString();
			pdu.CString();
			pdu.Skip(4);
			var text = Encoding.ASCII.GetString(pdu.Bytes(pdu.Byte()));
			var id = Regex.Match(text, @"id:(\S+)").Groups[1].Value;
			var stat = Regex.Match(text, @"stat:(\S+)").Groups[1].Value;
			if (!_accepted.TryGetValue(id, out var message))
			{
				return;
			}
			if (stat == "DELIVRD")
			{
				Raise(() => _deliveryHandler?.Handle(this, message));
			}
			else if (stat == "READ")
			{
				_accepted.TryRemove(id, out _);
				Raise(() => _readHandler?.Handle(this, message));
			}
		}

		private void Write(NetworkStream stream, uint commandId, uint status, uint sequence, PduWriter body)
		{
			var bytes = body.ToArray();
			var header = new PduWriter().Int((uint)(16 + bytes.Length)).Int(commandId).Int(status).Int(sequence);
			lock (_writeLock)
			{
				stream.Write(header.ToArray());
				stream.Write(bytes);
			}
		}

		private static Pdu ReadPdu(NetworkStream stream)
		{
			var header = new byte[16];
			stream.ReadExactly(header);
			var pdu = new Pdu(header);
			var length = pdu.Int();
			var commandId = pdu.Int();
			var status = pdu.Int();
			var sequence = pdu.Int();
			var body = new byte[length - 16];
			stream.ReadExactly(body);
			return new Pdu(body) { CommandId = commandId, Status = status, Sequence = sequence };
		}

		private class SendingError : ISendingError
		{
			public SendingError(IMessage message)
			{
				Message = message;
			}

			public IMessage Message { get; }
		}

		private class Pdu
		{
			private readonly byte[] _data;
			private int _position;

			public Pdu(byte[] data)
			{
				_data = data;
			}

			public uint CommandId { get; set; }
			public uint Status { get; set; }
			public uint Sequence { get; set; }

			public byte Byte() => _data[_position++];

			public void Skip(int count) => _position += count;

			public uint Int()
			{
				var value = (uint)(_data[_position] << 24 | _data[_position + 1] << 16 | _data[_position + 2] << 8 | _data[_position + 3]);
				_position += 4;
				return value;
			}

			public byte[] Bytes(int count)
			{
				var bytes = new byte[count];
				Array.Copy(_data, _position, bytes, 0, count);
				_position += count;
				return bytes;
			}

			public string CString()
			{
				var end = Array.IndexOf(_data, (byte)0, _position);
				var value = Encoding.ASCII.GetString(_data, _position, end - _position);
				_position = end + 1;
				return value;
			}
		}

		private class PduWriter
		{
			private readonly MemoryStream _data = new MemoryStream();

			public PduWriter Byte(byte value)
			{
				_data.WriteByte(value);
				return this;
			}

			public PduWriter Short(ushort value) => Byte((byte)(value >> 8)).Byte((byte)value);

			public PduWriter Int(uint value) => Short((ushort)(value >> 16)).Short((ushort)value);

			public PduWriter Bytes(byte[] value)
			{
				_data.Write(value);
				return this;
			}

			public PduWriter CString(string value) => Bytes(Encoding.ASCII.GetBytes(value ?? string.Empty)).Byte(0);

			public byte[] ToArray() => _data.ToArray();
		}
	}
}
