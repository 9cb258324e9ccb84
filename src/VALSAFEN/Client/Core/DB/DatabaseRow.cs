using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace VALSAFEN.Client.Core.DB
{
	/// <summary>
	/// One result row keyed by column name with typed access; lookup case depends on the
	/// dictionary's comparer.
	/// </summary>
	public class DatabaseRow
	{
		private static readonly Type longType = typeof( long );
		private static readonly Type intType = typeof( int );
		private static readonly Type shortType = typeof( short );

		readonly Dictionary<string, object> dic;

		public DatabaseRow() :
			this( new Dictionary<string, object>( StringComparer.OrdinalIgnoreCase ) )
		{
		}

		public DatabaseRow( Dictionary<string, object> dic )
		{
			this.dic = dic;
		}

		public object this[string field]
		{
			get
			{
				try
				{
					return dic[field];
				}
				catch ( KeyNotFoundException ex )
				{
					throw new DataException( string.Format( "The '{0}' field was not found in the database row. The fields are [{1}]", field, string.Join( ",", dic.Keys.ToArray() ) ), ex );
				}
			}
		}

		/// <summary>
		/// Throws DataException when the field is missing; a null or DBNull value gives default(T).
		/// </summary>
		public T As<T>( string field )
		{
			if ( string.IsNullOrEmpty( field ) )
			{
				throw new ArgumentNullException( "field" );
			}

			return CastTo<T>( this[field] );
		}

		/// <summary>
		///     Helper method that will cast the value of a database row to another type,
		///     returning the default value to the given type if the value is null or DBNull.
		/// </summary>
		public static T CastTo<T>( object value )
		{
			if ( value == null || value == DBNull.Value )
			{
				return default( T );
			}

			Type t = typeof( T );
			// Integer and enum targets skip the direct cast because a boxed value only unboxes to
			// its exact type, e.g. a boxed long cannot be cast to int.
			if ( t != shortType && t != intType && t != longType && !t.IsEnum )
			{
				try
				{
					return (T)value;
				}
				catch ( InvalidCastException ) { }
			}

			try
			{
				if ( t.IsEnum )
				{
					Type numType = Enum.GetUnderlyingType( t );
					// GetUnderlyingType returns an integral type, so this branch is never taken
					// and Enum.ToObject does the work.
					if ( numType == typeof( String ) )
						return (T)Enum.Parse( t, value.ToString() );

					return (T)Enum.ToObject( t, Convert.ChangeType( value, numType ) );
				}

				if ( t == typeof( DateTime ) )
					return (T)( object )DateTime.Parse( value.ToString(), CultureInfo.InvariantCulture );

				// A nullable target converts to its underlying type, e.g. a boxed long to int?.
				return (T)Convert.ChangeType( value, Nullable.GetUnderlyingType( t ) ?? t );
			}
			catch ( Exception ex )
			{
				// An empty string that cannot be converted, such as "" to int, gives default(T)
				// instead of an error.
				if ( value.Equals( string.Empty ) )
				{
					return default( T );
				}
				throw new InvalidCastException( string.Format( "Unable to cast value {0} to type {1}.", value, t.Name ), ex );
			}
		}

		/// <summary>
		///     Returns a value indicating if the specified field has a null or DBNull value.
		///     If the field is missing from the row, this method will also return true.
		/// </summary>
		public bool IsNull( string field )
		{
			if ( string.IsNullOrEmpty( field ) )
			{
				throw new ArgumentNullException( "field" );
			}

			object value;
			// A missing field leaves value null, so a missing field also counts as null.
			dic.TryGetValue( field, out value );
			if ( value == null )
			{
				return true;
			}
			return value == DBNull.Value;
		}

		public void Add( string field, object value )
		{
			if ( string.IsNullOrEmpty( field ) )
			{
				throw new ArgumentNullException( "field" );
			}

			// Prevent adding duplicate fields
			if ( dic.ContainsKey( field ) )
			{
				throw new DataException( string.Format( "The '{0}' field is duplicated.", field ) );
			}

			dic.Add( field, value );
		}

		public string[] Fields
		{
			get
			{
				return dic.Keys.ToArray();
			}
		}

		public bool HasField( string field )
		{
			if ( string.IsNullOrEmpty( field ) )
			{
				return false;
			}

			// Uses the dictionary's own comparer, as the indexer does.
			return dic.ContainsKey( field );
		}
	}
}
