/*
 * Reports which macros in a template cannot be resolved, without changing the template. It uses
 * the same three patterns that BpmMacrosConstructor substitutes. Column macros are checked against
 * each listed schema. The catch-all column pattern flags macros whose schema is not listed or
 * which lack the Schema.Column shape. Setting macros are flagged when SysSettings has no value for
 * them. Both lists are returned together in one ValidateMacrosResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Terrasoft.Core;
using Terrasoft.Core.Configuration;
using Terrasoft.Core.Entities;

namespace Talneren.Sender.BpmSmsIntegration
{
    public class BpmMacrosValidator
    {
        private readonly UserConnection _userConnection;

        public BpmMacrosValidator(UserConnection userConnection)
        {
            _userConnection = userConnection;
        }

        public ValidateMacrosResult ValidateMacros(List<string> schemaNames, string template)
        {
            return new ValidateMacrosResult
            {
                NotFoundColumns = GetNotFoundColumns(schemaNames, template),
                NotFoundSettings = GetNotFoundSettings(template)
            };
        }

        /// <summary>
        /// The same macro can appear twice. Its path comes from the per-schema check, and the whole
        /// "Schema.Path" comes from the schema check.
        /// </summary>
        private List<string> GetNotFoundColumns(List<string> schemaNames, string template)
        {
            var notFoundColumnSchemaMacroses = new List<string>();
            notFoundColumnSchemaMacroses.AddRange(GetNotFoundColumnsBySchemaNames(schemaNames, template));
            notFoundColumnSchemaMacroses.AddRange(GetNotFoundSchemas(schemaNames, template));
            return notFoundColumnSchemaMacroses;
        }
        /// <summary>
        /// Only presence is tested; the value that is found is discarded.
        /// </summary>
        private List<string> GetNotFoundSettings(string template)
        {
            var notFoundSettingMacroses = new List<string>();
            ISet<string> settingMacroses = BpmMacrosFinder.FindMacros(template, @"\[\$(.+?)\$\]");
            foreach (string sysSetting in settingMacroses)
            {
                object value;
                if(!SysSettings.TryGetValue(_userConnection, sysSetting, out value))
                {
                    notFoundSettingMacroses.Add(sysSetting);
                }
            }
            return notFoundSettingMacroses;
        }

        private List<string> GetNotFoundSchemas(List<string> schemas, string template)
        {
            var notFoundSchemaMacroses = new List<string>();
            string[] allSchemaAndColumnMacroses = BpmMacrosFinder.FindMacros(template, @"\[#(.+?)#\]").ToArray();

            // "[##]" has nothing between the markers, so (.+?) cannot match it. It is therefore
            // reported explicitly, but only when no other column macro matched.
            if(allSchemaAndColumnMacroses.Length == 0 && template.Contains("[##]"))
            {
                notFoundSchemaMacroses.Add("[##]");
            }
            foreach (string macros in allSchemaAndColumnMacroses)
            {
                string[] schemaAndColumn = macros.Split('.');
                // Only exactly one dot passes. "Contact.Account.Name" splits into three parts and
                // is reported even if Contact is listed.
                if (schemaAndColumn.Length == 2)
                {
                    string schemaName = schemaAndColumn[0];
                    if (!schemas.Contains(schemaName))
                    {
                        notFoundSchemaMacroses.Add(macros);
                    }
                }
                else
                {
                    notFoundSchemaMacroses.Add(macros);
                }
            }

            return notFoundSchemaMacroses;
        }

        private List<string> GetNotFoundColumnsBySchemaName(string schemaName, string template)
        {
            // Only macros that start with this schema's name are checked against this schema, so
            // each listed schema validates its own macros.
            var columnMacroses = BpmMacrosFinder.FindMacros(template, @"\[#" + schemaName + @".(.+?)#\]");
            var notFoundColumnSchemaMacroses = new List<string>();

            EntitySchemaManager schemaManager = _userConnection.EntitySchemaManager;
            EntitySchema schema = schemaManager.GetInstanceByName(schemaName);
            foreach (string columnPath in columnMacroses)
            {
                EntitySchemaColumn column;
                // A malformed path that makes the lookup throw is reported the same way as a
                // column that does not exist.
                try
                {
                    column = schema.FindSchemaColumnByPath(columnPath);
                }
                catch(Exception )
                {
                    column = null;
                }
                
                if (column == null)
                {
                    notFoundColumnSchemaMacroses.Add(columnPath);
                }
            }

            return notFoundColumnSchemaMacroses;
        }

        private List<string> GetNotFoundColumnsBySchemaNames(List<string> schemaNames, string template)
        {
            var notFoundColumnSchemaMacroses = new List<string>();
            foreach (string schemaName in schemaNames)
            {
                notFoundColumnSchemaMacroses.AddRange(GetNotFoundColumnsBySchemaName(schemaName, template));
            }

            return notFoundColumnSchemaMacroses;
        }
    }
}
