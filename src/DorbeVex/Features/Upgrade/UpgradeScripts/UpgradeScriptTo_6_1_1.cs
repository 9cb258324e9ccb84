/*
 * While the storage database is older than 6.1.1, adds a MachineId column to Profiles, creates a
 * unique index, and fills the column with this machine's name. All three statements run only when
 * the column is missing, so if it already exists the index and value steps are skipped as well.
 */
using System;
using DorbeVex.Common;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_6_1_1 : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_6_1_1(UpgradeCommandLine cmdLine)
            : base(cmdLine)
        {
        }

        protected override Version Version
        {
            get { return new Version("6.1.1"); }
        }

        protected override void RunImpl()
        {
            if (StorageDbVersion() >= Version)
            {
                return;
            }

            if (!StorageDb.ColumnExists("Profiles", "MachineId"))
            {
                Program.Log.Debug(UpgradeScriptFor6_1_1.AddColumnMachineId);
                StorageDb.ExecuteNonQuery(UpgradeScriptFor6_1_1.AddColumnMachineId);
                StorageDb.ExecuteNonQuery(UpgradeScriptFor6_1_1.CreateHostIdProfileIdUniqueIndex);
                StorageDb.ExecuteNonQuery(UpgradeScriptFor6_1_1.UpdateMachineId, "MachineId", Environment.MachineName);
            }
        }
    }
}
