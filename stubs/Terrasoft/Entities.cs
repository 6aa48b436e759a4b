// Stand-in for the CRM host's entity layer (Terrasoft.Core.Entities): a schema is a table of the
// SQLite database, and an entity is one of its rows.
using System;
using System.Collections.Generic;
using System.Linq;
using Terrasoft.Core.DB;

namespace Terrasoft.Core.Entities
{
	public class EntitySchemaManager
	{
		private readonly UserConnection _userConnection;

		internal EntitySchemaManager(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		/// <summary>Reads the table's columns; a table that does not exist throws.</summary>
		public EntitySchema GetInstanceByName(string name)
		{
			var columns = new List<string>();
			using (var dbExecutor = _userConnection.EnsureDBConnection())
			using (var command = dbExecutor.Connection.CreateCommand())
			{
				command.CommandText = "SELECT name FROM pragma_table_info(@name)";
				command.Parameters.AddWithValue("@name", name);
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						columns.Add(reader.GetString(0));
					}
				}
			}
			if (columns.Count == 0)
			{
				throw new KeyNotFoundException($"Schema {name} is not found");
			}
			return new EntitySchema(columns);
		}
	}

	public class EntitySchemaColumn
	{
		public string Name { get; set; }
	}

	public class EntitySchema
	{
		private readonly List<string> _columns;

		internal EntitySchema(List<string> columns)
		{
			_columns = columns;
		}

		/// <summary>
		/// This is always Id in this stub, whatever the table; the host's schema takes its primary
		/// column from the schema definition.
		/// </summary>
		public EntitySchemaColumn PrimaryColumn { get; } = new EntitySchemaColumn { Name = "Id" };

		/// <summary>A column of this table, else null.</summary>
		public EntitySchemaColumn FindSchemaColumnByPath(string columnPath)
		{
			return _columns.Contains(columnPath) ? new EntitySchemaColumn { Name = columnPath } : null;
		}
	}

	public enum FilterComparisonType
	{
		Equal
	}

	public class EntitySchemaQueryFilter
	{
		internal string ColumnPath { get; set; }
		internal IEnumerable<object> Values { get; set; }
	}

	public class EntitySchemaQueryColumn
	{
		public string Name { get; set; }
	}

	public class EntitySchemaQuery
	{
		private readonly string _schemaName;
		private readonly List<string> _columns = new List<string>();

		public EntitySchemaQuery(EntitySchemaManager entitySchemaManager, string sourceSchemaName)
		{
			_schemaName = sourceSchemaName;
		}

		/// <summary>
		/// This stub never reads the flag, so access rights never limit the rows; the host's query
		/// checks the user's rights when the flag is false.
		/// </summary>
		public bool UseAdminRights { get; set; }

		public List<EntitySchemaQueryFilter> Filters { get; } = new List<EntitySchemaQueryFilter>();

		/// <summary>Equal to any of the values.</summary>
		public EntitySchemaQueryFilter CreateFilterWithParameters(FilterComparisonType comparisonType,
			string leftExpressionColumnPath, IEnumerable<object> rightExpressionParameterValues, bool useDisplayValue)
		{
			return new EntitySchemaQueryFilter { ColumnPath = leftExpressionColumnPath, Values = rightExpressionParameterValues };
		}

		public EntitySchemaQueryColumn AddColumn(string columnPath)
		{
			_columns.Add(columnPath);
			return new EntitySchemaQueryColumn { Name = columnPath };
		}

		public EntityCollection GetEntityCollection(UserConnection userConnection)
		{
			var select = new Select(userConnection);
			foreach (var column in _columns)
			{
				select.Column(column);
			}
			select.From(_schemaName);
			for (var i = 0; i < Filters.Count; i++)
			{
				var condition = i == 0 ? select.Where(Filters[i].ColumnPath) : select.And(Filters[i].ColumnPath);
				condition.In(Column.Parameters(Filters[i].Values));
			}
			var entities = new EntityCollection();
			using (var dbExecutor = userConnection.EnsureDBConnection())
			using (var reader = select.ExecuteReader(dbExecutor))
			{
				while (reader.Read())
				{
					var entity = new Entity();
					for (var i = 0; i < reader.FieldCount; i++)
					{
						entity.Values[_columns[i]] = reader.IsDBNull(i) ? null : reader.GetValue(i);
					}
					entities.Add(entity);
				}
			}
			return entities;
		}
	}

	public class EntityCollection : List<Entity>
	{
	}

	public class Entity
	{
		internal Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

		public object GetColumnValue(string valueName)
		{
			return Values[valueName];
		}

		public TResult GetTypedColumnValue<TResult>(string valueName)
		{
			var value = Values[valueName];
			return typeof(TResult) == typeof(Guid)
				? (TResult)(object)Guid.Parse(value.ToString())
				: (TResult)Convert.ChangeType(value, typeof(TResult));
		}
	}
}
