/*
 * Upgrade step for version 5.7. When the storage database version is below 5.7, it adds eftime,
 * eftime_size and stream_id to completed_backups where they are missing. It then opens every
 * plugin_watcher-*.db file in the common application data folder and rewrites its
 * filesystem_watcher.lastwritetimeutc values from local time to UTC. Each such database is paged
 * through in rowid order, 10000 rows at a time, and each page is updated on its own connection and
 * transaction.
 */
using System;
using System.IO;
using VALSAFEN.Client.Core;
using VALSAFEN.Client.Core.DB;
using DorbeVex.Common.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_7
        : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_7(UpgradeCommandLine commandline)
            : base(commandline)
        {
        }

        protected override Version Version
        {
            get
            {
                return new Version(5, 7);
            }
        }

        protected override void RunImpl()
        {
            if (StorageDbVersion() < this.Version)
            {
                if (!StorageDb.ColumnExists(CompletedBackupSqliteStorage.SqliteTableName, CompletedBackupSqliteStorage.SqliteTableFields.EFTime))
                {
                    Program.Log.Debug("ALTER TABLE completed_backups ADD COLUMN eftime DATETIME");
                    StorageDb.ExecuteNonQuery("ALTER TABLE completed_backups ADD COLUMN eftime DATETIME");
                }

                if (!StorageDb.ColumnExists(CompletedBackupSqliteStorage.SqliteTableName, CompletedBackupSqliteStorage.SqliteTableFields.EFTimeSize))
                {
                    Program.Log.Debug("ALTER TABLE completed_backups ADD COLUMN eftime_size INTEGER");
                    StorageDb.ExecuteNonQuery("ALTER TABLE completed_backups ADD COLUMN eftime_size INTEGER");
                }

                if (!StorageDb.ColumnExists(CompletedBackupSqliteStorage.SqliteTableName, CompletedBackupSqliteStorage.SqliteTableFields.StreamId))
                {
                    Program.Log.Debug("ALTER TABLE completed_backups ADD COLUMN stream_id TEXT");
                    StorageDb.ExecuteNonQuery("ALTER TABLE completed_backups ADD COLUMN stream_id TEXT");
                }

                // Directory.GetFiles searches only the folder itself, not its subfolders; with no
                // matching files the loop does nothing.
                foreach (var dbFile in Directory.GetFiles(this.CommonApplicationDataFolder, "plugin_watcher-*.db"))
                {
                    Program.Log.Info("Migrating {0}", dbFile);

                    // Each file gets its own Database, with the program log attached before
                    // conversion starts.
                    var db = new Database(new SqliteDatabaseAdapter(dbFile));
                    db.Log = Program.Log;
                    AddNsecColumnsForDatabase(db);
                }
            }
        }

        /// <summary>
        /// Converts lastwritetimeutc from local time to UTC in pages of 10000 rows.
        /// </summary>
        private void AddNsecColumnsForDatabase(IDatabase db)
        {
            long startId = -1;
            while (true)
            {
                #region Get Rows

                // startId is used as an OFFSET, not a rowid: -1 becomes 0, then 10000, then 20000,
                // so the pages cover rows 0-9999, 10000-19999 and so on.
                if (startId < 0)
                {
                    startId = 0;
                }
                else
                {
                    startId += 10000;
                }
                // {1} is the page size and {0} the offset, giving LIMIT 10000 OFFSET 20000 on the
                // third pass. The update does not change rowids, so the order stays the same from
                // page to page.
                var query = string.Format("SELECT * FROM filesystem_watcher ORDER BY rowid LIMIT {1} OFFSET {0}", startId, 10000);
                var rows = db.ExecuteQuery(query);

                if (rows.Count == 0)
                {
                    // Done..
                    Program.Log.Info("Done with current database.");
                    break;
                }
                #endregion

                using (var cnn = db.NewConnection())
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE filesystem_watcher SET lastwritetimeutc = ? WHERE path = ?";
                    cnn.Open();

                    cmd.Prepare();

                    using (var transaction = cnn.BeginTransaction())
                    {
                        foreach (var row in rows)
                        {
                            var path = row["path"].ToString();
                            // The stored value is treated as local time and converted; at UTC+2, a
                            // stored 10:00 becomes 08:00. A second conversion would shift the
                            // values again by the same offset.
                            var localTime = System.DateTime.SpecifyKind(row.As<DateTime>("lastwritetimeutc"), DateTimeKind.Local);
                            var utcTime = localTime.ToUniversalTime();

                            // The update matches rows by path, so all rows sharing a path receive
                            // the value computed from this one.
                            db.ExecuteNonQuery(cmd, utcTime, path);
                        }

                        transaction.Commit();
                    }
                }
                // The page's offset plus its row count: the running total of updated rows.
                Program.Log.Info("Added on {0} rows", startId + rows.Count);
            }
        }
    }
}
