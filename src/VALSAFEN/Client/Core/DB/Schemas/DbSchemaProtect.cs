/*
 * Converts protected-file data from an older layout to a split folder/file layout in SQLite, and
 * supplies the schema script for the protected tables and the SaveDirs table. ConvertProtectedData
 * first asks IsFilePathColumnSplitted whether conversion already happened. If not, it renames the
 * old ProtectedFiles table and builds fresh tables with NewProtectedTablesSql. It then copies
 * every old row inside one transaction, giving each distinct folder an id and skipping repeated
 * folder/file pairs. Last, it drops the old table, calls Generate for version 7.2.0 and vacuums.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using VALSAFEN.Client.Core.DB.Repositories.Protect.Items;
using VALSAFEN.Operations;
using VALSAFEN.SharedContext.Logging;

namespace VALSAFEN.Client.Core.DB.Schemas
{
    /// <summary> VALSAFEN.Client.Core.DB.Schemas.DbSchemaProtect </summary>
    public class DbSchemaProtect : DbSchema
    {
        public DbSchemaProtect()
        {

        }

        /// <summary>
        /// Table creation comes before IndexesSql within the script, and every statement uses IF
        /// NOT EXISTS, so the whole script can run again on an existing database without error.
        /// </summary>
        protected override string Sql => NewProtectedTablesSql() + IndexesSql + @"

CREATE TABLE IF NOT EXISTS `SaveDirs` (
  `SD_rawid` INTEGER NOT NULL PRIMARY KEY ASC,
  `DirPath` TEXT NOT NULL,
  `Active` INTEGER NOT NULL,
  `LongTermDateUtc` INT8
);
CREATE UNIQUE INDEX IF NOT EXISTS SaveDirs_DirPath_IX ON SaveDirs ( DirPath );
";
        public static string IndexesSql
        {
            get
            {
                return @"
CREATE INDEX IF NOT EXISTS ProtectedFiles_ProtectedFolders_IX ON ProtectedFiles (ProtectedFolders_rawid);
CREATE INDEX IF NOT EXISTS ProtectedFolders_FolderPath_IX ON ProtectedFolders (FolderPath);
";
            }
        }

        /// <summary>
        /// The parameters let callers build these tables under other names; each name is placed
        /// inside backquotes in the SQL, and the guards below reject null or empty names. Each file
        /// row points at its folder through ProtectedFolders_rawid, which holds that folder's
        /// PF_rawid, but the link is not declared as a foreign key.
        /// </summary>
        public static string NewProtectedTablesSql([NotNull] string protectedFoldersTableName = Schema.ProtectedFolders, [NotNull] string protectedFilesTableName = Schema.ProtectedFiles)
        {
            Guard.AgainstNullOrEmpty(protectedFilesTableName, nameof(protectedFilesTableName));
            Guard.AgainstNullOrEmpty(protectedFoldersTableName, nameof(protectedFoldersTableName));

            string sql = $@"CREATE TABLE IF NOT EXISTS `{protectedFoldersTableName}` (
  `PF_rawid`   INTEGER NOT NULL PRIMARY KEY ASC,
  `FolderPath` TEXT NOT NULL );
"

 + $@"
CREATE TABLE IF NOT EXISTS `{protectedFilesTableName}` (
  `PF_rawid` integer NOT NULL PRIMARY KEY ASC,
  `ProtectedFolders_rawid` int4 NOT NULL,
  `FileName` TEXT NOT NULL,
  `Encrypted` INTEGER NOT NULL,
  `DataSize` INTEGER NOT NULL,
  `DataDateModifyUtc` INTEGER,
  `DataPartsCount` INTEGER,
  `EncryptedData` BLOB,
  `EncryptedDoublePasswordHash` BLOB,
  `KeyNonceSign` BLOB,
  `NoSign` INTEGER
);
";

            return sql;
        }

        public void ConvertProtectedData([NotNull] IDatabase db, [NotNull] ILog log)
        {
            using (var op = this.Operation($"{nameof(DbSchemaProtect)}.{nameof(ConvertProtectedData)}()"))
            {
                // Progress messages inside the row loop go through this throttler, built with a
                // one-second span.
                var throttler = new ExecutionThrottler(TimeSpan.FromSeconds(1));

                Guard.AgainstNull(db, nameof(db));
                Guard.AgainstNull(log, nameof(log));

                // Returns early when the table named by Schema.ProtectedFiles already reports the
                // Schema.FolderPath column, so an already converted database is left unchanged.
                if (IsFilePathColumnSplitted(db))
                    return;

                // Maps each folder path to the id inserted for it; ids start at 1 and rise by one
                // per new folder.
                var dirPathToDirIdMap = new Dictionary<string, int>();
                // Keys of the form "dirId>FileName" for every file row already copied, used to
                // drop repeats.
                var pfsBuffer = new HashSet<string>();
                var filteredPfs = new List<string>();

                var dirIndex = 1;

                using (var conn = db.NewConnection())
                {
                    conn.Open();

                    op.Info("Converting Protected data. Backup databases and don't interrupt this operation!");

                    using (var cmd = conn.CreateCommand())
                    {
                        // Renaming frees the ProtectedFiles name for the new table while the old
                        // rows stay readable as _ProtectedFiles; these two statements run before
                        // the transaction below begins.
                        cmd.CommandText = "ALTER TABLE ProtectedFiles RENAME TO _ProtectedFiles;";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = NewProtectedTablesSql();
                        cmd.ExecuteNonQuery();
                    }

                    op.Info("Convert older version to new one");

                    using (var tr = conn.BeginTransaction())
                    {
                        long totalPfsCount;

                        using (var fixCmd = conn.CreateCommand())
                        {
                            // The total is used only in the progress messages.
                            fixCmd.CommandText = "SELECT COUNT(0) FROM _ProtectedFiles";
                            totalPfsCount = (long) fixCmd.ExecuteScalar();
                        }

                        using (var selectOldPfCmd = conn.CreateCommand())
                        using (var insertFolderCmd = conn.CreateCommand())
                        using (var insertPfCmd = conn.CreateCommand())
                        {
                            selectOldPfCmd.CommandText = @"
SELECT PF_rawid, FileName, Encrypted, DataSize, DataDateModifyUtc, DataPartsCount, EncryptedData, EncryptedDoublePasswordHash, KeyNonceSign, NoSign
FROM _ProtectedFiles
";

                            // The folder id is inserted explicitly so the value stored in
                            // dirPathToDirIdMap matches the row's PF_rawid.
                            insertFolderCmd.CommandText = $"INSERT INTO {Schema.ProtectedFolders} VALUES(?, ?)";

                            // PF_rawid is left out, so SQLite assigns new ids to the copied file
                            // rows.
                            insertPfCmd.CommandText = $@"INSERT INTO {Schema.ProtectedFiles}
(ProtectedFolders_rawid, FileName, Encrypted, DataSize, DataDateModifyUtc, DataPartsCount, EncryptedData, EncryptedDoublePasswordHash, KeyNonceSign, NoSign)
VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

                            var pfIndex = 0;

                            using (var reader = selectOldPfCmd.ExecuteReader())
                                while (reader.Read())
                                {
                                    // The old FileName column is read as a combined path and split
                                    // into the FolderPath and FileName parts used below.
                                    var oldPath = new FileAndFolder(reader["FileName"].ToString(), true);

                                    int dirId;
                                    string dirPathFileName;
                                    // A repeat is possible only in a folder already seen, because
                                    // a new folder gets a fresh id that no buffered key can share.
                                    // Example: the rows A/x, A/y, B/x, A/x give keys 1>x, 1>y and
                                    // 2>x, and the fourth row hits 1>x, so it is counted in
                                    // filteredPfs and not inserted.
                                    if (dirPathToDirIdMap.TryGetValue(oldPath.FolderPath, out dirId))
                                    {
                                        dirPathFileName = dirId + ">" + oldPath.FileName;

                                        if (pfsBuffer.Contains(dirPathFileName))
                                        {
                                            filteredPfs.Add(oldPath.FolderPath + oldPath.FileName);

                                            throttler.Execute(() => op.Info("Converted {0} PFs, reads {1}; Folders {2}, filtered {3}",
                                                                            pfIndex, totalPfsCount, dirPathToDirIdMap.Count, filteredPfs.Count));
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // Each new folder gets the next id and its
                                        // ProtectedFolders row at once, before any file row that
                                        // refers to it.
                                        dirId = dirIndex++;

                                        dirPathToDirIdMap.Add(oldPath.FolderPath, dirId);

                                        db.ExecuteNonQuery(insertFolderCmd, dirId, oldPath.FolderPath);

                                        dirPathFileName = dirId + ">" + oldPath.FileName;
                                    }

                                    pfsBuffer.Add(dirPathFileName);

                                    var cmdParams = new object[]
                                        {
                                            dirId,
                                            oldPath.FileName,
                                            reader["Encrypted"],
                                            reader["DataSize"],
                                            reader["DataDateModifyUtc"],
                                            reader["DataPartsCount"],
                                            reader["EncryptedData"],
                                            reader["EncryptedDoublePasswordHash"],
                                            reader["KeyNonceSign"],
                                            reader["NoSign"]
                                        };

                                    // pfIndex grows by the value ExecuteNonQuery returns for the
                                    // insert, not by one per row read, so the log shows inserted
                                    // rows against totalPfsCount.
                                    pfIndex += db.ExecuteNonQuery(insertPfCmd, cmdParams);

                                    throttler.Execute(() => op.Info("Converted {0} PFs, reads {1}; Folders {2}, filtered {3}",
                                                                    pfIndex, totalPfsCount, dirPathToDirIdMap.Count, filteredPfs.Count));
                                }
                        }

                        op.Info("Drop old PF table");

                        using (var cmd = conn.CreateCommand())
                        {
                            // Dropping the old table inside the transaction means the drop and all
                            // inserts are committed together at the next Commit.
                            cmd.CommandText = "DROP TABLE _ProtectedFiles";
                            cmd.ExecuteNonQuery();
                        }

                        op.Info("Finalize converting old PF to new PF");

                        tr.Commit();
                    }


                    op.Info("Create indexes");

                    // Runs after the commit and is logged as index creation for the converted
                    // tables.
                    Generate(db, new Version(7, 2, 0));
                    

                    op.Info("Vacuum database");

                    conn.VacuumIfNeed();
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Reports only whether ColumnExists finds the column; the database is not changed.
        /// </summary>
        public bool IsFilePathColumnSplitted([NotNull] IDatabase db)
        {
            Guard.AgainstNull(db, nameof(db));

            var exists = db.ColumnExists(Schema.ProtectedFiles, Schema.FolderPath);

            return exists;
        }
    }
}
