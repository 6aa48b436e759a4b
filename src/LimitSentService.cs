#region

using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logging;
using Talneren.Sender.BpmSmsIntegration.Entities;
using Terrasoft.Core;
using Terrasoft.Core.DB;

#endregion

namespace Talneren.Sender.BpmSmsIntegration
{
	public class LimitSentService
	{
		private readonly UserConnection _userConnection;
		private readonly ILog _commonLogger = LogManager.GetLogger(BpmConstants.Logger);

		public LimitSentService(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		public void Inc(Guid contactId, Guid accountId, Guid bulkCategory, Guid bulkType)
		{
			try
			{
				var insert = new Insert(_userConnection).Into("SmrSentMessageCount")
					.Set("BulkCategoryId", Column.Parameter(bulkCategory)).Set("BulkTypeId", Column.Parameter(bulkType));
				if (accountId != Guid.Empty)
				{
					insert.Set("AccountId", Column.Parameter(accountId));
				}
				if (contactId != Guid.Empty)
				{
					insert.Set("ContactId", Column.Parameter(contactId));
				}
				insert.Execute();
			}
			catch (Exception ex)
			{
				_commonLogger.Error(ex);
			}
		}

		private List<Guid> GetLimitedContacts(List<Guid> contactAudienceIds, Guid typeId, Guid categoryId)
		{
			return GetLimitedAudienceIds("ContactId", contactAudienceIds, typeId, categoryId);
		}

		private List<Guid> GetLimitedAccounts(List<Guid> accountAudienceIds, Guid typeId, Guid categoryId)
		{
			return GetLimitedAudienceIds("AccountId", accountAudienceIds, typeId, categoryId);
		}

		private List<Guid> GetLimitedAudienceIds(string audienceIdColumnName, List<Guid> audienceIds, Guid typeId, Guid categoryId)
		{
			var countSelect = (Select)new Select(_userConnection)
				.Column("mc", audienceIdColumnName)
				.Column("lr", "MaxSendAmount")
				.Column(Func.Count("mc", "Id")).As("SendAmount")
				.From("SmrSentMessageCount").As("mc")
				.InnerJoin("SmrBulkSMSLimitRight").As("lr")
				.On("lr", "CategoryId").IsEqual("mc", "BulkCategoryId")
				.And("lr", "TypeId").IsEqual("mc", "BulkTypeId")
				.And("mc", "CreatedOn").IsGreaterOrEqual(
					Func.DateAddDay(-Column.SourceColumn("lr", "Period"), Column.Parameter(DateTime.UtcNow)))
				.Where("mc", "BulkCategoryId").IsEqual(Column.Parameter(categoryId))
				.And("mc", "BulkTypeId").IsEqual(Column.Parameter(typeId))
				.And("mc", audienceIdColumnName).In(Column.Parameters(audienceIds))
				.GroupBy("mc", audienceIdColumnName)
				.GroupBy("lr", "Id")
				.GroupBy("lr", "MaxSendAmount");


			Select select = (Select)new Select(_userConnection)
				.Column("CountQuery", audienceIdColumnName)
				.From(countSelect).As("CountQuery")
				.Where("CountQuery", "MaxSendAmount").IsLessOrEqual("CountQuery", "SendAmount");


			var limitedAudienceIds = new List<Guid>();

			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			using (var reader = select.ExecuteReader(dbExecutor))
			{
				while (reader.Read())
				{
					limitedAudienceIds.Add(reader.GetGuid(0));
				}
			}

			return limitedAudienceIds;
		}

		public List<AudienceProperties> GetLimitedAudience(List<AudienceProperties> audience, Guid typeId, Guid categoryId)
		{
			var limitedContacts = new List<Guid>(4);
			var limitedAccounts = new List<Guid>(4);
			var allContactIds = new List<Guid>(500);
			var allAccountIds = new List<Guid>(500);
			foreach (AudienceProperties a in audience)
			{
				if (a.ContactId != Guid.Empty)
				{
					allContactIds.Add(a.ContactId);
				}
				if (a.AccountId != Guid.Empty)
				{
					allAccountIds.Add(a.AccountId);
				}
				if (allContactIds.Count == 500)
				{
					limitedContacts.AddRange(GetLimitedContacts(allContactIds, typeId, categoryId));
					allContactIds.Clear();
				}
				if (allAccountIds.Count == 500)
				{
					limitedAccounts.AddRange(GetLimitedAccounts(allAccountIds, typeId, categoryId));
					allAccountIds.Clear();
				}
			}
			if (allContactIds.Count > 0)
			{
				limitedContacts.AddRange(GetLimitedContacts(allContactIds, typeId, categoryId));
			}
			if (allAccountIds.Count > 0)
			{
				limitedAccounts.AddRange(GetLimitedAccounts(allAccountIds, typeId, categoryId));
			}
			List<AudienceProperties> limitedAudience = audience.Where(x => x.ContactId != Guid.Empty && limitedContacts.Contains(x.ContactId)).ToList();
			limitedAudience.AddRange(audience.Where(x => x.AccountId != Guid.Empty && limitedAccounts.Contains(x.AccountId)).ToList());
			return limitedAudience;
		}
	}
}
