/*
 * Clears derived data for version 4.5.5 using two fixed SQL batches, one for MdbConfig and one for
 * MdbProtect. RunImpl sends the MdbConfig batch first and the MdbProtect batch second, passing
 * each batch to ExecuteNonQuery as a whole string array. Nothing is copied or converted: tables
 * and views are dropped, counters are zeroed and rows are deleted.
 */
#region
using System;
using VALSAFEN.Client.Core.DB;
#endregion

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    class UpgradeScriptTo_4_5_5 : UpgradeScript
    {
        #region View's Rights Table, Downloaded file and Drives
        /// <summary>
        /// Create view Rights table
        /// </summary>
        private string[] CreateViewRightsTable()
        {
            // Every DROP uses IF EXISTS, so a database that never had these tables does not fail
            // here. The UPDATEs zero the rights and byte counters on every TMachine row. The
            // DELETE empties TObjectDownloadedFile but keeps the table.
            var sqlCommand = new[]
                {
                    @"DROP TABLE IF EXISTS 'RightsTable';",
                    @"DROP TABLE IF EXISTS 'viewRignts_Machine';",
                    @"UPDATE TMachine SET WRights = 0;",
                    @"UPDATE TMachine SET RRights = 0;",
                    @"DROP TABLE IF EXISTS 'viewContentOfFile';",
                    @"DROP TABLE IF EXISTS 'viewContentOfDownloadedFilesAndDevices';",
                    @"DROP TABLE IF EXISTS 'deviceHasBeenDownloadedAtLeastOnceOrMore';",
                    @"DELETE FROM 'TObjectDownloadedFile';",
                    @"UPDATE TMachine SET SentInBytes = 0;",
                    @"UPDATE TMachine SET ReceivedInBytes = 0;",
                    @"DROP TABLE IF EXISTS 'viewDrives';"
                };
            return sqlCommand;
        }
        #endregion
        #region Constructor 
        /// <summary>
        /// Constructor
        /// </summary>
        public UpgradeScriptTo_4_5_5(UpgradeCommandLine aCmdLine) : base(aCmdLine)
        {
        }
        #endregion

        #region The version
        protected override Version Version => new Version(4, 5, 5);

        #endregion
        #region Mdb Config
        protected override void RunImpl()
        {
            // Change Mdb Config
            MdbConfig.ExecuteNonQuery(CreateViewRightsTable());

            // Change Mdb Protect
            MdbProtect.ExecuteNonQuery(ResetBackupSelectionData());
        }

        /// <summary>
        /// Reset the backup selection in the mdbProtect
        /// </summary>
        private string[] ResetBackupSelectionData()
        {
            // TFileType is emptied rather than dropped, so the table itself survives. viewFileType
            // is dropped only when it is present.
            var sqlCommand = new[]
                {
                    @"DELETE FROM 'TFileType'",
                    @"DROP TABLE IF EXISTS 'viewFileType'"
                };
            return sqlCommand;
        }
        #endregion
    }
}
