/*
 * Input to SmsSender.SendContactSms: the contact to text, the template, the provider and sender
 * name, and which of the contact's phone kinds to use.
 */
using System;
using Talneren.Sender.BpmSmsIntegration.Enums;
using Talneren.Sender.Core;
using Talneren.Sender.Smpp;

namespace Talneren.Sender.BpmSmsIntegration.Entities
{
	public class ContactSmsProperties
	{
		public Guid ContactId { get; set; }
		public string Text { get; set; }
		public Guid ProviderId { get; set; }
		public string SenderName { get; set; }
		public UsingNumberTypes UsingNumberTypes { get; set; }
		public bool UsingAllNumbers { get; set; }
	}
}
