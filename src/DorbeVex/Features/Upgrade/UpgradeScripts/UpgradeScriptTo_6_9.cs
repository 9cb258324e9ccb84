/*
 * Creates the IgnoreDiskPath table, keyed on Path and AccountEmail, and two indexes on it in the
 * storage database, passing the table statements ahead of the index statements in one array.
 */
#region

using System;
using System.Linq;

#endregion

namespace DorbeVex.Features.Upgrade.UpgradeScripts {
    class UpgradeScriptTo_6_9 : UpgradeScriptSqlite {
        public UpgradeScriptTo_6_9( UpgradeCommandLine cmdLine ) : base( cmdLine ) { }

        protected override Version Version { get { return new Version( 6, 9 ); } }

        protected override void RunImpl() {
            this.StorageDb.ExecuteNonQuery( this.GetCreateTableQueries().Concat( this.GetCreateIndexForQueries() ).ToArray() );
        }

        string[] GetCreateTableQueries() {
            return new[] { "CREATE TABLE IgnoreDiskPath (Path TEXT NOT NULL, AccountEmail TEXT NOT NULL, PRIMARY KEY(Path, AccountEmail))", @"" };
        }

        /// <summary>
        /// Both indexes refer to IgnoreDiskPath, so they must come after its creation in the array
        /// that RunImpl builds.
        /// </summary>
        string[] GetCreateIndexForQueries() {
            return new[] { @"CREATE INDEX IgnorePath ON IgnoreDiskPath(Path)", @"CREATE INDEX IgnorePath_AccountEmail ON IgnoreDiskPath(Path, AccountEmail)" };
        }
    }
}
