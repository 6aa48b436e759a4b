-- The package's own tables, with the columns that the package reads and writes.
-- Ids are Guids as lower-case text, flags 0/1, dates UTC text.

CREATE TABLE SmrSMSProviders (
	Id TEXT PRIMARY KEY,
	SmrHost TEXT NOT NULL,
	SmrPort INTEGER NOT NULL,
	SmrLogin TEXT NOT NULL,
	SmrPassword TEXT NOT NULL,
	SmrSystemType TEXT NOT NULL DEFAULT '',
	SmrThrottling INTEGER NOT NULL DEFAULT 0,
	SmrActive INTEGER NOT NULL DEFAULT 1,
	SmrVersionId TEXT NOT NULL,
	SmrNPIId TEXT NOT NULL,
	SmrTONId TEXT NOT NULL,
	SmrEncodingId TEXT NOT NULL
);

CREATE TABLE SmrSenderName (
	Id TEXT PRIMARY KEY,
	SmrName TEXT NOT NULL
);

CREATE TABLE SmrBulkSms (
	Id TEXT PRIMARY KEY,
	SmrName TEXT NOT NULL,
	SmrTemplate TEXT NOT NULL,
	SmrProviderId TEXT NOT NULL,
	SmrSenderNameId TEXT,
	SmrStatusId TEXT,
	SmrSendStartDate TEXT,
	SmrSendDueDate TEXT
);

CREATE TABLE SmrBulkSmsAudience (
	Id TEXT PRIMARY KEY,
	SmrBulkSmsId TEXT NOT NULL,
	SmrContactId TEXT,
	SmrAccountId TEXT,
	SmrStatusId TEXT
);

CREATE TABLE SmrContactSms (
	Id TEXT PRIMARY KEY,
	CreatedOn TEXT,
	ModifiedOn TEXT,
	SmrContactId TEXT,
	SmrAccountId TEXT,
	SmrPhone TEXT,
	SmrStatusId TEXT,
	SmrText TEXT
);

CREATE TABLE SmrSmsProviderLog (
	Id TEXT PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(6)))),
	CreatedOn TEXT NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f', 'now')),
	SmrMessage TEXT,
	SmrProviderId TEXT
);

-- One row per message sent to a contact or an account, counted against the limits below.
CREATE TABLE SmrSentMessageCount (
	Id TEXT PRIMARY KEY DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(6)))),
	CreatedOn TEXT NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f', 'now')),
	ContactId TEXT,
	AccountId TEXT,
	BulkCategoryId TEXT NOT NULL,
	BulkTypeId TEXT NOT NULL
);

-- At most MaxSendAmount messages of a category and type to one recipient within Period days.
CREATE TABLE SmrBulkSMSLimitRight (
	Id TEXT PRIMARY KEY,
	CategoryId TEXT NOT NULL,
	TypeId TEXT NOT NULL,
	MaxSendAmount INTEGER NOT NULL,
	Period INTEGER NOT NULL
);
