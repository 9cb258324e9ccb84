/*
 * When the storage database is below 5.2, adds the two AppCast columns to OPERATION and rewrites
 * every operation row, adds V_AppCastEnabledSince to VOLUME and two AppCast columns to
 * BACKUP_POLICY, then reverses each policy priority. Only the OPERATION columns are guarded
 * against already existing. The VOLUME and BACKUP_POLICY ALTERs run unconditionally.
 */
using System;
using System.Linq;
using DorbeVex.Common.DB;
using VALSAFEN.Client.Core.DB;


namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_2 : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_2(UpgradeCommandLine args) : base(args)
        {
        }

        protected override Version Version
        {
            get { return new Version("5.2"); }
        }

        protected override void RunImpl()
        {
            if (StorageDbVersion() < Version)
            {
                AddAppCastArch();
                Program.Log.Debug("Adding new columns to VOLUME - AppCastEnabledSince and AppCastLastMemberUuid");
                this.StorageDb.ExecuteNonQuery("ALTER TABLE [VOLUME] ADD COLUMN [V_AppCastEnabledSince] DATETIME DEFAULT NULL");
                Program.Log.Debug("Adding new columns to BACKUP_POLICY - AppCastEnabled and AppCastSeedBaseHead");
                this.StorageDb.ExecuteNonQuery("ALTER TABLE [BACKUP_POLICY] ADD COLUMN [P_AppCastEnabled] INTEGER DEFAULT 0");
                Program.Log.Debug("Adding new column to BACKUP_POLICY - AppCastSeedBaseHead");
                this.StorageDb.ExecuteNonQuery("ALTER TABLE [BACKUP_POLICY] ADD COLUMN [P_AppCastSeedBaseHead] INTEGER DEFAULT 0");
                ReverseBackupPolicyPriorities();

            }
        }

        private void ReverseBackupPolicyPriorities()
        {
            // Each row is updated by its own statement, with no surrounding transaction.
            var policies = StorageDb.ExecuteQuery("SELECT P_ID, P_PRIORITY FROM BACKUP_POLICY");
            if (policies.Count > 0)
            {
                Program.Log.Debug("Reversing backup policy priorities");
            }

            foreach (var policy in policies)
            {
                var priority = Convert.ToInt32(policy["P_PRIORITY"]);
                var policyId = Convert.ToInt32(policy["P_ID"]);
                var reversedPriority = 0;
                // 0 and 2 swap places and 1 stays the same. Any other value falls through to the
                // initial 0, so a priority of 5 becomes 0.
                switch (priority)
                {
                    case 0:
                        reversedPriority = 2;
                        break;
                    case 1:
                        reversedPriority = 1;
                        break;
                    case 2:
                        reversedPriority = 0;
                        break;
                }

                StorageDb.ExecuteNonQuery("UPDATE [BACKUP_POLICY] SET [P_PRIORITY] = ? WHERE [P_ID] = ?", reversedPriority, policyId);
            }
        }
      

        /// <summary>
        /// Detects the columns from the first row's fields, so an empty OPERATION table always gets
        /// the ALTERs. If either column is already present on a row, the whole step returns early.
        /// </summary>
        private void AddAppCastArch()
        {
            Program.Log.Debug("Getting existing operations from the database");
            var operations = StorageDb.ExecuteQuery("SELECT * FROM OPERATION");
            var hasExistingOperations = operations.Count > 0;
            if (hasExistingOperations)
            {
                var hasAppCastColumn = operations.First().HasField("O_APP_CAST_ARCH");
                var hasSeedingRequestCompleted = operations.First().HasField("O_SEED_REQUEST_COMPLETED");

                var canRun = !hasAppCastColumn && !hasSeedingRequestCompleted;

                if (!canRun)
                {
                    Program.Log.Debug("Operation already has the new AppCast columns");
                    return;
                }
            }

            Program.Log.Debug("Adding new columns to OPERATION -O_APP_CAST_ARCH and O_SEED_REQUEST_COMPLETED");
            this.StorageDb.ExecuteNonQuery("ALTER TABLE [OPERATION] ADD COLUMN [O_APP_CAST_ARCH] INTEGER DEFAULT 0");
            Program.Log.Debug("Adding new column to OPERATION - O_SEED_REQUEST_COMPLETED");
            this.StorageDb.ExecuteNonQuery("ALTER TABLE [OPERATION] ADD COLUMN [O_SEED_REQUEST_COMPLETED] INTEGER DEFAULT 0");
            // Read again after the ALTERs, so every row now carries the new columns at their
            // defaults.
            operations = StorageDb.ExecuteQuery("SELECT * FROM OPERATION");

            using (var connection = this.StorageDb.NewConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    Program.Log.Debug("Preparing the update query");
                    var saved = 0;
                    command.CommandText = "UPDATE [OPERATION] SET [O_DEVICE_UUID] = ?, [O_APP_CAST_ARCH] = ?, [O_SEED_REQUEST_COMPLETED] = ?, [O_STATUS] = ?, [O_TYPE] = ? WHERE [O_ID] = ?";
                    // The connection is opened before Prepare, which needs an open connection. The
                    // prepared command is then reused for every row inside one transaction.
                    connection.Open();
                      
                    command.Prepare();
                    using (var transaction = connection.BeginTransaction())
                    {
                        foreach (var operation in operations)
                        {
                            // Writes back the values read again after the ALTER, with the AppCast
                            // columns at their defaults.
                            this.StorageDb.ExecuteNonQuery(command, operation["O_DEVICE_UUID"], operation["O_APP_CAST_ARCH"], operation["O_SEED_REQUEST_COMPLETED"], operation["O_STATUS"], operation["O_TYPE"], operation["O_ID"]);
                            
                            bool isAtNextChunk;
                            // The counter is incremented before the test, so progress is logged at
                            // 5000, 10000 and so on.
                            if ((isAtNextChunk = (++saved % 5000) == 0))
                            {
                                Program.Log.Debug(
                                    "So far, saved operations with new AppCast columns", new { saved });
                            }
                        }

                        transaction.Commit();
                        Program.Log.Debug(
                            "Completed saving operations with new AppCast columns", new { saved });
                    }
                }
            }
        }
    }
}
