/*
 * Upgrade step for version 5.4. When the storage database version is below 5.4, it runs three
 * migrations in a fixed order: backup_plans rows into misc_plugins, then backup_plans_files and
 * backup_plans_folders rows into backup_items, then per-plan filter columns into UserSettings. The
 * first two each build one prepared INSERT OR REPLACE on a fresh connection and run it for every
 * source row inside a single transaction. The plan migration empties misc_plugins and removes
 * treeview entries from loaded_plugins before inserting. The file and folder migration clears its
 * source tables only after its commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using VALSAFEN.Client.Core;
using VALSAFEN.Client.Core.DB;
using VALSAFEN.Client.Core.Domain;
using DorbeVex.Features.Backup;
using DorbeVex.Features.Upgrade.Settings;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_4
        : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_4(UpgradeCommandLine commandline)
            : base(commandline)
        {
        }

        protected override void RunImpl()
        {
            if (StorageDbVersion() < this.Version)
            {
                this.MigrateBackupPlansToSqlite();
                this.MigrateFileHashablesToSqlite();
                this.MigrateFilterSettingsToJson();
            }
        }

        /// <summary>
        /// Copies a plan's filter columns into its UserSettings only when both the include and
        /// exclude file filters there are empty, so filters already set are kept.
        /// </summary>
        private void MigrateFilterSettingsToJson()
        {
            Program.Log.Debug("Migrating filter settings to *.json files.");

            var backupPlans = StorageDb.ExecuteQuery("SELECT * FROM backup_plans");

            foreach (var plan in backupPlans)
            {
                if (!plan.HasField(BackupPlanSqliteStorage.DbTableFields.FilterIncludeSubDirectories)
                    || !plan.HasField(BackupPlanSqliteStorage.DbTableFields.FilterSubDirectories)
                    || !plan.HasField(BackupPlanSqliteStorage.DbTableFields.FilterFileTypes))
                {
                    // Skip these altogether.
                    return;
                }

                var planHash = plan[KeyValueStorage.StorageTableFields.StorageKeyName].ToString();

                // This static folder is assigned before each Load call, using the same value every
                // time.
                UserSettings.CommonApplicationDataFolder = CommonApplicationDataFolder;

                var us = UserSettings.Load(plan[KeyValueStorage.StorageTableFields.StorageKeyName].ToString());

                if ((!string.IsNullOrEmpty(us.ExcludeFilesFilter)) || (!string.IsNullOrEmpty(us.IncludeFilesFilter)))
                {
                    // Skip.
                    continue;
                }

                // FilterIncludeSubDirectories sets IncludeFilterEnabled and FilterSubDirectories
                // sets ExcludeFilterEnabled.
                us.IncludeFilterEnabled = plan.As<bool>(BackupPlanSqliteStorage.DbTableFields.FilterIncludeSubDirectories);
                us.ExcludeFilterEnabled = plan.As<bool>(BackupPlanSqliteStorage.DbTableFields.FilterSubDirectories);

                // FilterFileTypes goes to the include filter when include is enabled, otherwise to
                // the exclude filter when exclude is enabled, otherwise nowhere. Example: include
                // true, exclude true and "*.doc" give IncludeFilesFilter "*.doc" and leave the
                // exclude filter empty.
                if (us.IncludeFilterEnabled)
                {
                    us.IncludeFilesFilter = plan[BackupPlanSqliteStorage.DbTableFields.FilterFileTypes].ToString();
                }
                else if (us.ExcludeFilterEnabled)
                {
                    us.ExcludeFilesFilter = plan[BackupPlanSqliteStorage.DbTableFields.FilterFileTypes].ToString();
                }

                us.Save(planHash);
            }
        }

        /// <summary>
        /// Copies each backup_plans row into misc_plugins, with hash from the storage key, the
        /// plan's type, value from the plan path and timest from modified. The plans are read
        /// before misc_plugins is emptied, and both deletes run outside the insert transaction.
        /// </summary>
        private void MigrateBackupPlansToSqlite()
        {
            Program.Log.Debug("Migrating Backup Plans");

            // Load all backup plans.
            var backupPlans = StorageDb.ExecuteQuery("SELECT * FROM backup_plans");

            // Clean start.
            Program.Log.Debug("Delete Misc. Plugins Entries that are no longer needed.");
            StorageDb.ExecuteNonQuery("DELETE FROM misc_plugins");

            // Tree view plugin is dead.
            Program.Log.Debug("Delete Plugin entry for treeview plugin");
            StorageDb.ExecuteNonQuery("DELETE FROM loaded_plugins WHERE assembly like '%treeview%'");

            using (var cnn = StorageDb.NewConnection())
            using (var cmd = cnn.CreateCommand())
            {
                Program.Log.Debug("Insert or update backup plans.");

                cmd.CommandText = @"INSERT OR REPLACE INTO misc_plugins(hash, type, value, timest) VALUES (?, ?, ?, ?);";
                
                // Prepare to start inserts.
                cnn.Open();

                cmd.Prepare();

                var count = 0;

                using (var transaction = cnn.BeginTransaction())
                {
                    foreach (var planHashRow in backupPlans)
                    {
                        StorageDb.ExecuteNonQuery(
                            cmd, 
                            planHashRow[KeyValueStorage.StorageTableFields.StorageKeyName],
                            planHashRow["type"],
                            planHashRow[BackupPlanSqliteStorage.DbTableFields.PlanPath],
                            planHashRow["modified"]
                            );

                        // Log our intended progress.
                        if (++count % 1000 == 0)
                        {
                            // Logs every 1000th row, at 1000, 2000 and so on; the log after Commit
                            // reports the final total, for example 2345.
                            Program.Log.Debug("Processed {0} items...", count);
                        }
                    }

                    transaction.Commit();

                    Program.Log.Debug("Processed {0} items...", count);
                }
            }
        }

        /// <summary>
        /// Reads both source tables fully, then clears plugins_watcher_settings. It writes files
        /// and then folders into backup_items through one prepared command and transaction, and
        /// only after the commit deletes backup_plans_files and backup_plans_folders.
        /// </summary>
        private void MigrateFileHashablesToSqlite()
        {
            Program.Log.Debug("Migrating Backup Plan's File Attributes");

            var files = StorageDb.ExecuteQuery("SELECT * FROM backup_plans_files");
            var folders = StorageDb.ExecuteQuery("SELECT * FROM backup_plans_folders");

            Program.Log.Debug("Delete plugins watcher settings.");
            StorageDb.ExecuteNonQuery("DELETE FROM plugins_watcher_settings");

            using (var cnn = StorageDb.NewConnection())
            using (var cmd = cnn.CreateCommand())
            {
                cmd.CommandText = @"INSERT OR REPLACE INTO backup_items(hash, path, timest, options) VALUES (?, ?, ?, ?);";
                cnn.Open();

                cmd.Prepare();

                using (var transaction = cnn.BeginTransaction())
                {
                    var count = MigrateFiles(cmd, files);
                    Program.Log.Debug("Migrated {0} files.", count);

                    count = MigrateFolders(cmd, folders);
                    Program.Log.Debug("Migrated {0} folders.", count);

                    transaction.Commit();
                }
            }

            Program.Log.Debug("Delete migrated files.");
            StorageDb.ExecuteNonQuery("DELETE FROM backup_plans_files");

            Program.Log.Debug("Delete migrated folders.");
            StorageDb.ExecuteNonQuery("DELETE FROM backup_plans_folders");
        }

        /// <summary>
        /// Every file gets IsOnlineBackup, plus IsLiveProtect when live_protect reads as true. If
        /// that read throws, for example because the column is missing, the error is logged and the
        /// row is still inserted without IsLiveProtect. Returns the number of rows handed to the
        /// insert.
        /// </summary>
        private int MigrateFiles(IDbCommand cmd, IEnumerable<DatabaseRow> rows)
        {
            var count = 0;

            foreach (var row in rows)
            {
                var option = BackupOption.IsOnlineBackup;

                try
                {
                    if (row.As<bool>("live_protect"))
                    {
                        option |= BackupOption.IsLiveProtect;
                    }
                }
                catch (Exception ex)
                {
                    Program.Log.Error(ex.Message);
                }

                StorageDb.ExecuteNonQuery(
                    cmd,
                    row[KeyValueStorage.StorageTableFields.StorageKeyName],
                    row["path"],
                    row["lastmodified"],
                    option);

                count++;
            }

            return count;
        }

        /// <summary>
        /// Works like MigrateFiles, but every row also carries IsFolder and takes its values from
        /// plan_hash, folder and folder_modified. Example: live_protect true gives IsOnlineBackup |
        /// IsFolder | IsLiveProtect.
        /// </summary>
        private int MigrateFolders(IDbCommand cmd, IEnumerable<DatabaseRow> rows)
        {
            var count = 0;

            foreach (var row in rows)
            {
                var option = BackupOption.IsOnlineBackup | BackupOption.IsFolder;

                try
                {
                    if (row.As<bool>("live_protect"))
                    {
                        option |= BackupOption.IsLiveProtect;
                    }
                }
                catch (Exception ex)
                {
                    Program.Log.Error(ex.Message);
                }

                StorageDb.ExecuteNonQuery(
                    cmd,
                    row["plan_hash"],
                    row["folder"],
                    row["folder_modified"],
                    option);

                count++;
            }

            return count;
        }

        protected override Version Version
        {
            get
            {
                return new Version(5, 4);
            }
        }
    }
}
