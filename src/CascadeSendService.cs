#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Common.Logging;
using Terrasoft.Core;
using Terrasoft.Core.DB;

#endregion

namespace Talneren.Sender.BpmSmsIntegration
{
	public class CascadeSendService
	{
		private readonly UserConnection _userConnection;
		private readonly ILog _logger = LogManager.GetLogger(BpmConstants.Logger);
		private readonly SmsSender _smsSender;

		public CascadeSendService(UserConnection userConnection, INotificationChannel notificationChannel)
		{
			_userConnection = userConnection;
			_smsSender = new SmsSender(userConnection, notificationChannel);
		}

		public void Send()
		{
			try
			{
				var bulks = GetCascadeBulks();

				foreach (var resendingBulk in bulks)
				{
					_smsSender.StartBulk(resendingBulk.BulkId, true, resendingBulk.Audience);
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex);
			}
		}

		public List<BulkAudienceDto> GetCascadeBulks()
		{
			var viberNotSentSelect = (Select)
				new Select(_userConnection)
					.Column("blk", "ViberNotReadMinutes").Column("blk", "SmrSendStartDate").Column("blk", "Id")
					.Column("aud", "Id")
					.From(BpmConstants.Table.SmrBulkSms).As("blk")
					.InnerJoin(BpmConstants.Table.SmrBulkSmsAudience).As("aud")
					.On("blk", "Id").IsEqual("aud", "SmrBulkSmsId")
					.Where("blk", "SendSMSIfViberNotRead").IsEqual(Column.Parameter(true))
					.And("aud", "SendingChannelId").IsEqual(Column.Parameter(BpmConstants.SendingChannel.Viber))
					.And("aud", "SmrStatusId").Not().IsEqual(Column.Parameter(BpmConstants.SmsStatus.HasRead));

			var resendingBulkData = new List<BulkInfoDto>();
			var resendingBulks = new List<BulkAudienceDto>();

			using (var dbExecutor = _userConnection.EnsureDBConnection())
			using (IDataReader reader = viberNotSentSelect.ExecuteReader(dbExecutor))
			{
				while (reader.Read())
				{
					var minutesWithoutRead = reader.GetInt32(0);

					if (reader.GetDateTime(1).AddMinutes(minutesWithoutRead) < DateTime.UtcNow)
					{
						resendingBulkData.Add(new BulkInfoDto { BulkId = reader.GetGuid(2), AudienceId = reader.GetGuid(3) });
					}
				}
			}

			foreach (var bulks in resendingBulkData.GroupBy(x => x.BulkId))
			{
				resendingBulks.Add(new BulkAudienceDto { BulkId = bulks.Key, Audience = bulks.Select(x => x.AudienceId).ToList() });
			}

			return resendingBulks;
		}

		public class BulkInfoDto
		{
			public Guid BulkId { get; set; }
			public Guid AudienceId { get; set; }
		}

		public class BulkAudienceDto
		{
			public Guid BulkId { get; set; }
			public List<Guid> Audience { get; set; }
		}
	}
}
