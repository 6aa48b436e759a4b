#region

using System;
using System.IO;
using System.Net;
using Common.Logging;

#endregion

namespace Talneren.Sender.BpmSmsIntegration.Zagruzka
{
	public static class ViberSender
	{
		private static readonly ILog CommonLogger = LogManager.GetLogger(BpmConstants.Logger);

		public static string Send(ViberSettings viberSettings, Guid audienceId, Guid bulkId, string message, string phone)
		{
			return SendRequest(GetUrl(viberSettings, audienceId, bulkId, message, phone));
		}

		private static string GetUrl(ViberSettings viberSettings, Guid audienceId, Guid bulkId, string message,
			string phone)
		{
			string login = viberSettings.AuthData.Login;
			string password = viberSettings.AuthData.Password;
			var senderName = viberSettings.AuthData.SenderName;

			string buttonText = viberSettings.ButtonText;
			string buttonLink = viberSettings.ButtonUrl;

			string url =
				$"{viberSettings.ServiceUrl}/{Encode(login)}" +
				$"?serviceId={Encode(login)}" +
				$"&pass={Encode(password)}" +
				$"&message={Encode(message)}" +
				$"&clientId={Encode(phone)}" +
			   string.Format("&ptag={0}", bulkId) +
			   string.Format("&partnerMsgId={0}", audienceId);

			if (!string.IsNullOrEmpty(buttonText))
			{
				url +=
					$"&buttonText={Encode(buttonText)}" +
					$"&buttonLink={Encode(buttonLink)}";
			}

			if (!string.IsNullOrEmpty(viberSettings.ImageUrl))
			{
				url += $"&imageUrl={Encode(viberSettings.ImageUrl)}";
			}

			return url;
		}

		private static string Encode(string value)
		{
			return value == null ? string.Empty : Uri.EscapeDataString(value);
		}

		private static string SendRequest(string url)
		{
			try
			{
				string responseContent;
				using (var webResponse = WebRequest.Create(url).GetResponse())
				{
					using (Stream responseStream = webResponse.GetResponseStream())
					{
						using (var streamReader = new StreamReader(responseStream ?? throw new InvalidOperationException()))
						{
							responseContent = streamReader.ReadToEnd();
						}
					}
				}

				return responseContent;
			}
			catch (Exception e)
			{
				CommonLogger.Error(e);
				return "Error!";
			}
		}
	}
}
