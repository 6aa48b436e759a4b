/*
 * Starts the Zagruzka node process with a login and password, then sends a Viber message through
 * ViberSender.Send twice: with the right credentials, expecting the service's message id back, and
 * with a wrong password, expecting the "Error!" answer and an error in the captured log.
 */
using System;
using Common.Logging;
using Common.Logging.Simple;
using Talneren.Sender.BpmSmsIntegration.Zagruzka;
using Xunit;

namespace Talneren.Sender.BpmSmsIntegration.Tests
{
	public class ViberSenderTests
	{
		[Fact]
		public void Send_ReturnsTheServicesMessageIdOrTheLoggedError()
		{
			var log = new CapturingLoggerFactoryAdapter();
			LogManager.Adapter = log;
			var service = new StandIn("stubs/zagruzka/zagruzka.js", "--login", "shop", "--password", "secret");
			var settings = new ViberSettings
			{
				ServiceUrl = "http://127.0.0.1:" + service.Port,
				AuthData = new ViberAuthData { Login = "shop", Password = "secret", SenderName = "Shop" }
			};
			Guid audienceId = Guid.NewGuid(), bulkId = Guid.NewGuid();

			var answer = ViberSender.Send(settings, audienceId, bulkId, "Sale & more", "79120009001");

			Assert.Matches("^[0-9]+$", answer);
			// The process prints the text unchanged, with ptag set to the bulk id and partnerMsgId
			// to the audience id.
			TestHost.WaitUntil(() => service.Lines($"message {answer} to 79120009001: Sale & more ptag={bulkId} partnerMsgId={audienceId}").Count == 1,
				"the stand-in saw the message");

			settings.AuthData.Password = "wrong";
			Assert.Equal("Error!", ViberSender.Send(settings, audienceId, bulkId, "Sale", "79120009001"));
			Assert.Equal(LogLevel.Error, log.LastEvent.Level);
		}
	}
}
