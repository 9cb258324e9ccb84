/*
 * Upgrade step for version 5.2.3 that runs only when the storage database version is below 5.2.3.
 * It reads every orig_path from completed_backups and, for each one, runs an INSERT OR REPLACE
 * whose hash and path both hold that orig_path, all on one connection, prepared command and
 * transaction. It creates no files and writes no version row.
 */
using System;
using VALSAFEN.Client.Core;
using VALSAFEN.Client.Core.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_2_3
        : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_2_3(UpgradeCommandLine commandline)
            : base(commandline)
        {
        }

        protected override Version Version
        {
            get
            {
                return new Version(5, 2, 3);
            }
        }

        protected override void RunImpl()
        {
            if (StorageDbVersion() < this.Version)
            {
                // All orig_path values are read before the write connection opens, and the loop
                // walks that result rather than the table being written.
                var cachePaths = StorageDb.ExecuteQuery(
                    "SELECT orig_path FROM completed_backups",
                    new object[0]);

                using (var cnn = StorageDb.NewConnection())
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = "INSERT OR REPLACE INTO completed_backups(hash, path) VALUES (?, ?)";
                    cnn.Open();

                    cmd.Prepare();

                    using (var transaction = cnn.BeginTransaction())
                    {
                        foreach (var results in cachePaths)
                        {
                            var origPath = results[CompletedBackupSqliteStorage.SqliteTableFields.OrigPath].ToString();

                            StorageDb.ExecuteNonQuery(cmd, origPath, origPath);
                        }

                        transaction.Commit();
                    }
                }
            }
        }
    }
}
