/*
 * Upgrades the storage database to 5.9 in three steps. It adds whichever of seven flag columns on
 * SourcePaths and Profiles are missing, fills empty source paths, then rewrites each profile's two
 * schedule times as local time. Source paths are filled by mapping each passthrough profile name
 * to its row Id and finding a folder for each Id from that profile's settings file. That folder is
 * then written into generated and profile rows whose Path is empty. Each column is checked before
 * it is added, so a rerun after a partial failure adds only what is still missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using VALSAFEN.Client.Core.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_9 : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_9(UpgradeCommandLine cmdLine)
            : base(cmdLine)
        {
        }

        protected override Version Version
        {
            get { return new Version("5.9"); }
        }

        protected override void RunImpl()
        {
            if (StorageDbVersion() >= Version)
            {
                return;
            }

            if (!StorageDb.ColumnExists("SourcePaths", "IsIncrementsIndefinite"))
            {
                Program.Log.Debug(UpgradeScriptFor5_9.AddColumnIsIncrementsIndefinite_SourcePaths);
                StorageDb.ExecuteNonQuery(UpgradeScriptFor5_9.AddColumnIsIncrementsIndefinite_SourcePaths);
            }
            if (!StorageDb.ColumnExists("SourcePaths", "IsOutdatedQuantities"))
            {
                Program.Log.Debug(UpgradeScriptFor5_9.AddColumnIsOutdatedQuantities_SourcePaths);
                StorageDb.ExecuteNonQuery(UpgradeScriptFor5_9.AddColumnIsOutdatedQuantities_SourcePaths);
            }
            if (!StorageDb.ColumnExists("SourcePaths", "IsNumIncrementsIndefinite"))
            {
                Program.Log.Debug(UpgradeScriptFor5_9.AddColumnIsNumIncrementsIndefinite_SourcePaths);
                StorageDb.ExecuteNonQuery(UpgradeScriptFor5_9.AddColumnIsNumIncrementsIndefinite_SourcePaths);
            }
            if (!StorageDb.ColumnExists("SourcePaths", "IsAutoIncremental"))
            {
                Program.Log.Debug(UpgradeScriptFor5_9.AddColumnIsAutoIncremental_SourcePaths);
                StorageDb.ExecuteNonQuery(UpgradeScriptFor5_9.AddColumnIsAutoIncremental_SourcePaths);
            }

            if (!StorageDb.ColumnExists("Profiles", "IsOutdatedQuantities"))
            {
                Program.Log.Debug(UpgradeScriptFor5_9.AddColumnIsOutdatedQuantities_Profiles);
                StorageDb.ExecuteNonQuery(UpgradeScriptFor5_9.AddColumnIsOutdatedQuantities_Profiles);
            }
            if (!StorageDb.ColumnExists("Profiles", "IsNumIncrementsIndefinite"))
            {
                Program.Log.Debug(UpgradeScriptFor5_9.AddColumnIsNumIncrementsIndefinite_Profiles);
                StorageDb.ExecuteNonQuery(UpgradeScriptFor5_9.AddColumnIsNumIncrementsIndefinite_Profiles);
            }
            if (!StorageDb.ColumnExists("Profiles", "IsIncrementsIndefinite"))
            {
                Program.Log.Debug(UpgradeScriptFor5_9.AddColumnIsIncrementsIndefinite_Profiles);
                StorageDb.ExecuteNonQuery(UpgradeScriptFor5_9.AddColumnIsIncrementsIndefinite_Profiles);
            }

            // Source paths are filled before the times are converted, and each of the two steps
            // handles its own errors.
            UpgradeSourcePaths();
            UpgradePassthroughSnapshotTime();
        }

        /// <summary>
        /// Each profile row is handled on its own, so a bad row is logged and the remaining rows
        /// still update.
        /// </summary>
        private void UpgradePassthroughSnapshotTime()
        {
            IReadOnlyCollection<DatabaseRow> rows = StorageDb.ExecuteQuery(UpgradeScriptFor5_9.SelectProfiles);
            foreach (DatabaseRow row in rows)
            {
                UpgradePassthroughSnapshotRow(row);
            }
        }

        private void UpgradePassthroughSnapshotRow(DatabaseRow row)
        {
            string profile = string.Empty;
            try
            {
                profile = row.As<string>("Profile");
                // ToLocalTime shifts each value by this machine's offset from UTC, treating an
                // unspecified kind as UTC; for example, 12:00 UTC becomes 14:00 on a machine at
                // UTC+2. Both values are converted before anything is written.
                DateTime nextScheduledStartDate = row.As<DateTime>("NextScheduledStartUtc").ToLocalTime();
                DateTime lastAttemptedStartDate = row.As<DateTime>("LastAttemptedStartUtc").ToLocalTime();
                StorageDb.ExecuteNonQuery(UpgradeScriptFor5_9.UpdateProfileLocalTimes, nextScheduledStartDate,
                    lastAttemptedStartDate, profile);
            }
            catch (Exception ex)
            {
                // profile is still empty here when reading the Profile column itself failed.
                Program.Log.Error(ex, UpgradeScriptFor5_9.ConvertScheduleUtcToLocalTimeFailure, profile);
            }
        }

        /// <summary>
        /// The whole pass shares one try. ToDictionary throws on two rows with the same Profile,
        /// doc.Load throws on a settings file that is not valid XML, and a column read error in a
        /// generated row escapes UpgradeGeneratedSourcePathRow. Any of these is logged once and
        /// ends the pass, leaving the remaining rows unchanged.
        /// </summary>
        private void UpgradeSourcePaths()
        {
            try
            {
                IReadOnlyCollection<DatabaseRow> rows = StorageDb.ExecuteQuery(UpgradeScriptFor5_9.SelectPassthroughSourcePaths);
                Dictionary<string, long> profiles =
                    rows.ToDictionary(k => k.As<string>("Profile"), v => v.As<long>("Id"));
                // Maps row Id to folder. Ids whose settings file had no Path element are absent,
                // and their rows are skipped below.
                Dictionary<long, string> snapshotFolders = GetSnapshotFolders(profiles);
                rows = StorageDb.ExecuteQuery(UpgradeScriptFor5_9.SelectGeneratedSourcePaths);
                foreach (DatabaseRow row in rows)
                {
                    UpgradeGeneratedSourcePathRow(row, snapshotFolders);
                }
                // The schedule-time step runs this same query; here only the Id, Profile and Path
                // columns are read.
                rows = StorageDb.ExecuteQuery(UpgradeScriptFor5_9.SelectProfiles);
                foreach (DatabaseRow row in rows)
                {
                    UpgradePassthroughSourcePathRow(row, snapshotFolders);
                }
            }
            catch (Exception ex)
            {
                Program.Log.Error(UpgradeScriptFor5_9.FetchSourcePathRowsFailure, ex);
            }
        }

        /// <summary>
        /// Fills Path only when it is empty and a folder is known for this Id. Any error is logged
        /// for that row, and the loop continues.
        /// </summary>
        private void UpgradePassthroughSourcePathRow(
            DatabaseRow row, Dictionary<long, string> foldersOfStorageDbs)
        {
            try
            {
                long nRowId = row.As<long>("Id");
                string strFormerClientId = row.As<string>("Profile");
                string strPath = row.As<string>("Path");
                if (!string.IsNullOrEmpty(strPath))
                {
                    return;
                }
                if (!foldersOfStorageDbs.ContainsKey(nRowId))
                {
                    return;
                }
                StorageDb.ExecuteNonQuery(UpgradeScriptFor5_9.UpdateSourcePath, new object[]
                {
                    foldersOfStorageDbs[nRowId],
                    nRowId,
                    strFormerClientId
                });
            }
            catch (Exception ex)
            {
                Program.Log.Error("Failed to update passthrough source path. {0}", ex);
            }
        }

        /// <summary>
        /// Works like UpgradePassthroughSourcePathRow but also passes StoreKey. Its column reads
        /// sit outside the try, so a read failure stops the whole pass in UpgradeSourcePaths
        /// instead of only this row.
        /// </summary>
        private void UpgradeGeneratedSourcePathRow(
            DatabaseRow row, Dictionary<long, string> foldersOfStorageDbs)
        {
            long nRowId = row.As<long>("Id");
            string storeKey = row.As<string>("StoreKey");
            string strFormerClientId = row.As<string>("Profile");
            string strPath;
            // Here the folder lookup comes before Path is read, the reverse of the passthrough
            // version.
            if (!foldersOfStorageDbs.ContainsKey(nRowId))
            {
                return;
            }
            strPath = row.As<string>("Path");
            if (!string.IsNullOrEmpty(strPath))
            {
                return;
            }
            try
            {
                StorageDb.ExecuteNonQuery(UpgradeScriptFor5_9.UpdateGeneratedSourcePath, new object[]
                {
                    foldersOfStorageDbs[nRowId],
                    nRowId,
                    storeKey,
                    strFormerClientId
                });
            }
            catch (Exception ex)
            {
                Program.Log.Error("Failed to update generated source path. {0}", ex);
            }
        }

        /// <summary>
        ///     This function will return a dictionary keyed on source_paths table Id, where value
        ///     is the string path of the StorageDb with fullpath.
        /// </summary>
        /// <param name="profiles">Dictionary with profiles as key and source_paths.Id as value.</param>
        /// <returns>A dictionary where "source_paths.Id" is key and "StorageDb with fullpath" is value.</returns>
        private Dictionary<long, string> GetSnapshotFolders(Dictionary<string, long> profiles)
        {
            // A profile whose settings file exists but has no Path element is left out of the
            // result, while a profile with no settings file at all maps to the temp folder.
            Dictionary<long, string> folders = new Dictionary<long, string>();
            foreach (KeyValuePair<string, long> pair in profiles)
            {
                // The profile's settings file in the data folder, for example
                // C:\Data\ plus profile plus settings.db.
                string sqliteFile = Path.Combine(CommonApplicationDataFolder, string.Format(
                    "{0}settings.db", pair.Key));
                if (File.Exists(sqliteFile))
                {
                    XmlDocument doc = new XmlDocument();
                    // With no resolver set, external references inside the file are not fetched
                    // while it loads.
                    doc.XmlResolver = null;
                    doc.Load(sqliteFile);
                    // //Path selects the first Path element anywhere in the document, in document
                    // order.
                    XmlNode folderNode = doc.DocumentElement.SelectSingleNode("//Path");
                    if (folderNode == null)
                    {
                        continue;
                    }
                    // Add throws if two profiles carry the same Id, which ends the pass through
                    // the catch in UpgradeSourcePaths.
                    folders.Add(pair.Value, folderNode.InnerText);
                }
                else
                {
                    folders.Add(pair.Value, Path.GetTempPath());
                }
            }
            return folders;
        }
    }
}
