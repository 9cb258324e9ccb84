/*
 * Wraps an IDatabaseAdapter to run SQL, binding positional parameters through the adapter and
 * turning each reader row into a DatabaseRow keyed case-insensitively by column name. Methods
 * taking SQL text create their own connection and dispose it before returning, so they return
 * arrays or scalars; ExecuteReader(string) instead keeps its connection open while the caller
 * enumerates. Methods taking a command use the caller's command and connection, replacing its
 * parameters. Failures are logged with the SQL and parameter list through one static logger shared
 * by every instance, then rethrown, except inside the batch method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using VALSAFEN.SharedContext.Logging;

namespace VALSAFEN.Client.Core.DB
{
	public class Database : IDatabase
	{
		/// <summary>
		/// Static, so assigning Log on any instance changes logging for all instances.
		/// </summary>
		[NotNull]
		static ILog log = new NullLogger();

		readonly IDatabaseAdapter adapter;
		static readonly object SetLogLock = new object();

		public Database( [NotNull] IDatabaseAdapter adapter )
		{
			if ( adapter == null )
			{
				throw new ArgumentNullException( "adapter" );
			}

			this.adapter = adapter;
		}

		[NotNull]
		public ILog Log
		{
			get
			{
				return log;
			}

			set
			{
				// Assigning null restores a NullLogger, so log is never null and the catch blocks
				// call it without checks.
				log = value ?? ( new NullLogger() );
			}
		}

		public int ExecuteNonQuery( [NotNull] IDbCommand cmd, params object[] parameters )
		{
			Guard.AgainstNull( cmd, "cmd" );
			try
			{
				if ( parameters != null )
				{
					// Clears only when an array is supplied; passing null explicitly keeps
					// parameters the caller already bound.
					cmd.Parameters.Clear();
					for ( int i = 0; i < parameters.Length; i++ )
					{
						cmd.Parameters.Add( adapter.Parameter( parameters[i] ) );
					}
				}

				// Runs on whatever connection cmd carries; this method does not open it.
				return cmd.ExecuteNonQuery();
			}
			catch ( Exception ex )
			{
				log.Error( ex, Format( cmd.CommandText, parameters ) );
				throw;
			}
		}

		public IDbConnection NewConnection()
		{
			return adapter.NewConnection();
		}

		public DatabaseRow ExecuteQueryOne( [NotNull] string sql, params object[] parameters )
		{
			// Passing true stops the reader after the first row; FirstOrDefault yields null when
			// the query returns no rows.
			return ExecuteInternal( sql, true, parameters ).FirstOrDefault();
		}

		public DatabaseRow ExecuteOne( [NotNull] IDbCommand cmd, params object[] parameters )
		{
			// FirstOrDefault pulls only the first row, and disposing the lazy enumerator closes
			// the reader.
			return EnumerateRows( cmd, true, parameters ).FirstOrDefault();
		}

		/// <summary>
		///     Returns one row from a query based on one specific field. SQL
		///     query will be built automatically using the supplied args:
		///     "SELECT * FROM \table\ WHERE \keyField\ = \value\".
		/// </summary>
		/// <param name="table">Table name.</param>
		/// <param name="keyField">Key field to use in the WHERE cause of the SQL query.</param>
		/// <param name="value">The value of the key field.</param>
		public DatabaseRow ExecuteOne( [NotNull] string table, [NotNull] string keyField, object value )
		{
			// table and keyField become part of the SQL text while only value is bound; ("users",
			// "name", "bob") gives "SELECT * FROM users WHERE name = ?;" with "bob" as the
			// parameter.
			string sql = string.Format( "SELECT * FROM {0} WHERE {1} = ?;", table, keyField );
			return ExecuteInternal( sql, true, new object[] { value } ).FirstOrDefault();
		}

		/// <summary>
		///     Returns the number of the rows in a table after filtering the table
		///     results by one field. SQL query will be built automatically using the
		///     supplied args: "SELECT count(id) FROM \table\ WHERE \keyField\ = \value\".
		/// </summary>
		/// <param name="table">Table name.</param>
		/// <param name="keyField">Key field to use in the WHERE cause of the SQL query.</param>
		/// <param name="value">The value of the key field.</param>
		public long ExecuteCount( [NotNull] string table, [NotNull] string keyField, object value )
		{
			// The query counts the id column, so the table must have one.
			return ExecuteScalar<long>( string.Format( "SELECT count(id) FROM {0} WHERE {1} = ?;", table, keyField ), value );
		}

		/// <summary>
		/// Count the results of the query on the specified <paramref name="table"/>
		/// </summary>
		public long ExecuteCount( [NotNull] string table )
		{
			return ExecuteScalar<long>( string.Format( "SELECT count(id) FROM {0};", table ) );
		}

		public T GetRowID<T>( [NotNull] string table )
		{
			// The query text comes from the adapter; CastTo turns a null or DBNull result into
			// default(T).
			return ExecuteScalar<T>( adapter.RowIDQuery( table ) );
		}

		public bool ColumnExists( [NotNull] string table, [NotNull] string column )
		{
			return adapter.ColumnExists( table, column );
		}

		public bool TableExists( [NotNull] string table )
		{
			return adapter.TableExists( table );
		}

		public void AddParameterWithName( IDbCommand cmd, string parameterName, object value )
		{
			cmd.Parameters.Add( adapter.ParameterWithName( parameterName, value ) );
		}

		public void SetParameters( IDbCommand cmd, params object[] parameters )
		{
			// Replaces any parameters already on the command, binding them in array order.
			cmd.Parameters.Clear();
			foreach ( object p in parameters )
			{
				cmd.Parameters.Add( adapter.Parameter( p ) );
			}
		}

		public int ExecuteNonQuery( [NotNull, ItemNotNull] string[] batchSql )
		{
			// Holds only the most recent successful statement's count, not a sum: statements
			// affecting 3 then 5 rows return 5.
			int rowsAffected = 0;

			// Every statement in the batch shares this one connection, opened once.
			using ( IDbConnection conn = NewConnection() )
			{
				conn.Open();
				for ( int i = 0; i < batchSql.Length; i++ )
				{
					string sql = batchSql[i];
					try
					{
						using ( IDbCommand cmd = conn.CreateCommand() )
						{
							cmd.CommandText = sql;
							rowsAffected = cmd.ExecuteNonQuery();
						}
					}
					catch ( Exception ex )
					{
						// The failure is logged but not rethrown, so the remaining statements
						// still run.
						log.Error( ex, "Error executing batch statement:\n\n{0}", sql );
						// continue with the batch
					}
				}
			}

			return rowsAffected;
		}

		public int ExecuteNonQuery( [NotNull] string sql, params object[] parameters )
		{
			try
			{
				// Create a new connection for each Execute command to take advantage
				// of the native connection pooling
				using ( IDbConnection conn = NewConnection() )
				{
					using ( IDbCommand cmd = conn.CreateCommand() )
					{
						cmd.CommandText = sql;
						if ( parameters != null )
						{
							for ( int i = 0; i < parameters.Length; i++ )
							{
								cmd.Parameters.Add( adapter.Parameter( parameters[i] ) );
							}
						}

						// Opened after binding; the using blocks dispose command and connection
						// once the count is returned.
						conn.Open();
						return cmd.ExecuteNonQuery();
					}
				}
			}
			catch ( Exception ex )
			{
				log.Error( ex, Format( sql, parameters ) );
				throw;
			}
		}

		public IReadOnlyCollection<DatabaseRow> ExecuteQuery( [NotNull] string sql, params object[] parameters )
		{
			// Every row is read into an array before the connection is disposed.
			return ExecuteInternal( sql, false, parameters );
		}

		public IReadOnlyCollection<DatabaseRow> ExecuteQuery( IDbCommand cmd, params object[] parameters )
		{
			// Uses the command's own connection, opening it if closed and leaving it open
			// afterwards.
			return ExecuteReaderInternal( cmd, false, parameters );
		}

		public IEnumerable<DatabaseRow> ExecuteReader( [NotNull] IDbCommand cmd, params object[] parameters )
		{
			// Runs at call time, since this method is not itself an iterator; binding and
			// execution wait until enumeration.
			Guard.AgainstNull( cmd, "cmd" );

			return EnumerateRows( cmd, false, parameters );
		}

		public T ExecuteScalar<T>( [NotNull] string sql, params object[] parameters )
		{
			using ( IDbConnection conn = NewConnection() )
			{
				using ( IDbCommand cmd = conn.CreateCommand() )
				{
					cmd.CommandText = sql;
					if ( parameters != null )
					{
						for ( int i = 0; i < parameters.Length; i++ )
						{
							cmd.Parameters.Add( adapter.Parameter( parameters[i] ) );
						}
					}
					try
					{
						conn.Open();
						// A DBNull result, such as MAX over an empty table, becomes default(T),
						// e.g. 0 for int.
						return DatabaseRow.CastTo<T>( cmd.ExecuteScalar() );
					}
					catch ( Exception ex )
					{
						log.Error( ex, Format( sql, parameters ) );
						throw;
					}
				}
			}
		}

		public T ExecuteScalar<T>( [NotNull] IDbCommand cmd, params object[] parameters )
		{
			if ( cmd == null )
			{
				throw new ArgumentNullException( "cmd" );
			}

			try
			{
				// Cleared even when parameters is null, unlike ExecuteNonQuery(cmd).
				cmd.Parameters.Clear();
				if ( parameters != null )
				{
					for ( int i = 0; i < parameters.Length; i++ )
					{
						cmd.Parameters.Add( adapter.Parameter( parameters[i] ) );
					}
				}

				// The command's connection is not opened here, so it must already be open.
				return DatabaseRow.CastTo<T>( cmd.ExecuteScalar() );
			}
			catch ( Exception ex )
			{
				log.Error( ex, Format( cmd.CommandText, parameters ) );
				throw;
			}
		}

		public IEnumerable<DatabaseRow> ExecuteReader( [NotNull] string sql, params object[] parameters )
		{
			// As an iterator, the connection is created when enumeration starts and disposed only
			// when it finishes or the enumerator is disposed. Exceptions here are not logged.
			using ( IDbConnection conn = NewConnection() )
			{
				using ( IDbCommand cmd = conn.CreateCommand() )
				{
					cmd.CommandText = sql;
					foreach ( DatabaseRow row in EnumerateRows( cmd, false, parameters ) )
					{
						yield return row;
					}
				}
			}
		}

		[NotNull, ItemNotNull]
		IReadOnlyCollection<DatabaseRow> ExecuteInternal( [NotNull] string sql, bool expectOnlyOneResult, [ItemCanBeNull] object[] parameters )
		{
			try
			{
				// Create a new connection for each Execute command to take advantage
				// of the native connection pooling
				using ( IDbConnection conn = NewConnection() )
				{
					using ( IDbCommand command = conn.CreateCommand() )
					{
						command.CommandText = sql;
						// ExecuteReaderInternal returns an array, so the rows stay usable after
						// the connection is disposed.
						return ExecuteReaderInternal( command, expectOnlyOneResult, parameters );
					}
				}
			}
			catch ( Exception ex )
			{
				log.Error( ex, Format( sql, parameters ) );
				throw;
			}
		}

		[NotNull, ItemNotNull]
		IReadOnlyCollection<DatabaseRow> ExecuteReaderInternal( [NotNull] IDbCommand cmd, bool expectOnlyOneResult, [ItemCanBeNull] object[] parameters )
		{
			try
			{
				// ToArray runs the lazy enumeration inside the try, so reader errors are caught
				// and logged here.
				return EnumerateRows( cmd, expectOnlyOneResult, parameters ).ToArray();
			}
			catch ( Exception ex )
			{
				log.Error( ex, Format( cmd.CommandText, parameters ) );
				throw;
			}
		}

		[NotNull, ItemNotNull]
		IEnumerable<DatabaseRow> EnumerateRows( [NotNull] IDbCommand cmd, bool expectOnlyOneResult, [ItemCanBeNull] object[] parameters )
		{
			cmd.Parameters.Clear();
			if ( parameters != null )
			{
				for ( int i = 0; i < parameters.Length; i++ )
				{
					cmd.Parameters.Add( adapter.Parameter( parameters[i] ) );
				}
			}

			// Opens only a closed connection; closing it stays with whoever owns the connection.
			if ( cmd.Connection.State != ConnectionState.Open )
			{
				cmd.Connection.Open();
			}

			using ( IDataReader rdr = cmd.ExecuteReader() )
			{
				while ( rdr.Read() )
				{
					// OrdinalIgnoreCase makes row["ID"] and row["id"] equal; two columns whose
					// names differ only by case make Add throw.
					var rowDic = new Dictionary<string, object>( StringComparer.OrdinalIgnoreCase );
					for ( int n = 0; n < rdr.FieldCount; n++ )
					{
						rowDic.Add( rdr.GetName( n ), rdr[n] );
					}

					yield return new DatabaseRow( rowDic );

					// The break follows the yield, so the first row is still returned before the
					// reader is disposed.
					if ( expectOnlyOneResult )
					{
						break;
					}
				}
			}
		}

		[NotNull]
		static string Format( [NotNull] string sql, [ItemCanBeNull] object[] parameters )
		{
			var sb = new StringBuilder();
			// The result is only used as log message text.
			sb.AppendFormat( "SQL:\n{0}\nParameters:\n", sql );

			// Add the parameters
			if ( parameters == null || parameters.Length == 0 )
			{
				sb.Append( "- none -" );
				return sb.ToString();
			}

			for ( int i = 0; i < parameters.Length; i++ )
			{
				if ( parameters[i] == null )
				{
					// No newline follows, so the next parameter shares the line: [null, 5] gives
					// "- NULL -Int32: 5\n".
					sb.Append( "- NULL -" );
					continue;
				}
				// Writes the runtime type name then the value, e.g. 42 becomes "Int32: 42".
				sb.AppendFormat( "{0}: {1}\n", parameters[i].GetType().Name, parameters[i] );
			}

			return sb.ToString();
		}
	}
}
