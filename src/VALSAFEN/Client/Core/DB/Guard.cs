/*
 * Throws ArgumentNullException naming the parameter; AgainstNullOrEmpty throws that same type for
 * an empty string as for null.
 */
using System;

namespace VALSAFEN.Client.Core.DB
{
	public static class Guard
	{
		public static void AgainstNull<T>( T value, string name )
		{
			if ( value == null )
			{
				throw new ArgumentNullException( name );
			}
		}

		public static void AgainstNullOrEmpty( string value, string name )
		{
			if ( string.IsNullOrEmpty( value ) )
			{
				throw new ArgumentNullException( name );
			}
		}
	}
}
