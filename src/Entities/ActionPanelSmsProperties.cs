/*
 * Input for a single action-panel SMS: SmsSender.SendActionPanelSms fills Text's macros from
 * record Id in Schema, then texts Phone.
 */
using System;
using Talneren.Sender.BpmSmsIntegration.Enums;
using Talneren.Sender.Core;
using Talneren.Sender.Smpp;

namespace Talneren.Sender.BpmSmsIntegration.Entities
{
	public class ActionPanelSmsProperties
	{
		public Guid Id { get; set; }
		public string Text { get; set; }
		public Guid ProviderId { get; set; }
		public string SenderName { get; set; }
		public string Phone { get; set; }
		public string Schema { get; set; }
	}
}
