/*
 * Adds operation-rate columns to OPERATION and OPERATION_BUNDLE, fills OPERATION rates from bytes
 * and duration, then sets any NULL rate to 0, all in one transaction when the storage database is
 * below 5.14. The columns must exist before the fill step runs.
 */
using System;
using System.Data;

using DorbeVex.Common.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_14 : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_14(UpgradeCommandLine args) : base(args)
        {
        }

        protected override Version Version
        {
            get { return new Version(5, 14); }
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
                                @"Adding OPERATION_RATE to OPERATION table");
                            UpgradeScriptTo_5_14_AddOperationRateToOperation(command);
                            Program.Log.Debug("done");

                            Program.Log.Debug(
                                @"Adding OPERATION_RATE to OPERATION_BUNDLE table");
                            UpgradeScriptTo_5_14_AddOperationRateToOperationBundle(command);
                            Program.Log.Debug("done");

                            Program.Log.Debug(
                                @"Updating operation rate for current operation and operation bundle");
                            UpgradeScriptTo_5_14_OperationAndBundleRate(command);
                            Program.Log.Debug("done");

                            Program.Log.Debug(
                                @"Resetting missing operation rates");
                            UpgradeScriptTo_5_14_ResetMissingOperationRates(command);
                            Program.Log.Debug("done");

                            transaction.Commit();
                        }
                    }
                }
            }
        }

        private void UpgradeScriptTo_5_14_ResetMissingOperationRates(IDbCommand command)
        {
            // A column added here is NOT NULL DEFAULT 0, so NULLs can only appear if
            // O_OPERATION_RATE already existed as a nullable column.
            command.CommandText = "UPDATE [OPERATION] SET [O_OPERATION_RATE] = 0 WHERE [O_OPERATION_RATE] IS NULL";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The rate is bytes per second from bytes and a duration in milliseconds; for example,
        /// 5000 bytes over 2000 ms gives 2500. Status values 1 to 3 are covered. A row with a zero
        /// or missing duration keeps its rate of 0.
        /// </summary>
        private void UpgradeScriptTo_5_14_OperationAndBundleRate(IDbCommand command)
        {
            for (var i = 1; i <= 3; i++)
            {
                // Bytes are multiplied by 1000 before the division, and SQLite divides integers by
                // truncating, so 1000 bytes over 3000 ms gives 333. A NULL duration fails the <> 0
                // test and the row is skipped. The status number comes only from the loop counter.
                command.CommandText = string.Format("UPDATE [OPERATION] SET [O_OPERATION_RATE] = ([O_BYTES_TRANSFERRED] * 1000 / [O_DURATION]) WHERE O_STATUS = {0} AND [O_DURATION] <> 0", i);
                Program.Log.Debug(command.CommandText);
                command.ExecuteNonQuery();
            }
        }

        private void UpgradeScriptTo_5_14_AddOperationRateToOperationBundle(IDbCommand command)
        {
            // The text is set before the check, but the statement runs only when the column is
            // missing.
            command.CommandText = "ALTER TABLE [OPERATION_BUNDLE] ADD COLUMN [OB_OPERATION_RATE] BIGINT DEFAULT 0 NOT NULL";
            if (!StorageDb.ColumnExists("OPERATION_BUNDLE", "OB_OPERATION_RATE"))
            {
                Program.Log.Debug(command.CommandText);
                command.ExecuteNonQuery();
            }
        }

        private void UpgradeScriptTo_5_14_AddOperationRateToOperation(IDbCommand command)
        {
            // Existing rows get 0 when the column is added. If the column already exists it is
            // left as it is.
            if (!StorageDb.ColumnExists("OPERATION", "O_OPERATION_RATE"))
            {
                Program.Log.Debug("Adding OPERATION.OPERATION_RATE");
                command.CommandText = "ALTER TABLE [OPERATION] ADD COLUMN [O_OPERATION_RATE] INTEGER DEFAULT 0 NOT NULL";
                StorageDb.ExecuteNonQuery(command);
            }
            else
            {
                Program.Log.Debug("OPERATION.OPERATION_RATE already exists");
            }
        }
    }
}
