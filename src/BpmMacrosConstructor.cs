/*
 * Fills a message template separately for each record. System setting macros [$Name$] are replaced
 * once for all records. Column macros [#Schema.ColumnPath#] are then replaced from one
 * EntitySchemaQuery that loads every requested record together. Finally, any [#...#] placeholder
 * that is still left is removed. The result is keyed by record Id. A template with no macros of
 * either kind skips the query and maps every id to the unchanged template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Terrasoft.Core;
using Terrasoft.Core.Configuration;
using Terrasoft.Core.Entities;

namespace Talneren.Sender.BpmSmsIntegration
{
    public class BpmMacrosConstructor
    {
        private readonly UserConnection _userConnection;

        public BpmMacrosConstructor(UserConnection userConnection)
        {
            _userConnection = userConnection;
        }

        /// <summary>
        /// Uses the catch-all pattern, so placeholders for other schemas or unresolved paths
        /// disappear. For example, with schema Contact, "Hi [#Account.Name#]!" becomes "Hi !".
        /// </summary>
        private string DeleteUnUsedMacros(string text)
        {
            var notFoundSchemaMacroses = BpmMacrosFinder.FindMacros(text, @"\[#(.+?)#\]");
            foreach (string macros in notFoundSchemaMacroses)
            {
                text = text.Replace("[#" + macros + "#]", "");
            }
            return text;
        }

        /// <summary>
        /// Needs the primary column to be stored under the key "Id" in columnNames. Only records
        /// the query returned get an entry, so an id the user cannot read, or that does not exist,
        /// is absent from the result.
        /// </summary>
        private IDictionary<Guid, string> GetTextWoFieldsMacroses(string schemaName, string text, ISet<string> macroses,
            Dictionary<string, string> columnNames, EntityCollection entities)
        {
            Dictionary<Guid, string> textForEntities = new Dictionary<Guid, string>();
            string spaceMacros = " ";
            string primaryColumnName = columnNames["Id"];
            foreach (Entity entity in entities)
            {
                Guid entityId = entity.GetTypedColumnValue<Guid>(primaryColumnName);
                string newText = text;
                foreach (string columnPath in macroses)
                {
                    string stringValue;
                    // A macro whose path was not added to the query is missing from columnNames,
                    // and the lookup throws. That exception, like any other raised while reading
                    // the column, is replaced by a single space, as is a null value.
                    try
                    {
                        string columnName = columnNames[columnPath];
                        stringValue = (entity.GetColumnValue(columnName) ?? spaceMacros).ToString();
                    }
                    catch
                    {
                        stringValue = spaceMacros;
                    }

                    newText = newText.Replace("[#" + schemaName + "." + columnPath + "#]", stringValue);
                }

                newText = DeleteUnUsedMacros(newText);
                textForEntities.Add(entityId, newText);
            }

            return textForEntities;
        }

        /// <summary>
        /// A setting that TryGetValue cannot find becomes a single space. A found value is inserted
        /// through its ToString().
        /// </summary>
        private string GetTextWoSysSettingMacroses(string text, ISet<string> macroses)
        {
            foreach (string sysSettingMacroses in macroses)
            {
                object value;
                string settingOrEmptyMacros = " ";
                if (SysSettings.TryGetValue(_userConnection, sysSettingMacroses, out value))
                {
                    settingOrEmptyMacros = value.ToString();
                }

                text = text.Replace("[$" + sysSettingMacroses + "$]", settingOrEmptyMacros);
            }

            return text;
        }

        public IDictionary<Guid, string> ConstructTextFromTemplate(string schemaName, string template,
            Guid[] recordIds)
        {
            // schemaName is placed into the pattern as given, and the "." there matches any
            // character. The lazy group stops at the first "#]", so "[#Contact.Name#]
            // [#Contact.Email#]" yields {Name, Email}.
            var macroses = BpmMacrosFinder.FindMacros(template, @"\[#" + schemaName + @".(.+?)#\]");
            var sysSettingMacroses = BpmMacrosFinder.FindMacros(template, @"\[\$(.+?)\$\]");


            if (macroses.Count == 0 && sysSettingMacroses.Count == 0)
            {
                // In this branch, duplicate ids in recordIds make ToDictionary throw
                // ArgumentException. The query branch below returns each found record only once.
                return recordIds.ToDictionary(e => e, v => template);
            }

            string text = template;
            if (sysSettingMacroses.Count != 0)
            {
                text = GetTextWoSysSettingMacroses(text, sysSettingMacroses);
            }

            EntitySchemaManager schemaManager = _userConnection.EntitySchemaManager;
            // UseAdminRights = false applies the current user's access rights, so records hidden
            // from that user are not returned.
            var query = new EntitySchemaQuery(schemaManager, schemaName) {UseAdminRights = false};
            var schema = schemaManager.GetInstanceByName(schemaName);
            query.Filters.Add(
                query.CreateFilterWithParameters(FilterComparisonType.Equal, "Id",
                    recordIds.Select(g => g.ToString()), false));
            // The primary column is added first under its own name. If a macro names it as well,
            // the ContainsKey check reuses that query column instead of adding it twice.
            Dictionary<string, string> columnNames = new Dictionary<string, string>
            {
                [schema.PrimaryColumn.Name] = query.AddColumn(schema.PrimaryColumn.Name).Name
            };
            foreach (string columnPath in macroses)
            {
                if (columnNames.ContainsKey(columnPath))
                {
                    continue;
                }
                // Paths the schema does not know are not queried. Their macros later fall into the
                // catch and become a space.
                if (schema.FindSchemaColumnByPath(columnPath) != null)
                {
                    string columnName = query.AddColumn(columnPath).Name;
                    columnNames.Add(columnPath, columnName);
                }
            }

            EntityCollection entities = query.GetEntityCollection(_userConnection);
            return GetTextWoFieldsMacroses(schemaName, text, macroses, columnNames, entities);
        }
    }
}
