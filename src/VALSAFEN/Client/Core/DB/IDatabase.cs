/*
 * IDatabase is what callers run SQL through, with parameters given as object arrays.
 * IDatabaseAdapter supplies the engine-specific parts: connections, parameter objects, schema
 * checks and the text of the row-id query.
 */
using System.Collections.Generic;
using System.Data;
using JetBrains.Annotations;

namespace VALSAFEN.Client.Core.DB
{
	/// <summary>
	/// The members of Database that callers reach through the interface.
	/// </summary>
	public interface IDatabase
	{
		/// <summary>
		/// NotNull is a JetBrains annotation read by code analysis; it adds no check when the
		/// program runs.
		/// </summary>
		IDbConnection NewConnection();
		int ExecuteNonQuery( [NotNull] IDbCommand cmd, params object[] parameters );
		/// <summary>
		/// This overload takes no parameters, so each SQL text in the batch must be complete on its
		/// own.
		/// </summary>
		int ExecuteNonQuery( [NotNull] string[] batchSql );
		int ExecuteNonQuery( [NotNull] string sql, params object[] parameters );
		IReadOnlyCollection<DatabaseRow> ExecuteQuery( [NotNull] string sql, params object[] parameters );
		IReadOnlyCollection<DatabaseRow> ExecuteQuery( IDbCommand cmd, params object[] parameters );
		IEnumerable<DatabaseRow> ExecuteReader( [NotNull] string sql, params object[] parameters );
		T ExecuteScalar<T>( [NotNull] string sql, params object[] parameters );
		T GetRowID<T>( [NotNull] string table );
		bool ColumnExists( [NotNull] string table, [NotNull] string column );
		bool TableExists( [NotNull] string table );
	}

	/// <summary>
	/// What a database engine supplies to Database: connections, parameters and schema queries.
	/// </summary>
	public interface IDatabaseAdapter
	{
		IDbConnection NewConnection();
		IDataParameter Parameter( object value );
		IDataParameter ParameterWithName( string name, object value );
		bool ColumnExists( string tableName, string columnName );
		bool TableExists( string tableName );
		string RowIDQuery( string tableName );
	}
}
