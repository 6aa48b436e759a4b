/*
 * Writes a status Guid into SmrStatusId of one of three tables, using direct Update statements
 * matched on Id. The single-row methods return the affected row count, which is 0 when no row
 * matches. Bulk updates also stamp UTC start or due dates, depending on the status.
 */
using System;
using System.Collections.Generic;
using Terrasoft.Core;
using Terrasoft.Core.DB;

namespace Talneren.Sender.BpmSmsIntegration
{
    public class StatusUpdater
    {
        private readonly UserConnection _userConnection;
        private readonly object _lockObject = new object();

        public StatusUpdater(UserConnection userConnection) : base()
        {
            _userConnection = userConnection;
        }

        public int UpdateContactSmsStatus(Guid contactSmsId, Guid statusId)
        {
            // The lock belongs to this instance, so calls on different StatusUpdater objects are
            // not serialized. The other methods do not take it.
            lock (_lockObject)
            {
                var update = new Update(_userConnection, "SmrContactSms")
                    .Set("SmrStatusId", Column.Parameter(statusId)).Where("Id")
                    .IsEqual(Column.Parameter(contactSmsId));
                return update.Execute();
            }
        }

        public int UpdateAudienceStatus(Guid audienceId, Guid statusId)
        {
            var update = new Update(_userConnection, "SmrBulkSmsAudience")
                .Set("SmrStatusId", Column.Parameter(statusId)).Where("Id")
                .IsEqual(Column.Parameter(audienceId));
            return update.Execute();
        }

        public void UpdateAudienceStatus(IList<Guid> audienceIds, Guid statusId)
        {
            // An empty list returns before any statement is built, so no IN clause without values
            // is issued.
            if (audienceIds.Count <= 0)
            {
                return;
            }
            var update = new Update(_userConnection, "SmrBulkSmsAudience")
                .Set("SmrStatusId", Column.Parameter(statusId)).Where("Id")
                .In(Column.Parameters(audienceIds));
            update.Execute();
        }

        public int UpdateBulkStatus(Guid bulkId, Guid statusId)
        {
            var update = new Update(_userConnection, "SmrBulkSMS")
                .Set("SmrStatusId", Column.Parameter(statusId));
            update.Where("Id").IsEqual(Column.Parameter(bulkId));
            // Sent or Closed stamps the due date, and Sending stamps the start date, both in UTC.
            // Any other status changes only SmrStatusId.
            if (statusId == BpmConstants.BulkStatus.Sent || statusId == BpmConstants.BulkStatus.Closed)
            {
                update.Set("SmrSendDueDate", Column.Parameter(DateTime.UtcNow));
            }
            else if (statusId == BpmConstants.BulkStatus.Sending)
            {
                update.Set("SmrSendStartDate", Column.Parameter(DateTime.UtcNow));
            }
            return update.Execute();
        }
    }
}
