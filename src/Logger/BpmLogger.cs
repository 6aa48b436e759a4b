/*
 * Appends a row with a message and a provider id to the SmrSmsProviderLog table, using the
 * UserConnection given at construction.
 */
using System;
using Terrasoft.Core;
using Terrasoft.Core.DB;

namespace Talneren.Sender.BpmSmsIntegration.Logger
{
	public class BpmLogger
	{

		private readonly UserConnection _userConnection;

		public BpmLogger(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}
		
		public void AddRecord(string message, Guid providerId)
		{
			// Values are passed as query parameters, not spliced into the SQL text.
			new Insert(_userConnection)
				.Into("SmrSmsProviderLog")
					.Set("SmrMessage", Column.Parameter(message))
					.Set("SmrProviderId", Column.Parameter(providerId))
				.Execute();
		}
	}
}
