// Stand-in for the CRM host's query builder (Terrasoft.Core.DB): builds SQLite SQL in which every
// value is a parameter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Terrasoft.Core.DB
{
	/// <summary>A part of a query that renders itself, adding its values as parameters.</summary>
	public class QueryColumnExpression
	{
		private readonly Func<SqliteCommand, string> _render;

		internal QueryColumnExpression(Func<SqliteCommand, string> render)
		{
			_render = render;
		}

		internal string Render(SqliteCommand command) => _render(command);

		public static QueryColumnExpression operator -(QueryColumnExpression expression)
		{
			return new QueryColumnExpression(c => "-" + expression.Render(c));
		}
	}

	public static class Column
	{
		/// <summary>
		/// Guids are stored as text, booleans as 0/1 and dates as UTC text.
		/// </summary>
		public static QueryColumnExpression Parameter(object value)
		{
			object stored = value switch
			{
				null => DBNull.Value,
				Guid guid => guid.ToString(),
				bool flag => flag ? 1 : 0,
				DateTime date => date.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
				_ => value
			};
			return new QueryColumnExpression(c =>
			{
				var name = "@P" + c.Parameters.Count;
				c.Parameters.AddWithValue(name, stored);
				return name;
			});
		}

		public static QueryColumnExpression[] Parameters(IEnumerable values)
		{
			return values.Cast<object>().Select(Parameter).ToArray();
		}

		public static QueryColumnExpression SourceColumn(string sourceAlias, string columnName)
		{
			return new QueryColumnExpression(c => Quote(sourceAlias) + "." + Quote(columnName));
		}

		internal static QueryColumnExpression SourceColumn(string columnName)
		{
			return new QueryColumnExpression(c => Quote(columnName));
		}

		internal static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
	}

	public static class Func
	{
		public static QueryColumnExpression Count(string sourceAlias, string columnName)
		{
			var column = Column.SourceColumn(sourceAlias, columnName);
			return new QueryColumnExpression(c => "COUNT(" + column.Render(c) + ")");
		}

		/// <summary>The date moved by a number of days, in the stored date form.</summary>
		public static QueryColumnExpression DateAddDay(QueryColumnExpression days, QueryColumnExpression date)
		{
			return new QueryColumnExpression(c =>
				"strftime('%Y-%m-%d %H:%M:%f', " + date.Render(c) + ", (" + days.Render(c) + ") || ' days')");
		}
	}

	public abstract class Query
	{
		protected Query(UserConnection userConnection)
		{
			UserConnection = userConnection;
		}

		internal UserConnection UserConnection { get; }

		internal abstract string Render(SqliteCommand command);

		public int Execute()
		{
			using (var dbExecutor = UserConnection.EnsureDBConnection())
			using (var command = dbExecutor.Connection.CreateCommand())
			{
				command.CommandText = Render(command);
				return command.ExecuteNonQuery();
			}
		}

		internal static string RenderConditions(List<Func<SqliteCommand, string>> conditions, SqliteCommand command)
		{
			return string.Join(" AND ", conditions.Select(condition => condition(command)));
		}
	}

	/// <summary>
	/// The right side of a condition; completing it gives the query back.
	/// </summary>
	public class QueryCondition<TQuery> where TQuery : Query
	{
		private readonly TQuery _query;
		private readonly List<Func<SqliteCommand, string>> _conditions;
		private readonly QueryColumnExpression _left;

		internal QueryCondition(TQuery query, List<Func<SqliteCommand, string>> conditions, QueryColumnExpression left)
		{
			_query = query;
			_conditions = conditions;
			_left = left;
		}

		public TQuery IsEqual(QueryColumnExpression value) => Compare("=", value);

		public TQuery IsEqual(string sourceAlias, string columnName) => Compare("=", Column.SourceColumn(sourceAlias, columnName));

		public TQuery IsEqual(Select subSelect) =>
			Compare("=", new QueryColumnExpression(c => "(" + subSelect.Render(c) + ")"));

		public TQuery IsLessOrEqual(string sourceAlias, string columnName) => Compare("<=", Column.SourceColumn(sourceAlias, columnName));

		public TQuery IsGreaterOrEqual(QueryColumnExpression value) => Compare(">=", value);

		public TQuery In(IEnumerable<QueryColumnExpression> values)
		{
			var list = values.ToList();
			_conditions.Add(c => _left.Render(c) + " IN (" + string.Join(", ", list.Select(v => v.Render(c))) + ")");
			return _query;
		}

		private TQuery Compare(string comparison, QueryColumnExpression value)
		{
			_conditions.Add(c => _left.Render(c) + " " + comparison + " " + value.Render(c));
			return _query;
		}
	}

	public class Select : Query
	{
		private readonly List<(QueryColumnExpression Expression, string Alias)> _columns = new List<(QueryColumnExpression, string)>();
		private readonly List<Func<SqliteCommand, string>> _joins = new List<Func<SqliteCommand, string>>();
		private readonly List<Func<SqliteCommand, string>> _where = new List<Func<SqliteCommand, string>>();
		private readonly List<string> _groupBy = new List<string>();
		private readonly List<string> _orderBy = new List<string>();
		private Func<SqliteCommand, string> _from;
		private string _fromAlias;
		private int _top;
		// What As names: the last column, source or join added.
		private Action<string> _nameLast;
		// Where And adds its condition: the WHERE clause or the ON clause of the last join.
		private List<Func<SqliteCommand, string>> _conditions;

		public Select(UserConnection userConnection) : base(userConnection)
		{
		}

		public Select Top(int count)
		{
			_top = count;
			return this;
		}

		public Select Column(string columnName) => Column(DB.Column.SourceColumn(columnName));

		public Select Column(string sourceAlias, string columnName) => Column(DB.Column.SourceColumn(sourceAlias, columnName));

		public Select Column(QueryColumnExpression expression)
		{
			var index = _columns.Count;
			_columns.Add((expression, null));
			_nameLast = alias => _columns[index] = (expression, alias);
			return this;
		}

		public Select As(string alias)
		{
			_nameLast(alias);
			return this;
		}

		public Select From(string tableName)
		{
			_from = c => DB.Column.Quote(tableName);
			_nameLast = alias => _fromAlias = alias;
			return this;
		}

		public Select From(Select subSelect)
		{
			_from = c => "(" + subSelect.Render(c) + ")";
			_nameLast = alias => _fromAlias = alias;
			return this;
		}

		public Select InnerJoin(string tableName) => Join("INNER JOIN", tableName);

		public Select LeftOuterJoin(string tableName) => Join("LEFT OUTER JOIN", tableName);

		private Select Join(string kind, string tableName)
		{
			string alias = null;
			var on = new List<Func<SqliteCommand, string>>();
			_joins.Add(c => kind + " " + DB.Column.Quote(tableName) + (alias == null ? "" : " AS " + DB.Column.Quote(alias))
				+ " ON " + RenderConditions(on, c));
			_nameLast = name => alias = name;
			_conditions = on;
			return this;
		}

		public QueryCondition<Select> On(string sourceAlias, string columnName) => And(sourceAlias, columnName);

		public QueryCondition<Select> Where(string columnName) => Where(DB.Column.SourceColumn(columnName));

		public QueryCondition<Select> Where(string sourceAlias, string columnName) => Where(DB.Column.SourceColumn(sourceAlias, columnName));

		private QueryCondition<Select> Where(QueryColumnExpression left)
		{
			_conditions = _where;
			return new QueryCondition<Select>(this, _conditions, left);
		}

		public QueryCondition<Select> And(string columnName) =>
			new QueryCondition<Select>(this, _conditions, DB.Column.SourceColumn(columnName));

		public QueryCondition<Select> And(string sourceAlias, string columnName) =>
			new QueryCondition<Select>(this, _conditions, DB.Column.SourceColumn(sourceAlias, columnName));

		public Select GroupBy(string sourceAlias, string columnName)
		{
			_groupBy.Add(DB.Column.Quote(sourceAlias) + "." + DB.Column.Quote(columnName));
			return this;
		}

		public Select OrderByDesc(string columnName)
		{
			_orderBy.Add(DB.Column.Quote(columnName) + " DESC");
			return this;
		}

		public IDataReader ExecuteReader(DBExecutor dbExecutor)
		{
			var command = dbExecutor.Connection.CreateCommand();
			command.CommandText = Render(command);
			return command.ExecuteReader();
		}

		internal override string Render(SqliteCommand command)
		{
			var sql = "SELECT " + string.Join(", ", _columns.Select(column =>
				column.Expression.Render(command) + (column.Alias == null ? "" : " AS " + DB.Column.Quote(column.Alias))));
			sql += " FROM " + _from(command) + (_fromAlias == null ? "" : " AS " + DB.Column.Quote(_fromAlias));
			foreach (var join in _joins)
			{
				sql += " " + join(command);
			}
			if (_where.Count > 0)
			{
				sql += " WHERE " + RenderConditions(_where, command);
			}
			if (_groupBy.Count > 0)
			{
				sql += " GROUP BY " + string.Join(", ", _groupBy);
			}
			if (_orderBy.Count > 0)
			{
				sql += " ORDER BY " + string.Join(", ", _orderBy);
			}
			// The row limit renders as SQLite's LIMIT clause here, as does all SQL in this stub.
			// The host's builder renders SQL for the database engine it is set up for, not SQLite.
			return _top > 0 ? sql + " LIMIT " + _top : sql;
		}
	}

	public class Insert : Query
	{
		private readonly List<(string Column, QueryColumnExpression Value)> _values = new List<(string, QueryColumnExpression)>();
		private string _table;

		public Insert(UserConnection userConnection) : base(userConnection)
		{
		}

		public Insert Into(string tableName)
		{
			_table = tableName;
			return this;
		}

		public Insert Set(string columnName, QueryColumnExpression value)
		{
			_values.Add((columnName, value));
			return this;
		}

		internal override string Render(SqliteCommand command)
		{
			return "INSERT INTO " + DB.Column.Quote(_table)
				+ " (" + string.Join(", ", _values.Select(v => DB.Column.Quote(v.Column))) + ")"
				+ " VALUES (" + string.Join(", ", _values.Select(v => v.Value.Render(command))) + ")";
		}
	}

	public class Update : Query
	{
		private readonly List<(string Column, QueryColumnExpression Value)> _values = new List<(string, QueryColumnExpression)>();
		private readonly List<Func<SqliteCommand, string>> _where = new List<Func<SqliteCommand, string>>();
		private readonly string _table;

		public Update(UserConnection userConnection, string tableName) : base(userConnection)
		{
			_table = tableName;
		}

		public Update Set(string columnName, QueryColumnExpression value)
		{
			_values.Add((columnName, value));
			return this;
		}

		public QueryCondition<Update> Where(string columnName) =>
			new QueryCondition<Update>(this, _where, DB.Column.SourceColumn(columnName));

		internal override string Render(SqliteCommand command)
		{
			var sql = "UPDATE " + DB.Column.Quote(_table) + " SET "
				+ string.Join(", ", _values.Select(v => DB.Column.Quote(v.Column) + " = " + v.Value.Render(command)));
			return _where.Count > 0 ? sql + " WHERE " + RenderConditions(_where, command) : sql;
		}
	}
}
