/*
 * Upgrade step for version 5.6. When the storage database version is below 5.6, it adds the
 * orig_path, ctime and atime columns to completed_backups. Each ALTER TABLE runs only if
 * ColumnExists reports that column missing, so a table that already has some of them gets just the
 * absent ones instead of failing on a duplicate column.
 */
using System;
using VALSAFEN.Client.Core;
using VALSAFEN.Client.Core.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_6
        : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_6(UpgradeCommandLine commandline)
            : base(commandline)
        {
        }

        protected override Version Version
        {
            get
            {
                return new Version(5, 6);
            }
        }

        protected override void RunImpl()
        {
            if (StorageDbVersion() < this.Version)
            {
                // The check uses the storage constants while the ALTER names the column literally,
                // so the two must be changed together.
                if (!StorageDb.ColumnExists(CompletedBackupSqliteStorage.SqliteTableName, CompletedBackupSqliteStorage.SqliteTableFields.OrigPath))
                {
                    StorageDb.ExecuteNonQuery("ALTER TABLE completed_backups ADD COLUMN orig_path TEXT");
                }
                if (!StorageDb.ColumnExists(CompletedBackupSqliteStorage.SqliteTableName, CompletedBackupSqliteStorage.SqliteTableFields.Ctime))
                {
                    StorageDb.ExecuteNonQuery("ALTER TABLE completed_backups ADD COLUMN ctime DATETIME");
                }
                if (!StorageDb.ColumnExists(CompletedBackupSqliteStorage.SqliteTableName, CompletedBackupSqliteStorage.SqliteTableFields.Atime))
                {
                    StorageDb.ExecuteNonQuery("ALTER TABLE completed_backups ADD COLUMN atime DATETIME");
                }
            }
        }
    }
}
