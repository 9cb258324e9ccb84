/*
 * Brings the MdbConfig database and the scheduler file to version 4.9 in three steps, run in order
 * by RunImpl. The first is a SQL batch that adds catalog snapshot columns and rebuilds the
 * viewDrives view. The second encrypts each non-null backup run name stored in TRunAtStartBackup.
 * The third converts LANScheduler3.sqlite from the Config4_8 format into a Config4_9 XML file
 * written at the same path. The file step stops with a warning when the file is missing or cannot
 * be read as Config4_8, so the two database steps still apply in that case.
 */
#region
using System;
using System.IO;
using System.Linq;
using VALSAFEN.Client.Core.DB;
using DorbeVex.Common;
using VALSAFEN.SharedEverywhere;

#endregion

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    class UpgradeScriptTo_4_9 : UpgradeScript
    {
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public UpgradeScriptTo_4_9(UpgradeCommandLine aCmdLine) : base (aCmdLine)
        {
        }
        #endregion
        #region The version
        protected override Version Version => new Version(4, 9);
        #endregion
        #region Mdb Config

        /// <summary>
        /// The main
        /// </summary>
        protected override void RunImpl()
        {
            MdbConfig.ExecuteNonQuery(UpgradeScriptMdbConfig());

            UpgradeEncryptStringTo_6_5_2();

            UpgradeConfigFile();
        }

        /// <summary>
        /// Execute in the mdbConfig the different update
        /// </summary>
        private string[] UpgradeScriptMdbConfig()
        {
            // Adds the three snapshot columns to both TCatalog and TDevice, so existing rows get 0
            // or '' from the defaults. viewDrives is removed both as a view and as a table, so
            // CREATE VIEW finds the name free whichever kind it was. The new view splits a drive
            // label at its first '::'. For 'P1::Data', instr gives 3, so Label is substr from
            // position 5, 'Data', and idperimeter is substr(label,0,3), which SQLite returns as
            // 'P1'. A label with no '::' keeps its text and gets an empty idperimeter.
            var sqlCommand = new[]
                {
                    "DROP VIEW IF EXISTS viewVersion;",
                    "DROP TABLE IF EXISTS 'version';",
                    "DROP VIEW IF EXISTS viewTServerAndMachineInformation;",
					"DROP TABLE IF EXISTS 'RightsTable';",
                    "ALTER TABLE TCatalog ADD COLUMN 'BCatalogSnapshot' INTEGER DEFAULT 0;",
                    "ALTER TABLE TCatalog ADD COLUMN 'FCatalogSnapshot' TEXT DEFAULT '';",
                    "ALTER TABLE TCatalog ADD COLUMN 'FCatalogSnapshotSignature' TEXT DEFAULT '';",
                    "ALTER TABLE TDevice ADD COLUMN 'BCatalogSnapshot' INTEGER DEFAULT 0;",
                    "ALTER TABLE TDevice ADD COLUMN 'FCatalogSnapshot' TEXT DEFAULT '';",
                    "ALTER TABLE TDevice ADD COLUMN 'FCatalogSnapshotSignature' TEXT DEFAULT '';",
					"DROP VIEW IF EXISTS viewDrives;",
                    "UPDATE TMachine SET RRights = 0;",
                    @"DROP TABLE IF EXISTS 'viewDrives';
					",
                    @"CREATE VIEW viewDrives AS  SELECT  idDrive, case when instr(label,'::')>0 then substr(label,instr(label,'::')+2) else label end as Label, case when instr(label,'::')>0 then substr(label,0,instr(label,'::')) else '' end as idperimeter,Description,Type,Status,Filesystem,DriveLeft,FileSize1024pElmt,FileSize1024uElmt,FileSizeUnknown1024L1024u,FileSizeUnknownKnown1024L,FileSizeUnknownKnown1024u, RemainingSize1024p, RemainingSize1024u,RemainingSizeUnknown1024,RemainingSizePercentage,NetWork,idMachine  FROM 'TDrive'
					"
                };
            return sqlCommand;
        }
        #endregion
        #region The config file

        /// <summary>
        /// Convert the configuration file to the new format
        /// </summary>
        private void UpgradeConfigFile()
        {
            var configFilePath = Path.Combine(CommonApplicationDataFolder, "LANScheduler3.sqlite");
            if (!File.Exists(configFilePath))
            {
                Program.Log.Warn(string.Format("{0} does not exist", configFilePath));
                return;
            }

            Program.Log.Debug("Upgrading the configuration file");
            // A null result from GetConfigFromFile counts as an invalid file: the step ends with a
            // warning and leaves the file as it was.
            var oldConfig = Config4_8.GetConfigFromFile(configFilePath);
            if (oldConfig == null)
            {
                Program.Log.Warn(string.Format("{0} is not a valid configuration file", configFilePath));
                return;
            }

            // Write the new version of the config file
            var newConfig = new Config4_9();
            // The old values are carried into a fresh Config4_9, which is then marked as a first
            // launch. It is written as XML over the same path, replacing the old file's contents.
            oldConfig.AssignToNewConfig(newConfig);
            newConfig.IsFirstLaunch = true;
            newConfig.SaveToXmlFile(configFilePath);
        }

        #endregion
        #region Ciphering the mdb_config to v6.5.2
        /// <summary>
        /// Encrypt the backup run names
        /// </summary>
        private void UpgradeEncryptStringTo_6_5_2()
        {
            // Each TRunAtStartBackup row gets its BackupRunName replaced by the encrypted text,
            // and the UPDATE is keyed on that row's idMachine.
            Program.Log.Debug("Encrypting \"BackupRunName\" from \"TRunAtStartBackup\"");

            // Get the result
            var results = MdbConfig.ExecuteQuery("SELECT BackupRunName,idMachine From TRunAtStartBackup");

            // Loop the result
            foreach (var result in results)
            {
                // Get the Value
                var idMachine = result.As<int>("idMachine");
                // A NULL BackupRunName stays NULL; Encrypt would throw on it.
                var backupRunName = result.As<string>("BackupRunName");

                // Update the row
                MdbConfig.ExecuteNonQuery("UPDATE TRunAtStartBackup SET BackupRunName=? WHERE idMachine=?",
                    backupRunName == null ? null : StringEncryption.Encrypt(backupRunName,null), idMachine);
            }

            // Debug information
            Program.Log.Debug("\"BackupRunName\" from \"TRunAtStartBackup\" successfully updated");
        }
        #endregion
    }
}
