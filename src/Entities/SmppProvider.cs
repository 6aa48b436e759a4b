/*
 * Provider record. The bulk and test paths return ProviderNotActive when IsActive is false, and
 * connections are obtained from Properties.
 */
using System;
using Talneren.Sender.Smpp;

namespace Talneren.Sender.BpmSmsIntegration.Entities
{
	public class SmppProvider
	{
		public Guid Id { get; set; }
		public bool IsActive { get; set; }
		public SmppConnectionProperties Properties { get; set; } = new SmppConnectionProperties();
	}
}
