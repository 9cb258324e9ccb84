#region
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using VALSAFEN.Client.Core.DB;
using VALSAFEN.SharedEverywhere;
using DorbeVex.Common;
using DorbeVex.Common.DB;
using DorbeVex.Features.Upgrade.Hash;
#endregion

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    #region The classse

    /// <summary>
    /// Base for upgrade steps that also need the SQLite storage database; the storage file is
    /// opened lazily and the old-folder file list is gathered once per instance.
    /// </summary>
    internal abstract class UpgradeScriptSqlite : UpgradeScript
    {
        #region Common variable
        /// <summary>
        /// Filled on the first call to GetFilesToUpgrade and reused afterwards, so the move
        /// pass and the delete pass in Run see the same list of files.
        /// </summary>
        private List<string> mFilesToUpgrade;

        /// <summary>
        /// Volatile so the double-checked lock in StorageDb never hands out a reference before it
        /// is fully assigned.
        /// </summary>
        private volatile IDatabase mStorageDb;

        private readonly object mSyncRootStorageDB = new object();
        #endregion
        #region Constructor - Destructor
        protected UpgradeScriptSqlite(UpgradeCommandLine aCmdLine) : base(aCmdLine)
        {
        }
        #endregion
        #region The run functions
        #region The run
        private static readonly BuzHash32 smBuzHash32 = new BuzHash32();

        /// <summary>
        /// A step also runs when the base check says no, as long as the storage database still
        /// records an older version than this step's.
        /// </summary>
        protected override bool CanRun()
        {
            return base.CanRun() || StorageDbVersion() < Version;
        }

        /// <summary>
        /// Order matters: old files are moved into the new folder, then RunImpl runs, then the old
        /// files are deleted, and only then is the storage version stamped. Stamping earlier would
        /// make CanRun skip this step on the next run.
        /// </summary>
        public override void Run()
        {
            if (!CanRun())
            {
                Program.Log.Info("We cannot upgrade from {PreviousProductName} to v{Version}", PreviousProductName, Version);
                return;
            }

            Program.Log.Debug("Upgrading to v{Version}", Version);

            var productNameChanged = ProductNameChanged();

            // Do we have information from Previous Version which have to be transfer
            if (productNameChanged)
            {
                // The move target lives in this folder, so it has to exist before any file is
                // moved into it.
                if (!Directory.Exists(CommonApplicationDataFolder))
                    Directory.CreateDirectory(CommonApplicationDataFolder);

                // Success then copy the info from the different path
                foreach (var previousFile in GetFilesToUpgrade())
                    UpgradeConfigurationFileToNewFolder(previousFile, Path.Combine(CommonApplicationDataFolder, Path.GetFileName(previousFile)));
            }

            // Do we have to upgrade the storage database
            Program.Log.Debug("Storage database version: {Storage_db_version} (v{Version})", StorageDbVersion(), Version);

            // Runs whether or not files were carried over, so schema changes still apply when the
            // product name did not change.
            RunImpl();

            // Only files that were left behind are deleted here; files that were moved are already
            // gone, and DeleteFile returns at once for a missing file.
            if (productNameChanged)
            {
                // delete the old files from previous version
                foreach (var file in GetFilesToUpgrade())
                    DeleteFile(file);
            }

            // Read again after RunImpl, because RunImpl may have written to the storage database.
            if (StorageDbVersion() < Version)
            {
                // update the new version of the db
                var databaseVersion = Version.ToString();
                Program.Log.Debug("Updating storage database to v{Version}", databaseVersion);
                StorageDb.ExecuteNonQuery("UPDATE TVersion SET Version = ?", databaseVersion);
                System.Threading.Thread.Sleep(1000);
            }

            Program.Log.Debug("UpgradeScriptTo_v{Version}.Run...Done!", Version);
        }


        #endregion
        // === MDB CONFIG ===
        #region String Props
        protected override string PreviousProductName
        {
            get
            {
                // For LANBackup, versions below 6.3.2, and versions from 6.4.0 up to but not
                // including 6.5.2, are treated as coming from "LCD". For example, 6.4.5 maps to
                // "LCD" and 6.3.5 does not.
                return CurrentProductName.Equals("LANBackup", StringComparison.OrdinalIgnoreCase) && (cmdLine.Version < new Version(6, 3, 2) || (cmdLine.Version >= new Version(6, 4, 0) && cmdLine.Version < new Version(6, 5, 2))) ? @"LCD" : base.PreviousProductName;
            }
        }
        #endregion
        #region Generic
        /// <summary>
        /// Whether the product name changed, so that the previous product's files have to be
        /// carried over
        /// </summary>
        private bool ProductNameChanged()
        {
            // Same product, there is nothing to carry over
            if (PreviousProductName.Equals(CurrentProductName, StringComparison.OrdinalIgnoreCase))
                return false;
            // Any difference in product name, ignoring case, means old data has to be carried over
            // from the previous product's folder.
            return true;
        }

        /// <summary>
        /// Returns the files at the top level of the chosen old folder; subfolders are not
        /// included. It returns an empty array when no folder is found or the lookup throws.
        /// </summary>
        private string[] GetFilesToUpgrade()
        {
            if (mFilesToUpgrade == null)
            {
                mFilesToUpgrade = new List<string>();

                var previousFolder = string.Empty;
                try
                {
                    // GetPreviousProductFolder may throw, for example when the ProgramData root
                    // cannot be listed. The catch leaves the cached list empty, and it stays empty
                    // for the rest of this instance.
                    previousFolder = GetPreviousProductFolder();

                    // Ensure the folder exists
                    if (!string.IsNullOrEmpty(previousFolder))
                        mFilesToUpgrade.AddRange(Directory.GetFiles(previousFolder));
                }
                catch (Exception ex)
                {
                    Program.Log.Error("Directory {PreviousFolder} is clean up - {PreviousProductName} does not exist - {Message}", previousFolder, PreviousProductName, ex.Message);
                }
            }

            return mFilesToUpgrade.ToArray();
        }

        /// <summary>
        /// Looks for a folder named PreviousProductName directly under ProgramData and one level
        /// below it, then returns the one created most recently, or null if none is found.
        /// </summary>
        private string GetPreviousProductFolder()
        {
            // get Commun data directory for the computer
            var directory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // create a list of the directories to check
            // add the one supposed to be in C:\ProgramData\
            var listOfDirToCheck = new List<string>();
            // The name is used as a search pattern, so wildcard characters in PreviousProductName
            // would match other folders too.
            listOfDirToCheck.AddRange(Directory.GetDirectories(directory, PreviousProductName, SearchOption.TopDirectoryOnly));

            // add the ones one level deeper (probably on other disks)
            // Added security here since some are not accessible
            var listDeepDirectories = Directory.GetDirectories(directory);
            foreach (var listDeepDirectory in listDeepDirectories)
            {
                try
                {
                    // Some subfolders deny access; each failure is logged and skipped so one such
                    // folder does not stop the search.
                    listOfDirToCheck.AddRange(Directory.GetDirectories(listDeepDirectory, PreviousProductName, SearchOption.TopDirectoryOnly));
                }
                catch (Exception ex)
                {
                    Program.Log.Warn(ex.Message);
                }
            }

            // remove the ones in drives, but not in this computer
            var localDirectories = new List<string>(listOfDirToCheck);
            foreach (var dir in listOfDirToCheck)
            {
                var theDirInfo = new DirectoryInfo(dir);
                // Drops candidates whose parent has both the System and ReparsePoint attributes,
                // such as junctions and mount points.
                if (theDirInfo.Parent != null && ((theDirInfo.Parent.Attributes & FileAttributes.System) == FileAttributes.System && (theDirInfo.Parent.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint))
                    localDirectories.Remove(dir);
            }

            // When several candidates remain, the one with the latest creation time wins.
            var lastDir = localDirectories.Count > 0 ? localDirectories.OrderBy(p => new DirectoryInfo(p).CreationTimeUtc).Last() : null;
            return lastDir;
        }

        private static void DeleteFile(string aFile)
        {
            // Does the file exist
            if (!File.Exists(aFile))
                return;

            // Trace debug
            Program.Log.Debug("DeleteDirectoriesToUpgrade: {Old_path}", aFile);

            // Remove flags
            try
            {
                // Clears read-only and similar flags first, because File.Delete fails on a
                // read-only file.
                File.SetAttributes(aFile, FileAttributes.Normal);
            }
            catch (Exception ex)
            {
                Program.Log.Error("File {Old_path} set attribute failed: {Message}", aFile, ex.Message);
            }

            try
            {
                // Remove the file
                File.Delete(aFile);
            }
            catch (Exception ex)
            {
                Program.Log.Error("Directory {Old_path} deletion failed: {Message}", aFile, ex.Message);
            }
        }

        /// <summary>
        /// Move the file to the new directory
        /// </summary>
        /// <param name="aOldFile">The old file</param>
        /// <param name="aNewFile">And we move it to</param>
        private static void UpgradeConfigurationFileToNewFolder(string aOldFile, string aNewFile)
        {
            // Does it exist
            if (!File.Exists(aOldFile))
                return;

            // Trace debug
            Program.Log.Debug("UpgradeConfigurationFileToNewFolder: {Old_path} to {New_path}", aOldFile, aNewFile);

            // File.Move throws if the target already exists, so any existing target is deleted
            // first.
            try
            {
                // Is there already a configuration file, if so remove it
                if (File.Exists(aNewFile))
                    DeleteFile(aNewFile);

                // Move the file
                File.Move(aOldFile, aNewFile);
            }
            catch (Exception ex)
            {
                Program.Log.Error(ex);
            }
        }
        #endregion
        // === SQLite ===
        #region Storage
        protected IDatabase StorageDb
        {
            get
            {
                // Double-checked locking, so only one thread creates the database and only once.
                if (mStorageDb == null)
                {
                    lock (mSyncRootStorageDB)
                    {
                        if (mStorageDb == null)
                            mStorageDb = NewSqliteDatabase(Path.Combine(CommonApplicationDataFolder, @"LANBackup5.sqlite"), SStorageDBSchema_5_1.Sql);
                    }
                }

                return mStorageDb;
            }
        }

        protected Version StorageDbVersion()
        {
            // An empty or missing version string is read as 0.0, which makes every step count as
            // pending.
            var version = StorageDb.ExecuteScalar<string>("SELECT Version FROM TVersion");
            var currentVersion = !string.IsNullOrEmpty(version) ? new Version(version) : new Version();
            return currentVersion;
        }

        protected bool IsNewDatabase { get; set; } = false;

        /// <summary>
        /// Schema of a backup plan's watcher database: the last write time of each watched path.
        /// </summary>
        protected const string PluginsWatcherSchema = "CREATE TABLE IF NOT EXISTS filesystem_watcher (path TEXT NOT NULL PRIMARY KEY, lastwritetimeutc DATETIME NOT NULL);";
        #endregion
        #region Utilities
        protected Database NewSqliteDatabase(string _aFileSqlite, string _sqlSchema)
        {
            // Checks whether the file exists before the first statement is run, so a missing file
            // is recognised as a new database and gets the schema.
            var newDatabase = new Database(new SqliteDatabaseAdapter(_aFileSqlite)) { Log = Program.Log };

            // Create the database
            if (!File.Exists(_aFileSqlite))
            {
                Program.Log.Debug("It's a new database - {db}", _aFileSqlite);
                if (!Directory.Exists(CommonApplicationDataFolder))
                    Directory.CreateDirectory(CommonApplicationDataFolder);
                // The schema script is run only when the file did not exist beforehand.
                newDatabase.ExecuteNonQuery(_sqlSchema);
                // Stays true for the rest of the instance; UpgradeScriptTo_5_1 uses it to force
                // the data transfer.
                IsNewDatabase = true;
            }

            // Set Rights to user below the file
            SetFileAccess(_aFileSqlite);

            return newDatabase;
        }

        /// <summary>
        /// Gives BUILTIN\Users full control of the database file unless an explicit rule granting
        /// exactly FullControl is already there. Inherited rules are not checked. Failures are
        /// logged and not rethrown.
        /// </summary>
        private static void SetFileAccess(string _aFileSqlite)
        {
            try
            {
                var usersIdentity = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                var fileSecurity = File.GetAccessControl(_aFileSqlite);
                var authorizationRules = fileSecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));
                foreach (AuthorizationRule authorizationRule in authorizationRules)
                {
                    var systemAccessRule = authorizationRule as FileSystemAccessRule;
                    if (systemAccessRule == null)
                        continue;

                    // Requires exactly FullControl; a rule with any other set of rights does not
                    // count, and a new rule is added.
                    var hasAccess = authorizationRule.IdentityReference == usersIdentity && systemAccessRule.FileSystemRights == FileSystemRights.FullControl;
                    if (hasAccess)
                        return;
                }

                var fsAccessRule = new FileSystemAccessRule(usersIdentity, FileSystemRights.FullControl, AccessControlType.Allow);
                fileSecurity.AddAccessRule(fsAccessRule);
                File.SetAccessControl(_aFileSqlite, fileSecurity);
            }
            catch (Exception ex)
            {
                Program.Log.Error(ex, "Set rights has failed - {0}", _aFileSqlite);
            }
        }
        #endregion
        #region Hash
        /// <summary>
        /// Create the hash for the specified string
        /// </summary>
        /// <param name="_sToHash"></param>
        /// <returns></returns>
        protected static ulong Hash(string _sToHash)
        {
            // Lower-cased with the invariant culture before hashing, so ids that differ only in
            // letter case get the same hash.
            var id = smBuzHash32.Hash(Encoding.UTF8.GetBytes(_sToHash.ToLower(System.Globalization.CultureInfo.InvariantCulture)));
            return id;
        }
        #endregion
        #endregion
    }
    #endregion
}
