/*
 * Adds the P_DAILY_LOCAL_BACKUP_ENABLED column to BACKUP_POLICY in one transaction when the
 * storage database is below 5.13.
 */
using System;
using System.Data;

using DorbeVex.Common.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_13 : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_13(UpgradeCommandLine args) : base(args)
        {
        }

        protected override Version Version
        {
            get { return new Version(5, 13); }
        }

        protected override void RunImpl()
        {
            if (StorageDbVersion() < Version)
            {
                using (IDbConnection connection = StorageDb.NewConnection())
                {
                    using (var command = connection.CreateCommand())
                    {
                        connection.Open();
                        using (var transaction = connection.BeginTransaction())
                        {
                            Program.Log.Debug(
                                @"Adding [BACKUP_POLICY].P_DAILY_LOCAL_BACKUP_ENABLED");
                            UpgradeScriptTo_5_13_BackupPolicyDailyLocalBackupEnabled(command);
                            Program.Log.Debug("done");
                            transaction.Commit();
                        }
                    }
                }
            }
        }

        private void UpgradeScriptTo_5_13_BackupPolicyDailyLocalBackupEnabled(IDbCommand command)
        {
            // No ColumnExists check here, so only the version test in RunImpl gates this. Existing
            // rows get 0 from the NOT NULL DEFAULT.
            command.CommandText = "ALTER TABLE [BACKUP_POLICY] ADD COLUMN [P_DAILY_LOCAL_BACKUP_ENABLED] INTEGER NOT NULL DEFAULT 0";
            StorageDb.ExecuteNonQuery(command);
        }
    }
}
