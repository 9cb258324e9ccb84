/*
 * When the storage database is below 5.17, adds P_SHOW_ENDPOINTS_IN_TASKBAR to BACKUP_POLICY in
 * its own transaction. After that connection is closed, it loads each device's user settings and
 * clears the folder paths that contain a fixed text.
 */
using System;
using System.Data;
using System.Linq;

using DorbeVex.Common.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    using DorbeVex.Features.Upgrade.Settings;

    internal class UpgradeScriptTo_5_17 : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_17(UpgradeCommandLine args)
            : base(args)
        {
        }
        
        protected override Version Version
        {
            get
            {
                return new Version(5, 17);
            }
        }

        protected override void RunImpl()
        {
            if (this.StorageDbVersion() < this.Version)
            {
                using (var connection = this.StorageDb.NewConnection())
                {
                    connection.Open();
                    this.UpgradeScriptTo_5_17_ProgressViewOption(connection);
                }

                this.UpgradeScriptTo_5_17_ClearProductFolderSettings();
            }

        }

        /// <summary>
        /// Loads each device's UserSettings by C_UUID and blanks FolderLocalBackup, FolderRecovery
        /// and FolderTemp when their lowercase form contains the checked text. Settings are saved
        /// only if at least one path changed.
        /// </summary>
        private void UpgradeScriptTo_5_17_ClearProductFolderSettings()
        {
            var devices = this.StorageDb.ExecuteQuery("SELECT C_UUID FROM DEVICE");
            // Set before any Load call in the loop, so every device's settings are read from this
            // script's data folder.
            UserSettings.CommonApplicationDataFolder = this.CommonApplicationDataFolder;
            foreach (var device in devices)
            {
                string deviceUuid = device["C_UUID"].ToString();
                UserSettings userSettings = UserSettings.Load(deviceUuid);

                bool isModified = false;

                // ToLower makes the match ignore case. Null and empty paths are skipped.
                if (!string.IsNullOrEmpty(userSettings.FolderLocalBackup) && userSettings.FolderLocalBackup.ToLower().Contains("dorbevex"))
                {
                    userSettings.FolderLocalBackup = string.Empty;
                    isModified = true;
                }

                if (!string.IsNullOrEmpty(userSettings.FolderRecovery) && userSettings.FolderRecovery.ToLower().Contains("dorbevex"))
                {
                    userSettings.FolderRecovery = string.Empty;
                    isModified = true;
                }

                if (!string.IsNullOrEmpty(userSettings.FolderTemp) && userSettings.FolderTemp.ToLower().Contains("dorbevex"))
                {
                    userSettings.FolderTemp = string.Empty;
                    isModified = true;
                }

                if (isModified)
                {
                    userSettings.Save(deviceUuid);
                }
            }
        }

        private void UpgradeScriptTo_5_17_ProgressViewOption(IDbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                using (var transaction = connection.BeginTransaction())
                {
                    Program.Log.Debug("Adding [BACKUP_POLICY].P_SHOW_ENDPOINTS_IN_TASKBAR");
                    this.UpgradeScriptTo_5_17_AddTaskbarShowEndPointOption(command);
                    Program.Log.Debug("done");

                    transaction.Commit();
                }
            }
        }

        private void UpgradeScriptTo_5_17_AddTaskbarShowEndPointOption(IDbCommand command)
        {
            // Existing rows get 0. The ALTER is skipped when the column is already present.
            command.CommandText = @"ALTER TABLE [BACKUP_POLICY] ADD COLUMN [P_SHOW_ENDPOINTS_IN_TASKBAR] INTEGER NOT NULL DEFAULT 0";
            if (!this.StorageDb.ColumnExists("BACKUP_POLICY", "P_SHOW_ENDPOINTS_IN_TASKBAR"))
            {
                Program.Log.Debug(command.CommandText);
                command.ExecuteNonQuery();
            }
            else
            {
                Program.Log.Debug("[BACKUP_POLICY] has already P_SHOW_ENDPOINTS_IN_TASKBAR");
            }
        }
    }
}
