-- The CRM host's tables that the package reads, for the host's stand-in.
-- Ids are Guids as lower-case text, flags 0/1, dates UTC text.

CREATE TABLE Contact (
	Id TEXT PRIMARY KEY,
	Name TEXT NOT NULL DEFAULT '',
	MobilePhone TEXT NOT NULL DEFAULT '',
	DoNotUseSms INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE ContactCommunication (
	Id TEXT PRIMARY KEY,
	ContactId TEXT NOT NULL,
	CommunicationTypeId TEXT NOT NULL,
	Number TEXT NOT NULL
);

CREATE TABLE Account (
	Id TEXT PRIMARY KEY,
	Name TEXT NOT NULL DEFAULT ''
);

CREATE TABLE AccountCommunication (
	Id TEXT PRIMARY KEY,
	AccountId TEXT NOT NULL,
	CommunicationTypeId TEXT NOT NULL,
	Number TEXT NOT NULL,
	ModifiedOn TEXT NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f', 'now'))
);

-- System settings by code, for the [$Code$] macros.
CREATE TABLE SysSettings (
	Code TEXT PRIMARY KEY,
	Value TEXT
);
