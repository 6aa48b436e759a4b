/*
 * Reads SMS provider settings, bulk mailings, their audiences and contact phone numbers from the
 * database through Terrasoft Select queries, and writes queued contact SMS records with an Insert.
 * Every method opens its own connection through EnsureDBConnection on the shared UserConnection,
 * runs one query with a data reader, and maps the rows into SmppProvider, BulkProperties or
 * AudienceProperties objects. Provider lookup columns hold Guid ids, which are turned into SMPP
 * settings through the BpmConstants dictionaries. GetBulkAudience combines two queries: contact
 * rows first, then account rows.
 */
namespace Talneren.Sender.BpmSmsIntegration
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using Terrasoft.Core;
	using Terrasoft.Core.DB;
	using System.Collections;

	using Talneren.Sender.BpmSmsIntegration.Entities;
	using Talneren.Sender.BpmSmsIntegration.Enums;
	using Talneren.Sender.Smpp;

	public class DataStorage
	{
		/// <summary>
		/// Connection context shared by all queries; each method opens and disposes its own DB
		/// executor from it.
		/// </summary>
		private readonly UserConnection _userConnection;

		public DataStorage(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		/// <summary>
		/// Returns one SmppProvider per row of SmrSMSProviders whose SmrActive is true, so inactive
		/// providers never appear; the list is empty when none are active.
		/// </summary>
		public List<SmppProvider> GetProvidersConnectionProperties()
		{
			var select = new Select(_userConnection)
				.Column("Id").As("ProviderId")
				.Column("SmrHost").As("Host")
				.Column("SmrPort").As("Port")
				.Column("SmrLogin").As("Login")
				.Column("SmrPassword").As("Password")
				.Column("SmrSystemType").As("SystemType")
				.Column("SmrThrottling").As("Speed")
				.Column("SmrActive").As("IsActive")
				.Column("SmrVersionId").As("Version")
				.Column("SmrNPIId").As("NPI")
				.Column("SmrTONId").As("TON")
				.Column("SmrEncodingId").As("Encoding")
			.From("SmrSMSProviders")
			.Where("SmrActive").IsEqual(Column.Parameter(true)) as Select;

			var result = new List<SmppProvider>();
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (var reader = select.ExecuteReader(dbExecutor))
				{
					// Ordinals are resolved once by alias before the loop, so each row is then
					// read by index.
					var Id = reader.GetOrdinal("ProviderId");
					var Host = reader.GetOrdinal("Host");
					var Port = reader.GetOrdinal("Port");
					var Login = reader.GetOrdinal("Login");
					var Password = reader.GetOrdinal("Password");
					var SystemType = reader.GetOrdinal("SystemType");
					var Speed = reader.GetOrdinal("Speed");
					var IsActive = reader.GetOrdinal("IsActive");
					var Version = reader.GetOrdinal("Version");
					var Npi = reader.GetOrdinal("NPI");
					var Ton = reader.GetOrdinal("TON");
					var Encoding = reader.GetOrdinal("Encoding");

					while (reader.Read())
					{
						// Version, NPI, TON and Encoding are stored as lookup Guids and are mapped
						// to SMPP values through the BpmConstants dictionaries; the login column
						// fills SystemId.
						var properties = new SmppProvider()
						{
							Id = reader.GetGuid(Id),

							IsActive = reader.GetBoolean(IsActive),

							Properties = new SmppConnectionProperties()
							{
								Host = reader.GetString(Host),
								Port = reader.GetInt32(Port),
								SystemId = reader.GetString(Login),
								Password = reader.GetString(Password),
								SystemType = reader.GetString(SystemType),
								MaxSpeed = (uint)reader.GetInt32(Speed),
								Version = BpmConstants.Versions[reader.GetGuid(Version)],
								Npi = BpmConstants.Npis[reader.GetGuid(Npi)],
								Ton = BpmConstants.Tons[reader.GetGuid(Ton)],
								Encoding = BpmConstants.Encodings[reader.GetGuid(Encoding)]
							}
						};
						result.Add(properties);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Loads one provider by Id without filtering on SmrActive, so an inactive provider is
		/// returned too, with IsActive false.
		/// </summary>
		public SmppProvider GetProviderConnectionProperties(Guid providerId)
		{
			var select = new Select(_userConnection)
				.Column("sp", "Id")
				.Column("sp", "SmrHost").As("Host")
				.Column("sp", "SmrPort").As("Port")
				.Column("sp", "SmrLogin").As("Login")
				.Column("sp", "SmrPassword").As("Password")
				.Column("sp", "SmrSystemType").As("SystemType")
				.Column("sp", "SmrThrottling").As("Speed")
				.Column("sp", "SmrActive").As("IsActive")
				.Column("sp", "SmrVersionId").As("Version")
				.Column("sp", "SmrNPIId").As("NPI")
				.Column("sp", "SmrTONId").As("TON")
				.Column("sp", "SmrEncodingId").As("Encoding")
			.From("SmrSMSProviders").As("sp")
			.Where("sp", "Id").IsEqual(Column.Parameter(providerId)) as Select;

			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (var reader = select.ExecuteReader(dbExecutor))
				{
					var Id = reader.GetOrdinal("Id");
					var Host = reader.GetOrdinal("Host");
					var Port = reader.GetOrdinal("Port");
					var Login = reader.GetOrdinal("Login");
					var Password = reader.GetOrdinal("Password");
					var SystemType = reader.GetOrdinal("SystemType");
					var Speed = reader.GetOrdinal("Speed");
					var Version = reader.GetOrdinal("Version");
					var Npi = reader.GetOrdinal("NPI");
					var Ton = reader.GetOrdinal("TON");
					var Encoding = reader.GetOrdinal("Encoding");
					var IsActive = reader.GetOrdinal("IsActive");

					// Only the first row is read; filtering on the Id gives at most one, and
					// providerId is expected to match an existing provider.
					reader.Read();

					return new SmppProvider()
					{
						Id = reader.GetGuid(Id),
						IsActive = reader.GetBoolean(IsActive),
						Properties = new SmppConnectionProperties()
						{
							Host = reader.GetString(Host),
							Port = reader.GetInt32(Port),
							SystemId = reader.GetString(Login),
							Password = reader.GetString(Password),
							SystemType = reader.GetString(SystemType),
							MaxSpeed = (uint)reader.GetInt32(Speed),
							Version = BpmConstants.Versions[reader.GetGuid(Version)],
							Npi = BpmConstants.Npis[reader.GetGuid(Npi)],
							Ton = BpmConstants.Tons[reader.GetGuid(Ton)],
							Encoding = BpmConstants.Encodings[reader.GetGuid(Encoding)]
						}
					};
				}
			}
		}

		/// <summary>
		/// Loads a bulk mailing together with its sender name and its provider's connection
		/// settings in a single query.
		/// </summary>
		public BulkProperties GetBulkProperties(Guid bulkId)
		{
			// Left joins keep the bulk row even when it has no sender name. Both tables have an
			// SmrName column, so the bulk's name is aliased Name and the sender's is aliased
			// SmrSenderName.
			var select = new Select(_userConnection)
				.Column("bs", "SmrProviderId")
				.Column("bs", "SmrSenderNameId")
				.Column("bs", "SmrName").As("Name")
				.Column("sn", "SmrName").As("SmrSenderName")
				.Column("bs", "SmrTemplate")
				.Column("sp", "SmrHost").As("Host")
				.Column("sp", "SmrPort").As("Port")
				.Column("sp", "SmrLogin").As("Login")
				.Column("sp", "SmrPassword").As("Password")
				.Column("sp", "SmrSystemType").As("SystemType")
				.Column("sp", "SmrThrottling").As("Speed")
				.Column("sp", "SmrActive").As("IsActive")
				.Column("sp", "SmrVersionId").As("Version")
				.Column("sp", "SmrNPIId").As("NPI")
				.Column("sp", "SmrTONId").As("TON")
				.Column("sp", "SmrEncodingId").As("Encoding")
			.From("SmrBulkSms").As("bs")
			.LeftOuterJoin("SmrSenderName").As("sn").On("bs", "SmrSenderNameId").IsEqual("sn", "Id")
			.LeftOuterJoin("SmrSMSProviders").As("sp").On("bs", "SmrProviderId").IsEqual("sp", "Id")
			.Where("bs", "Id").IsEqual(Column.Parameter(bulkId)) as Select;

			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (var reader = select.ExecuteReader(dbExecutor))
				{
					var ProviderId = reader.GetOrdinal("SmrProviderId");
					var SenderNameId = reader.GetOrdinal("SmrSenderNameId");
					var SenderName = reader.GetOrdinal("SmrSenderName");
					var Name = reader.GetOrdinal("Name");
					var Template = reader.GetOrdinal("SmrTemplate");
					var Host = reader.GetOrdinal("Host");
					var Port = reader.GetOrdinal("Port");
					var Login = reader.GetOrdinal("Login");
					var Password = reader.GetOrdinal("Password");
					var SystemType = reader.GetOrdinal("SystemType");
					var Speed = reader.GetOrdinal("Speed");
					var Version = reader.GetOrdinal("Version");
					var Npi = reader.GetOrdinal("NPI");
					var Ton = reader.GetOrdinal("TON");
					var Encoding = reader.GetOrdinal("Encoding");
					var IsActive = reader.GetOrdinal("IsActive");

					reader.Read();

					// A null SmrSenderNameId means the left join found no sender, so SenderName
					// becomes an empty string instead of reading a null column.
					var senderNameNull = reader.IsDBNull(SenderNameId);
					// The session Id is the bulk Id as a string, so all messages built from this
					// object carry the same session.
					return new BulkProperties()
					{
						// custom
						Id = bulkId,
						Session = new BulkSession()
						{
							Id = bulkId.ToString(),
						},
						// bulk
						SenderName = (senderNameNull) ? string.Empty : reader.GetString(SenderName),
						Name = reader.GetString(Name),
						Template = reader.GetString(Template),
						// provider
						Provider = new SmppProvider()
						{
							Id = reader.GetGuid(ProviderId),
							IsActive = reader.GetBoolean(IsActive),
							Properties = new SmppConnectionProperties()
							{
								Host = reader.GetString(Host),
								Port = reader.GetInt32(Port),
								SystemId = reader.GetString(Login),
								Password = reader.GetString(Password),
								SystemType = reader.GetString(SystemType),
								MaxSpeed = (uint)reader.GetInt32(Speed),
								Version = BpmConstants.Versions[reader.GetGuid(Version)],
								Npi = BpmConstants.Npis[reader.GetGuid(Npi)],
								Ton = BpmConstants.Tons[reader.GetGuid(Ton)],
								Encoding = BpmConstants.Encodings[reader.GetGuid(Encoding)]
							}
						}
					};
				}
			}
		}

		/// <summary>
		/// Contact recipients come first and account recipients are appended; the list returned by
		/// GetContactBulkAudience is extended in place and returned.
		/// </summary>
		public List<AudienceProperties> GetBulkAudience(Guid bulkId)
		{
			var result = GetContactBulkAudience(bulkId);
			var resultAccount = GetAccountBulkAudience(bulkId);
			result.AddRange(resultAccount);
			return result;
		}

		/// <summary>
		/// Audience rows of a bulk that point to a contact. The inner join drops rows without a
		/// matching contact, such as account-only rows. Phone is the contact's MobilePhone, and
		/// DoNotUseSms is copied for the caller to check.
		/// </summary>
		public List<AudienceProperties> GetContactBulkAudience(Guid bulkId)
		{
			var select = new Select(_userConnection)
			.Column("sa", "Id")
			.Column("sa", "SmrContactId")
			.Column("c", "MobilePhone")
			.Column("c", "DoNotUseSms")
			.From("SmrBulkSmsAudience").As("sa")
			.InnerJoin("Contact").As("c").On("sa", "SmrContactId").IsEqual("c", "Id")
			.Where("sa", "SmrBulkSmsId").IsEqual(Column.Parameter(bulkId)) as Select;
			var result = new List<AudienceProperties>();
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (var reader = select.ExecuteReader(dbExecutor))
				{
					var AudienceId = reader.GetOrdinal("Id");
					var ContactId = reader.GetOrdinal("SmrContactId");
					var Phone = reader.GetOrdinal("MobilePhone");
					var DoNotUseSms = reader.GetOrdinal("DoNotUseSms");
					while (reader.Read())
					{
						var audience = new AudienceProperties()
						{
							AudienceId = reader.GetGuid(AudienceId),
							ContactId = reader.GetGuid(ContactId),
							Phone = reader.GetString(Phone),
							DoNotUseSms = reader.GetBoolean(DoNotUseSms),
						};
						result.Add(audience);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Audience rows of a bulk that point to an account, each paired with one mobile number.
		/// </summary>
		public List<AudienceProperties> GetAccountBulkAudience(Guid bulkId)
		{
			// Correlated subquery that, for the outer row's SmrAccountId, picks the Id of the most
			// recently modified mobile AccountCommunication, so an account with several mobile
			// numbers yields only its latest one.
			Select accountCommSelect = new Select(_userConnection)
			.Top(1)
			.Column("Id")
			.From("AccountCommunication")
			.Where("AccountId").IsEqual("sa", "SmrAccountId")
			.And("CommunicationTypeId").IsEqual(Column.Parameter(BpmConstants.CommunicationType.Mobile))
			.OrderByDesc("ModifiedOn") as Select;

			// The inner join on that single Id drops audience rows whose account has no mobile
			// number, and rows without an account.
			var select = new Select(_userConnection)
				.Column("sa", "Id")
				.Column("sa", "SmrAccountId")
				.Column("ac", "Number")
			.From("SmrBulkSmsAudience").As("sa")
			.InnerJoin("AccountCommunication").As("ac")
				.On("ac", "Id")
				.IsEqual(accountCommSelect)
			.Where("sa", "SmrBulkSmsId").IsEqual(Column.Parameter(bulkId)) as Select;
			var result = new List<AudienceProperties>();
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (var reader = select.ExecuteReader(dbExecutor))
				{
					// Columns are read by position in the select order Id, SmrAccountId, Number,
					// so reordering the columns above changes what each index reads. ContactId and
					// DoNotUseSms keep their defaults.
					while (reader.Read())
					{
						var audience = new AudienceProperties()
						{
							AudienceId = reader.GetGuid(0),
							AccountId = reader.GetGuid(1),
							Phone = reader.GetString(2),
						};
						result.Add(audience);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Получаем телефоны контакта с типами номеров из usingNumberTypes.
		/// При useAllNumbers = false после каждого найденного номера его тип исключается из дальнейшего поиска.
		/// </summary>
		/// <returns>Телефоны контакта</returns>
		public ISet<string> GetContactPhones(Guid contactId
			, UsingNumberTypes usingNumberTypes = UsingNumberTypes.Mobile | UsingNumberTypes.Business | UsingNumberTypes.Other
			, bool useAllNumbers = true)
		{
			// All communications of the contact are read with no ordering, so when useAllNumbers
			// is false, which number of a type is kept depends on the row order the database
			// returns.
			var select = new Select(_userConnection)
				.Column("cc", "Number")
				.Column("cc", "CommunicationTypeId")
			.From("ContactCommunication").As("cc")
			.Where("cc", "ContactId").IsEqual(Column.Parameter(contactId)) as Select;

			var result = new HashSet<string>();
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (var reader = select.ExecuteReader(dbExecutor))
				{
					var colNumber = reader.GetOrdinal("Number");
					var colCommunicationTypeId = reader.GetOrdinal("CommunicationTypeId");

					while (reader.Read())
					{
						var communicationTypeId = reader.GetGuid(colCommunicationTypeId);

						UsingNumberTypes currentNumberType;
						// Communication types missing from NumberTypesIds are skipped and never
						// change usingNumberTypes.
						if (!BpmConstants.NumberTypesIds.TryGetValue(communicationTypeId, out currentNumberType))
						{
							continue;
						}

						if (usingNumberTypes.HasFlag(currentNumberType))
						{
							result.Add(reader.GetString(colNumber));
						}

						// Clearing the type's flag keeps at most one number per type. Example:
						// with Mobile|Business and rows Mobile A, Mobile B, Business C, A is added
						// and Mobile cleared, B is skipped, then C is added and Business cleared,
						// giving {A, C}. With useAllNumbers true all three are returned; the
						// HashSet drops duplicate numbers either way.
						if (!useAllNumbers)
						{
							usingNumberTypes &= ~currentNumberType;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the contact's MobilePhone, or an empty string when no contact has this Id.
		/// </summary>
		public string GetContactPhone(Guid contactId)
		{
			var select = new Select(_userConnection)
				.Column("c", "MobilePhone")
			.From("Contact").As("c")
			.Where("c", "Id").IsEqual(Column.Parameter(contactId)) as Select;

			string result = string.Empty;
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (var reader = select.ExecuteReader(dbExecutor))
				{
					var mobilePhone = reader.GetOrdinal("MobilePhone");
					if (reader.Read())
					{
						result = reader.GetString(mobilePhone);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Reads DoNotUseSms and returns its negation, so true means SMS may be sent. Because
		/// result starts as true, a missing contact gives false: result stays true and !true is
		/// returned.
		/// </summary>
		public bool GetContactUseSms(Guid contactId)
		{
			var select = new Select(_userConnection)
				.Column("c", "DoNotUseSms")
			.From("Contact").As("c")
			.Where("c", "Id").IsEqual(Column.Parameter(contactId)) as Select;

			bool result = true;
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (var reader = select.ExecuteReader(dbExecutor))
				{
					var doNotUseSms = reader.GetOrdinal("DoNotUseSms");
					if (reader.Read())
					{
						result = reader.GetBoolean(doNotUseSms);
					}
				}
			}
			return !result;
		}

		/// <summary>
		/// Inserts a queued SMS record with status Queue and UTC CreatedOn and ModifiedOn. The link
		/// column name is built from schema, so schema "Contact" sets SmrContactId to id.
		/// </summary>
		public void InsertContactSms(string text, string phone, Guid contactSmsId, Guid id, string schema)
		{
			var insert = new Insert(_userConnection)
			.Into("SmrContactSms")
			.Set("Id", Column.Parameter(contactSmsId))
			.Set("CreatedOn", Column.Parameter(DateTime.UtcNow))
			.Set("ModifiedOn", Column.Parameter(DateTime.UtcNow))
			.Set("Smr" + schema + "Id", Column.Parameter(id))
			.Set("SmrPhone", Column.Parameter(phone))
			.Set("SmrStatusId", Column.Parameter(BpmConstants.SmsStatus.Queue))
			.Set("SmrText", Column.Parameter(text));
			insert.Execute();
		}
	}
}
