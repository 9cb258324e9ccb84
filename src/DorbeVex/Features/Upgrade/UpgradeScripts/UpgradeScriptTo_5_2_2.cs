/*
 * Upgrade step for version 5.2.2. It deletes plugins_messages.dat from the common application data
 * folder on every run. Only when the storage database reports a version below 5.2.2 does it copy
 * file_hashes rows into filesystem_watcher, then rewrite completed_backups rows from their
 * orig_path and create an empty .db file for each row. The version row is written last, so if
 * either copy step throws, the stored version stays below 5.2.2.
 */
using System;
using System.IO;
using VALSAFEN.Client.Core;
using VALSAFEN.Client.Core.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    class UpgradeScriptTo_5_2_2
        : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_2_2(UpgradeCommandLine commandline)
            : base(commandline)
        {
        }

        protected override Version Version
        {
            get
            {
                return new Version(5, 2, 2);
            }
        }

        protected override void RunImpl()
        {
            // This runs before the version check, so the file is removed even when the database is
            // already current. File.Delete does not throw when the file is absent.
            File.Delete(Path.Combine(CommonApplicationDataFolder, "plugins_messages.dat"));

            if (StorageDbVersion() < this.Version)
            {
                Program.Log.Debug("Storage and SQLite Files");

                StorageFileHashesToFile();

                Program.Log.Debug("SQLite Cache Files");

                SqliteCacheFilesToFile();

                Program.Log.Debug("Done ..");

                // This is reached only after both copy steps return; Version.ToString() gives
                // "5.2.2" here.
                StorageDb.ExecuteNonQuery("update version set version = ? ", Version.ToString());
            }
        }

        /// <summary>
        /// Copies file_hashes into filesystem_watcher in pages of 5000 rows ordered by id, using a
        /// fresh connection, prepared insert and transaction for each page. A row is copied only
        /// when its path still exists and the file's last write time is not later than the row's
        /// timest, so files changed since they were hashed are left out.
        /// </summary>
        private void StorageFileHashesToFile()
        {
            // Rows with id 0, 1 and 2 are removed before paging starts, so none of them is copied.
            StorageDb.ExecuteNonQuery("DELETE FROM file_hashes WHERE id = 0 OR id = 1 OR id = 2", new object[0]);

            long startId = -1;
            while (true)
            {
                #region Get Rows

                // startId begins at -1 so the first pass reads from id 0; each later pass moves on
                // by 5000, giving 0, 5000, 10000 and so on.
                if (startId < 0)
                {
                    startId = 0;
                }
                else
                {
                    startId += 5000;
                }
                var rows = StorageDb.ExecuteQuery(string.Format("SELECT * FROM file_hashes WHERE id >= {0} ORDER BY id LIMIT 5000", startId), new object[0]);

                // An empty page is the only way out of the loop.
                if (rows.Count == 0)
                {
                    // Done..
                    break;
                } 
                #endregion

                using (var cnn = StorageDb.NewConnection())
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = "INSERT OR REPLACE INTO filesystem_watcher(filehash, path, lastwritetimeutc) VALUES (?, ?, ?)";
                    cnn.Open();

                    cmd.Prepare();

                    using (var transaction = cnn.BeginTransaction())
                    {
                        foreach (var row in rows)
                        {
                            // Any exception for this row, such as a bad path or a timest that
                            // Convert.ToDateTime cannot parse, is logged and the row skipped, so
                            // one bad row does not stop the page.
                            try
                            {
                                var fi = new FileInfo(row["path"].ToString());
                                if (!fi.Exists)
                                {
                                    continue;
                                }
                                var ft = fi.LastWriteTime;

                                var bt = Convert.ToDateTime(row["timest"]);

                                // Example: a file written at 10:00 with timest 10:05 passes, since
                                // 10:00 <= 10:05, and is stored with the hash of its path, its
                                // full name and 10:00. A file written at 10:10 is skipped.
                                if (ft <= bt)
                                {
                                    StorageDb.ExecuteNonQuery(cmd,
                                        Hash(row["path"].ToString()),
                                        fi.FullName,
                                        ft);
                                }
                            }
                            catch (Exception ex)
                            {
                                Program.Log.Error(ex, "Adding {0}", row["path"]);
                            }
                        }

                        transaction.Commit();
                    }
                }
                Program.Log.Debug("SQLite: Copied {0} paths", rows.Count);
            }
        }

        /// <summary>
        /// Rewrites each completed_backups row so that hash and path both hold its orig_path. It
        /// also creates one zero-length file named orig_path plus ".db" in the common application
        /// data folder for each row read.
        /// </summary>
        private void SqliteCacheFilesToFile()
        {
            StorageDb.ExecuteNonQuery("DELETE FROM completed_backups WHERE id = 0 OR id = 1 OR id = 2");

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

                        var outFile = Path.Combine(
                            CommonApplicationDataFolder,
                            results[CompletedBackupSqliteStorage.SqliteTableFields.OrigPath] + "." + "db");

                        Program.Log.Debug("Creating {0}", outFile);

                        // File.Create truncates any existing file of that name to zero length;
                        // disposing the stream closes the handle.
                        using (var fs = File.Create(outFile))
                        {
                            // Make empty Sqlite file.
                        }
                    }

                    transaction.Commit();
                }
            }
        }
    }
}
