/*
 * Builds outgoing TextMessage objects for bulk, single-contact and test sends, passing every
 * destination number through PreparePhoneNumber before it is set.
 */
namespace Talneren.Sender.BpmSmsIntegration
{
	using System;
	using System.Text;
	using System.Text.RegularExpressions;

	using Talneren.Sender.Smpp;
	using Talneren.Sender.BpmSmsIntegration.Enums;
	using Talneren.Sender.BpmSmsIntegration.Entities;

	public class MessageConstructor
	{
		/// <summary>
		/// Strips all non-digits, then turns an 11-digit number starting with 8 into one starting
		/// with 7: "8 (912) 345-67-89" becomes "89123456789" and then "79123456789". Numbers of
		/// other lengths are only stripped to digits.
		/// </summary>
		private string PreparePhoneNumber(string phoneNumber)
		{
			var result = Regex.Replace(phoneNumber, @"\D", "");
			if (result.Length == 11 && result[0] == '8')
			{
				var builder = new StringBuilder(result);
				builder[0] = '7';
				result = builder.ToString();
			}
			return result;
		}

		public TextMessage ConstructBulkTextMessage(string text, BulkProperties bulkInfo, AudienceProperties audienceInfo)
		{
			return new BulkTextMessage()
			{
				AudienceId = audienceInfo.AudienceId,
				BulkId = bulkInfo.Id,
				DestinationAddress = PreparePhoneNumber(audienceInfo.Phone),
				SourceAddress = bulkInfo.SenderName,
				Text = text,
				Session = bulkInfo.Session,
				Type = TextMessageType.Bulk
			};
		}

		public TextMessage ConstructContactTextMessage(string text,
			string phone,
			string senderName,
			Guid contactSmsId,
			Guid contactId)
		{
			return new ContactTextMessage()
			{
				ContactSmsId = contactSmsId,
				ContactId = contactId,
				DestinationAddress = PreparePhoneNumber(phone),
				SourceAddress = senderName,
				Text = text,
				Type = TextMessageType.Contact
			};
		}

		/// <summary>
		/// Test messages reuse the bulk's sender name and session but set no AudienceId or BulkId.
		/// </summary>
		public TextMessage ConstructTestTextMessage(string text, BulkProperties bulkInfo, string phone)
		{
			return new BulkTextMessage()
			{
				DestinationAddress = PreparePhoneNumber(phone),
				SourceAddress = bulkInfo.SenderName,
				Text = text,
				Session = bulkInfo.Session,
				Type = TextMessageType.Test
			};
		}
	}
}
