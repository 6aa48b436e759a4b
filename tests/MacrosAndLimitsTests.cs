/*
 * Checks two SmsSender-side services against the shared database: macro validation, which sorts
 * unresolved column macros and setting macros into separate lists, and the sent-message limit,
 * which counts sends per contact or account by bulk category and type within a period of days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talneren.Sender.BpmSmsIntegration.Entities;
using Xunit;
using static Talneren.Sender.BpmSmsIntegration.Tests.TestHost;

namespace Talneren.Sender.BpmSmsIntegration.Tests
{
	public class MacrosAndLimitsTests
	{
		[Fact]
		public void ValidateMacros_ReportsWhatWouldNotResolve()
		{
			// OR IGNORE lets the insert pass without error if it conflicts with a SupportPhone row
			// already present in the shared database.
			Execute("INSERT OR IGNORE INTO SysSettings (Code, Value) VALUES ('SupportPhone', '88005553535')");
			var sender = new SmsSender(UserConnection);

			var result = sender.ValidateMacros("[#Contact.Name#] [#Contact.Age#] [#Lead.Name#] [$SupportPhone$] [$Missing$]");

			Assert.False(result.Success);
			// An unknown column on Contact is reported by its column name alone, while the Lead
			// macro is reported whole; the missing setting goes to its own list.
			Assert.Equal(new[] { "Age", "Lead.Name" }, result.NotFoundColumns);
			Assert.Equal(new[] { "Missing" }, result.NotFoundSettings);
			Assert.True(sender.ValidateMacros("[#Contact.Name#], [#Account.Name#]: [$SupportPhone$]").Success);
		}

		[Fact]
		public void LimitSentService_ReturnsTheAudienceThatReachedItsLimitWithinThePeriod()
		{
			Guid category = Guid.NewGuid(), type = Guid.NewGuid();
			// The rule allows two sends within seven days for this category and type.
			Execute("INSERT INTO SmrBulkSMSLimitRight (Id, CategoryId, TypeId, MaxSendAmount, Period) VALUES (@p0, @p1, @p2, 2, 7)",
				Guid.NewGuid(), category, type);
			Guid reached = Guid.NewGuid(), once = Guid.NewGuid(), longAgo = Guid.NewGuid(), otherType = Guid.NewGuid();
			Guid account = Guid.NewGuid();
			var service = new LimitSentService(UserConnection);
			service.Inc(reached, Guid.Empty, category, type);
			service.Inc(reached, Guid.Empty, category, type);
			service.Inc(once, Guid.Empty, category, type);
			service.Inc(longAgo, Guid.Empty, category, type);
			// Dated eight days back, outside the seven-day period: longAgo keeps one counted send
			// plus this old one, so it stays under the limit.
			Execute("INSERT INTO SmrSentMessageCount (CreatedOn, ContactId, BulkCategoryId, BulkTypeId) "
				+ "VALUES (strftime('%Y-%m-%d %H:%M:%f', 'now', '-8 days'), @p0, @p1, @p2)", longAgo, category, type);
			service.Inc(otherType, Guid.Empty, category, type);
			service.Inc(otherType, Guid.Empty, category, Guid.NewGuid());
			service.Inc(Guid.Empty, account, category, type);
			service.Inc(Guid.Empty, account, category, type);

			var audience = new[] { reached, once, longAgo, otherType }
				.Select(id => new AudienceProperties { ContactId = id })
				.Append(new AudienceProperties { AccountId = account })
				.ToList();
			// Trace: reached has 2 sends, once 1, longAgo 1 in period, otherType 1 of this type
			// and 1 of another, the account 2; only reached and the account reach the limit of 2.
			var limited = service.GetLimitedAudience(audience, type, category);

			// Results keep input order; the account entry has an empty ContactId and the contact
			// entry an empty AccountId.
			Assert.Equal(new[] { reached, Guid.Empty }, limited.Select(a => a.ContactId));
			Assert.Equal(new[] { Guid.Empty, account }, limited.Select(a => a.AccountId));
		}
	}
}
