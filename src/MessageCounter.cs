/*
 * Tracks per-bulk send and delivery counts. MessageCounterFactory hands out one shared
 * MessageCounter per bulk Id from a process-wide dictionary, and the Inc methods update counts
 * under a lock.
 */
namespace Talneren.Sender.BpmSmsIntegration
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;

	public class MessageCounter
	{
		private readonly object _sync = new object();
		public int Total { get; set; }
		public int Send { get; private set; }
		public int Delivered { get; private set; }
		public int NotDelivered { get; private set; }
		/// <summary>
		/// Example: Total 10, Send 7 and NotDelivered 3 sum to 10, so every message has been
		/// processed; IsAllFinished uses Delivered in place of Send.
		/// </summary>
		public bool IsAllProcessed { get { return NotDelivered + Send == Total; } }
		public bool IsAllFinished { get { return NotDelivered + Delivered == Total; } }

		public int IncSend()
		{
			lock (_sync)
			{
				return ++Send;
			}
		}
		public int IncDelivered()
		{
			lock (_sync)
			{
				return ++Delivered;
			}
		}
		public int IncNotDelivered()
		{
			lock (_sync)
			{
				return ++NotDelivered;
			}
		}
		public void Reset()
		{
			Total = 0;
			Send = 0;
			Delivered = 0;
			NotDelivered = 0;
		}
	}

	public static class MessageCounterFactory
	{ 
		static readonly ConcurrentDictionary<Guid, MessageCounter> Counters = new ConcurrentDictionary<Guid, MessageCounter>();

		public static MessageCounter GetCounter(Guid bulkId)
		{
			MessageCounter counter;
			if (Counters.TryGetValue(bulkId, out counter))
			{
				return counter;
			}
			// If another thread added a counter after TryGetValue, GetOrAdd returns the stored
			// one, so callers share one instance per bulk.
			return Counters.GetOrAdd(bulkId, new MessageCounter());
		}
	}
}
