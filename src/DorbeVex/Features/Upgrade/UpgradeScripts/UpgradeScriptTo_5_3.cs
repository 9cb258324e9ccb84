/*
 * Upgrade step for version 5.3. It always deletes plugins_messages.dat, and when the storage
 * database version is below 5.3 it moves file_hashes into one SQLite database per backup plan,
 * then empties completed_backups. For each plan, the hash of its path is the dictionary key, while
 * the database file is named after the raw path plus ".db" and created with the plugins watcher
 * schema. The file_hashes rows whose filehash equals that key go into the plan's
 * filesystem_watcher table. After that, the db_version settings and all of file_hashes are deleted
 * from the storage database.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using VALSAFEN.Client.Core.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_3
    : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_3(UpgradeCommandLine commandline)
            : base(commandline)
        {
        }

        protected override void RunImpl()
        {
            File.Delete(Path.Combine(CommonApplicationDataFolder, "plugins_messages.dat"));

            if (StorageDbVersion() < this.Version)
            {
                FileHashesToFileWatcherTable();
                SqliteCacheFilesToFile();
            }
        }

        protected override Version Version
        {
            get
            {
                return new Version(5, 3);
            }
        }

        private void FileHashesToFileWatcherTable()
        {
            // The key is Hash(path) and the file name uses the unhashed path s. Two plans with the
            // same path give the same key, and ToDictionary then throws an ArgumentException.
            var databasesFilePaths = StorageDb.ExecuteQuery("SELECT path FROM backup_plans", new object[0])
                .Select(r => r["path"].ToString())
                .ToDictionary(UpgradeScriptSqlite.Hash,
                    s => NewSqliteDatabase(
                            Path.Combine(
                                CommonApplicationDataFolder,
                                string.Format("{0}.{1}", s, "db")
                            ),
                            UpgradeScriptSqlite.PluginsWatcherSchema
                        )
                    );

            foreach (var dbHash in databasesFilePaths.Keys.ToArray())
            {
                var db = databasesFilePaths[dbHash];

                using (var cnn = db.NewConnection())
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = "INSERT OR REPLACE INTO filesystem_watcher(path, lastwritetimeutc) VALUES (?, ?)";
                    cnn.Open();

                    cmd.Prepare();

                    using (var transaction = cnn.BeginTransaction())
                    {
                        // Reads from the storage database while writing through the plan
                        // database's own connection. For example, a plan whose path hashes to H
                        // receives every file_hashes row with filehash H, with its path kept and
                        // its timest stored as lastwritetimeutc.
                        var rows = StorageDb.ExecuteReader("SELECT * FROM file_hashes WHERE filehash = ?", dbHash);

                        foreach (var row in rows)
                        {
                            db.ExecuteNonQuery(cmd, row["path"], row["timest"]);
                        }

                        transaction.Commit();
                    }
                }
            }

            // These deletes run only after every plan database has been written, so an exception
            // during copying leaves file_hashes intact.
            StorageDb.ExecuteNonQuery("DELETE FROM backup_plans_settings WHERE strname = 'db_version'");
            StorageDb.ExecuteNonQuery("DELETE FROM file_hashes");
        }

        private void SqliteCacheFilesToFile()
        {
            StorageDb.ExecuteNonQuery("DELETE FROM completed_backups");
        }
    }
}
