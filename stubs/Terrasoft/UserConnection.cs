// Stand-in for the CRM host's connection types (Terrasoft.Core), working on a SQLite database file.
using System;
using System.Data;
using Microsoft.Data.Sqlite;
using Terrasoft.Core.DB;
using Terrasoft.Core.Entities;

namespace Terrasoft.Core
{
	/// <summary>
	/// The host's connection to its database; every executor it gives opens its own connection.
	/// </summary>
	public class UserConnection
	{
		private readonly string _connectionString;

		public UserConnection(string databasePath)
		{
			_connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
			EntitySchemaManager = new EntitySchemaManager(this);
		}

		public EntitySchemaManager EntitySchemaManager { get; }

		public DBExecutor EnsureDBConnection()
		{
			var connection = new SqliteConnection(_connectionString);
			connection.Open();
			return new DBExecutor(connection);
		}
	}
}

namespace Terrasoft.Core.DB
{
	/// <summary>An open database connection; disposing it closes the connection.</summary>
	public class DBExecutor : IDisposable
	{
		internal DBExecutor(SqliteConnection connection)
		{
			Connection = connection;
		}

		internal SqliteConnection Connection { get; }

		public void Dispose()
		{
			Connection.Dispose();
		}
	}
}
