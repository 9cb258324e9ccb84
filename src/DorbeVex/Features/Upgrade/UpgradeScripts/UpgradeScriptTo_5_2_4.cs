/*
 * Upgrade step for version 5.2.4. When the storage database version is below 5.2.4, it deletes the
 * 5000 filesystem_watcher rows with the largest rowid; a table with fewer rows is emptied.
 */
using System;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_2_4
        : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_2_4(UpgradeCommandLine commandline)
            : base(commandline)
        {
        }

        protected override Version Version
        {
            get
            {
                return new Version(5, 2, 4);
            }
        }

        protected override void RunImpl()
        {
            if (StorageDbVersion() < this.Version)
            {
                StorageDb.ExecuteNonQuery("DELETE FROM filesystem_watcher WHERE rowid IN (SELECT rowid FROM filesystem_watcher ORDER BY rowid DESC LIMIT 5000)");
            }
        }
    }
}
