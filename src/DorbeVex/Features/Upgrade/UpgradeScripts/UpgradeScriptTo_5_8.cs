/*
 * While the storage database is older than 5.8, runs two predefined statements against StorageDb:
 * first CopyAllUsers, then CreatePartitionedHostConnections with an empty string and true as its
 * arguments.
 */
using System;
using VALSAFEN.Client.Core.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_8 : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_8(UpgradeCommandLine cmdLine)
            : base(cmdLine)
        {
        }

        protected override Version Version
        {
            get { return new Version("5.8"); }
        }

        protected override void RunImpl()
        {
            if (StorageDbVersion() >= Version)
            {
                return;
            }
            Program.Log.Debug("Processing Users db...");
            StorageDb.ExecuteNonQuery(UpgradeScriptFor5_8.CopyAllUsers);
            Program.Log.Debug("Processing Users db done.");
            // The affected-row count is only logged; zero rows is not treated as an error.
            int nNumRowsAffected = StorageDb.ExecuteNonQuery(
                UpgradeScriptFor5_8.CreatePartitionedHostConnections,
                new object[] {string.Empty, true});
            Program.Log.Debug("Processing HostConnections done. NumRowsAffected: {0}.",
                nNumRowsAffected);
        }
    }
}
