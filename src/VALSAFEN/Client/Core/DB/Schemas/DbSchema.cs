using System;

namespace VALSAFEN.Client.Core.DB.Schemas
{
	public abstract class DbSchema
	{
		protected abstract string Sql
		{
			get;
		}

		public void Generate( IDatabase db, Version version )
		{
			Guard.AgainstNull( db, "db" );
			Guard.AgainstNull( version, "db version" );

			// The schema SQL runs first so that the valsafenInformation table exists before its
			// version row is updated.
			db.ExecuteNonQuery( Sql );
			// VACUUM runs after the schema is created, outside any transaction.
			db.ExecuteNonQuery( "PRAGMA journal_mode=WAL" );
			db.ExecuteNonQuery( "VACUUM" );
			// Only updates an existing schemaVersion row; the schema SQL must insert it.
			db.ExecuteNonQuery( "UPDATE valsafenInformation SET value=? WHERE key='schemaVersion'", version.ToString() );
		}

		public virtual void Upgrade( IDatabase db )
		{
			Guard.AgainstNull( db, "db" );
		}
	}
}
