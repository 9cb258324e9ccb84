using System;
using System.Data;
using JetBrains.Annotations;
using VALSAFEN.Client.Core.DB;
using System.Data.SQLite;

namespace DorbeVex.Common.DB
{
	public class SqliteDatabaseAdapter : IDatabaseAdapter
	{
		private readonly string connectionString;

		public SqliteDatabaseAdapter([NotNull] string fileName)
		{
			Guard.AgainstNullOrEmpty(fileName, "fileName");
			connectionString = String.Format("Data Source={0}", fileName);
		}

		/// <summary>
		/// Returns a new unopened connection on each call; the caller opens and disposes it.
		/// </summary>
		public IDbConnection NewConnection()
		{
			return new SQLiteConnection(connectionString);
		}

		public IDataParameter Parameter(object value)
		{
			return new SQLiteParameter { Value = value };
		}

		public IDataParameter ParameterWithName(string name, object value)
		{
			Guard.AgainstNullOrEmpty(name, "name");

			return new SQLiteParameter { ParameterName = name, Value = value };
		}

		public bool ColumnExists(string tableName, string columnName)
		{
			Guard.AgainstNullOrEmpty(tableName, "tableName");
			Guard.AgainstNullOrEmpty(columnName, "columnName");

			using (IDbConnection dbConnection = NewConnection())
			using (IDbCommand dbCommand = dbConnection.CreateCommand())
			{
				// table_info yields one row per column and no rows for a missing table. The match
				// on the name field ignores case, so "ID" matches "id".
				dbCommand.CommandText = String.Format("PRAGMA main.table_info({0})", QuoteIdentifier(tableName));
				dbConnection.Open();
				using (IDataReader reader = dbCommand.ExecuteReader())
				{
					while (reader.Read())
					{
						if (columnName.Equals(reader["name"].ToString(), StringComparison.OrdinalIgnoreCase))
							return true;
					}
				}
			}
			return false;
		}

		public bool TableExists(string tableName)
		{
			Guard.AgainstNullOrEmpty(tableName, "tableName");

			using (IDbConnection dbConnection = NewConnection())
			using (IDbCommand dbCommand = dbConnection.CreateCommand())
			{
				dbCommand.CommandText = String.Format("PRAGMA main.table_info({0})", QuoteIdentifier(tableName));
				dbConnection.Open();
				using (IDataReader reader = dbCommand.ExecuteReader())
				{
					// Any row from table_info means the table has at least one column and
					// therefore exists.
					if (!reader.Read())
						return false;
				}
			}
			return true;
		}

		public string RowIDQuery(string tableName)
		{
			Guard.AgainstNullOrEmpty(tableName, "tableName");

			return String.Format("select ROWID from {0} LIMIT 1 OFFSET 0;", QuoteIdentifier(tableName));
		}

		private static string QuoteIdentifier(string name)
		{
			// Embedded double quotes are doubled, so my"tab becomes "my""tab".
			return "\"" + name.Replace("\"", "\"\"") + "\"";
		}
	}
}
