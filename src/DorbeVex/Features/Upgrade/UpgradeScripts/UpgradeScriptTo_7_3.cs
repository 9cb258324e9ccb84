/*
 * Creates the DeleteNotificationShown table in the storage database and seeds it with a single
 * NotificationShown row whose LastTimeRun is 0, running the two statements in order.
 */
#region

using System;

#endregion

namespace DorbeVex.Features.Upgrade.UpgradeScripts {
    internal class UpgradeScriptTo_7_3 : UpgradeScriptSqlite {
        readonly Version _version = new Version( 7, 3 );

        public UpgradeScriptTo_7_3( UpgradeCommandLine cmdLine ) : base( cmdLine ) { }

        protected override Version Version => this._version;

        protected override void RunImpl() {
            this.StorageDb.ExecuteNonQuery( this.GetCreateTableQueries() );
        }

        string[] GetCreateTableQueries() {
            // The INSERT must follow the CREATE; because PropertyName is the primary key, the
            // table can hold only one NotificationShown row.
            return new[] { @"CREATE TABLE DeleteNotificationShown (
 											PropertyName text NOT NULL,
 											LastTimeRun integer NOT NULL,
											PRIMARY KEY(PropertyName))",
                           @"INSERT INTO DeleteNotificationShown VALUES ('NotificationShown', 0)",
                         };
        }
    }
}
