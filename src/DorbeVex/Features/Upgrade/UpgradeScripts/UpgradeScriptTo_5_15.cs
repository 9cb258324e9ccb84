/*
 * Adds two BACKUP_POLICY integer columns, each defaulting to 0, whose names are "P_" plus names
 * taken from EventBackupSettingsViewModel, when the storage database is below 5.15. Both share one
 * open connection, but each is added in its own transaction, so the first column stays committed
 * even if the second fails. Each addition is skipped when ColumnExists already finds the column.
 */
using System;
using System.Data;

using DorbeVex.Features.Upgrade.Settings;
using DorbeVex.Common.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_15 : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_15(UpgradeCommandLine args) : base(args)
        {
        }

        protected override Version Version
        {
            get { return new Version(5, 15); }
        }

        protected override void RunImpl()
        {
            if (StorageDbVersion() < Version)
            {
                using (var connection = StorageDb.NewConnection())
                {
                    connection.Open();
                    // Opened here once. Both helpers create their own command and transaction on
                    // this connection.
                    UpgradeScriptTo_5_15_AddEventRule(connection);
                    UpgradeScriptTo_5_15_AddShowPreserveHostOption(connection);
                }
            }
        }

        private void UpgradeScriptTo_5_15_AddShowPreserveHostOption(IDbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                using (var transaction = connection.BeginTransaction())
                {
                    // Resolves to the overload of the same name that takes an IDbCommand, which
                    // does the actual work.
                    UpgradeScriptTo_5_15_AddShowPreserveHostOption(command);

                    transaction.Commit();
                }
            }
        }

        private void UpgradeScriptTo_5_15_AddEventRule(IDbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                using (var transaction = connection.BeginTransaction())
                {
                    Program.Log.Debug(
                        "Adding [BACKUP_POLICY].P_" + EventBackupSettingsViewModel.EnableStorageCapacityEventRuleColumnName + " column");

                    UpgradeScriptTo_5_15_AddEventRuleColumn(command);

                    Program.Log.Debug("done");
                    transaction.Commit();
                }
            }
        }

        private void UpgradeScriptTo_5_15_AddEventRuleColumn(IDbCommand command)
        {
            // The same concatenated name is used in the ALTER and in the existence check, so the
            // two always refer to the same column.
            command.CommandText = "ALTER TABLE [BACKUP_POLICY] ADD COLUMN [P_" + EventBackupSettingsViewModel.EnableStorageCapacityEventRuleColumnName + "] INTEGER NOT NULL DEFAULT 0";
            if (!StorageDb.ColumnExists("BACKUP_POLICY", "P_" + EventBackupSettingsViewModel.EnableStorageCapacityEventRuleColumnName))
            {
                Program.Log.Debug(command.CommandText);
                command.ExecuteNonQuery();
            }
        }
        private void UpgradeScriptTo_5_15_AddShowPreserveHostOption(IDbCommand command)
        {
            if (!StorageDb.ColumnExists("BACKUP_POLICY", "P_" + EventBackupSettingsViewModel.ShowPreserveHostEventRuleColumnName))
            {
                command.CommandText = "ALTER TABLE [BACKUP_POLICY] ADD COLUMN [P_" + EventBackupSettingsViewModel.ShowPreserveHostEventRuleColumnName + "] INTEGER NOT NULL DEFAULT 0";
                Program.Log.Debug(string.Format("Adding [BACKUP_POLICY] column: {0}", command.CommandText));
                StorageDb.ExecuteNonQuery(command);
                Program.Log.Debug("done");
            }
            else
            {
                Program.Log.Debug("[BACKUP_POLICY] has already P_" + EventBackupSettingsViewModel.ShowPreserveHostEventRuleColumnName);
            }
        }
    }
}
