/*
 * Applies the 4.8 schema changes as two SQL batches, MdbConfig first and then MdbProtect. In
 * MdbConfig it drops rights and counting objects, rebuilds an empty 'version' table, empties
 * TCountingAll, and renames TDevice, TFile and TCatalog to OldMerge names. In MdbProtect it
 * removes the viewTVersion view and the TVersion table.
 */
#region
using System;
using VALSAFEN.Client.Core.DB;
using DorbeVex.Common;

#endregion

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    class UpgradeScriptTo_4_8 : UpgradeScript
    {
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public UpgradeScriptTo_4_8(UpgradeCommandLine aCmdLine) : base(aCmdLine)
        {
        }

        #endregion
        #region The version
        /// <summary>
        /// Get the version
        /// </summary>
        protected override Version Version => new Version(4, 8);
        #endregion
        #region Mdb Config
        protected override void RunImpl()
        {
            MdbConfig.ExecuteNonQuery(UpgradeScriptMdbConfig());

            MdbProtect.ExecuteNonQuery(UpgradeScriptMdbProtect());
        }

        /// <summary>
        /// Execute in the mdbConfig the different update
        /// </summary>
        private string[] UpgradeScriptMdbConfig()
        {
            // The 'version' table is dropped and created again, so it always ends up empty, with a
            // single TEXT primary key column. The three RENAME statements have no IF EXISTS guard,
            // so TDevice, TFile and TCatalog must be present when this batch runs.
            var sqlCommand = new[]
                {
                    @"DROP TABLE IF EXISTS 'RightsTable';",
                    @"DROP TABLE IF EXISTS 'viewCountingSummary';",
                    @"DROP TABLE IF EXISTS 'viewCountingAll';",
                    @"DROP TABLE IF EXISTS 'version';",
                    @"CREATE TABLE IF NOT EXISTS 'version' (
  						'content' TEXT PRIMARY KEY  NOT NULL);",
                    @"DELETE FROM 'TCountingAll';",
                    @"ALTER TABLE TDevice RENAME TO OldMergetTDevice;",
                    @"ALTER TABLE TFile RENAME TO OldMergeTFile;",
                    @"ALTER TABLE TCatalog RENAME TO OldMergeTCatalog;",
                    @"DROP TABLE IF EXISTS 'viewVersion';"
                };
            return sqlCommand;
        }

        /// <summary>
        /// Execute in the mdbProtect the different update
        /// </summary>
        private string[] UpgradeScriptMdbProtect()
        {
            // viewTVersion is dropped ahead of the TVersion table, and only the table drop is
            // guarded by IF EXISTS.
            var sqlCommand = new[]
                {
                    "DROP VIEW viewTVersion;",
                    "DROP TABLE IF EXISTS 'TVersion';"
                };
            return sqlCommand;
        }

        #endregion
    }
}
