/*
 * Settings of one bulk, as read by DataStorage.GetBulkProperties. SmsSender checks Provider before
 * sending, fills Template for each recipient and cancels through Session.
 */
using System;
using Talneren.Sender.Core;
using Talneren.Sender.Smpp;

namespace Talneren.Sender.BpmSmsIntegration.Entities
{
	public class BulkProperties
	{
		public Guid Id { get; set; }
		public string SenderName { get; set; }
		public string Name { get; set; }
		public string Template { get; set; }
		public ISession Session { get; set; }

		// info about provider
		public SmppProvider Provider { get; set; }
	}
}
