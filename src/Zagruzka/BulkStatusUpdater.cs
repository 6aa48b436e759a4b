#region

using System;
using Common.Logging;
using Talneren.Sender.BpmSmsIntegration.Entities;
using Terrasoft.Core;
using Terrasoft.Core.DB;

#endregion

namespace Talneren.Sender.BpmSmsIntegration.Zagruzka
{
	public class BulkStatusUpdater
	{
		private readonly StatusUpdater _statusUpdater;
		private readonly UserConnection _userConnection;
		private readonly INotificationChannel _notificationChannel;
		private readonly ILog _commonLogger = LogManager.GetLogger(BpmConstants.Logger);

		public BulkStatusUpdater(UserConnection userConnection, INotificationChannel notificationChannel)
		{
			_userConnection = userConnection;
			_statusUpdater = new StatusUpdater(userConnection);
			_notificationChannel = notificationChannel;
		}

		public void Update(MessageInfoDto message)
		{
			if (!string.IsNullOrEmpty(message.PTag) && Guid.TryParse(message.PTag, out Guid ptag))
			{
				try
				{
					Guid statusOfMessage = GetSmsStatus(message.Status);
					new Update(_userConnection, "SmrBulkSmsAudience")
						.Set("SmrStatusId", Column.Parameter(statusOfMessage))
						.Where("Id").IsEqual(Column.Parameter(message.PartnerMsgId))
						.Execute();
					var bulkStatusChecker = MessageCounterFactory.GetCounter(ptag);

					if (message.Status == BpmConstants.ViberStatus.HasRead)
					{
						bulkStatusChecker.IncDelivered();
					}

					if (bulkStatusChecker.IsAllFinished)
					{
                        _statusUpdater.UpdateBulkStatus(ptag, BpmConstants.BulkStatus.Closed);

						var updateStatusMessage = new UpdateStatusMessage
						{
							BulkId = ptag,
							StatusId =  BpmConstants.BulkStatus.Closed
						};
						_notificationChannel.PostMessage("BpmSmsIntegrationHandler", updateStatusMessage);
					}
				}
				catch (Exception ex)
				{
					_commonLogger.Error(ex);
				}
			}
		}

		private Guid GetSmsStatus(string messageStatus)
		{
			Guid result;
			if (messageStatus == BpmConstants.ViberStatus.Delivered)
			{
				result = BpmConstants.SmsStatus.Delivered;
			}
			else if (messageStatus == BpmConstants.ViberStatus.HasRead)
			{
				result = BpmConstants.SmsStatus.HasRead;
			}
			else
			{
				result = BpmConstants.SmsStatus.NotDelivered;
			}

			return result;
		}
	}
}
