/*
 * Upgrades every settings_v*.db SQLite file in the common application data folder, once, while the
 * storage database is older than 5.7.2. For each file it makes a backup, checks the file's marker
 * and clears the derived snapshot tables, and loads network credentials from the storage database.
 * It then walks the Snapshots table in pages and sets the stored time T to the file's current
 * last-write time when the gap looks like a clock or time-zone offset. The three dictionaries are
 * shared between RunImpl and OurGetFile. They are rebuilt for each settings file, and RunImpl's
 * finally block closes any connection opened along the way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using VALSAFEN.Client.Core.DB;
using DorbeVex.Common.DB;
using VALSAFEN.SharedEverywhere;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_7_2 : UpgradeScriptSqlite
    {
        /// <summary>
        ///     A dictionary of all cached connections and their UNC path as the key.
        /// </summary>
        private Dictionary<string, NetworkConnection> _connections = new Dictionary<string, NetworkConnection>(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        ///     Dictionary of roots of the network shares that have previously successfully authenticated.
        ///     The dictionary uses Dictionary semantics to prevent duplicates.
        /// </summary>
        private Dictionary<string, object> _okRoots = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        ///     Dictionary of roots of the network shares that are unaccessible. There is no reason to waste time processing
        ///     them, and so no further connection attempts are made for files that share the same UNC root.
        ///     The dictionary uses Dictionary semantics to prevent duplicates.
        /// </summary>
        private Dictionary<string, object> _unprocessableRoots = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public UpgradeScriptTo_5_7_2(UpgradeCommandLine cmdLine)
            : base(cmdLine)
        {
        }

        /// <summary>
        /// Compared with StorageDbVersion() in RunImpl; once the storage database reports 5.7.2 or
        /// later, the script does nothing.
        /// </summary>
        protected override Version Version
        {
            get { return new Version("5.7.2"); }
        }

        protected override void RunImpl()
        {
            // System.Version compares part by part, so a stored 5.7.10 counts as newer than 5.7.2
            // and also skips the script.
            if (StorageDbVersion() >= Version)
            {
                // Skip this one, it's a once only thing
                return;
            }
            // The pattern matches names such as settings_v3.db, and the search covers only files
            // directly in the folder, not its subfolders.
            string[] files = Directory.GetFiles(CommonApplicationDataFolder, "settings_v*.db");
            if (files == null || files.Length == 0)
            {
                Program.Log.Debug("No files to process in folder {0}. Returning from UpgradeScriptTo_5_7_2.RunImpl().",
                    CommonApplicationDataFolder);
                return;
            }
            // Process all local settings, current user or some other user
            foreach (string localDbFile in files)
            {
                // Reset on every loop
                _connections = new Dictionary<string, NetworkConnection>(StringComparer.OrdinalIgnoreCase);
                _okRoots = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                _unprocessableRoots = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                Program.Log.Debug("Processing Local Settings DB file: {0}", localDbFile);
                try
                {
                    Program.Log.Debug("Processing SqliteDatabase: " + localDbFile);
                    // The backup is made before anything touches the file. If the copy throws, the
                    // catch below logs it and the file is left unmodified.
                    MakeBackup(localDbFile);
                    Program.Log.Debug("Creating VALSAFEN.Client.Core.DB.Database instance.");
                    IDatabase database = new Database(new SqliteDatabaseAdapter(localDbFile)) {Log = Program.Log};
                    Program.Log.Debug("SqliteDatabase OPENED: " + localDbFile);
                    // Throws when the file's DbVersion marker doesn't match. Control then goes to
                    // the catch, and snapshot processing is skipped for this file.
                    OurUpgradeIfNeeded(database, localDbFile);
                    Program.Log.Debug("SqliteDatabase UPGRADED.");
                    Program.Log.Debug("Fetching network connections from StorageDb....");
                    // Credentials come from the shared StorageDb, not from the local file, so the
                    // same list is loaded for every settings file. When two rows share a root
                    // (ignoring case), the first one is kept.
                    foreach (NetworkConnection connection in GetNetworkConnections(StorageDb))
                    {
                        if (!_connections.ContainsKey(connection.Root))
                        {
                            _connections.Add(connection.Root, connection);
                        }
                    }
                    Program.Log.Debug("Done fetching network connections from StorageDb.");
                    Program.Log.Debug("Calling UpgradeSnapshots(database) for: " + localDbFile);
                    // Must run after _connections is filled, because OurGetFile looks up share
                    // roots there as it reads each snapshot path.
                    UpgradeSnapshots(database);
                    Program.Log.Debug("Done with UpgradeSnapshots(database).");
                }
                catch (Exception ex)
                {
                    // A failure in one settings file is logged, and the loop goes on with the next
                    // file.
                    Program.Log.Error("UpgradeSnapshotsTo_5_7_2.RunImpl() failed. Database file: {0}. Exception details: {1}.",
                        localDbFile, ex.ToString());
                }
                finally
                {
                    // Clean up our network connections
                    foreach (NetworkConnection conn in _connections.Values)
                    {
                        // Only connections that report IsOpened are closed.
                        if (conn.IsOpened)
                        {
                            Program.Log.Debug("Closing network conn to root: {0}", conn.Root);
                            conn.Close();
                        }
                    }
                }
                Program.Log.Debug("Finalized processing this local db file.");
            }
        }

        /// <summary>
        /// Turns each row of NetworkCredentialsPlus into an unopened NetworkConnection built from
        /// the Root, Username and decrypted Password columns. Any exception, including one while
        /// decrypting a single row, is logged by message only and returns an empty list. Rows read
        /// before the failure are then discarded, and OurGetFile finds no connection for any root.
        /// </summary>
        private List<NetworkConnection> GetNetworkConnections(IDatabase database)
        {
            IReadOnlyCollection<DatabaseRow> rows;
            try
            {
                rows = database.ExecuteQuery("SELECT * FROM NetworkCredentialsPlus");
                List<NetworkConnection> conns = new List<NetworkConnection>();
                foreach (DatabaseRow row in rows)
                {
                    string root = row.As<string>("Root");
                    string user = row.As<string>("Username");
                    string password = row.As<string>("Password");
                    NetworkCredential credential = new NetworkCredential(user, StringEncryption.Decrypt(password, null));
                    NetworkConnection conn = new NetworkConnection(root, credential);
                    conns.Add(conn);
                    Program.Log.Debug("Read network connection from storage db: {0}", conn.Root);
                }
                return conns;
            }
            catch (Exception ex)
            {
                Program.Log.Error("Failed to GetNetworkConnections from database. {0}", ex.Message);
            }
            return new List<NetworkConnection>();
        }

        private void MakeBackup(string filename)
        {
            // Appends .v<cmdLine.Version>.bak.db to the full source name; for example,
            // settings_v3.db becomes settings_v3.db.vX.bak.db, where X is the command-line
            // version.
            string backupFile = String.Format("{0}.v{1}.bak.db", filename, cmdLine.Version);
            // An existing backup is never overwritten, so a rerun keeps the copy made before the
            // first attempt.
            if (File.Exists(backupFile))
            {
                Program.Log.Debug("Backup file {0} already exists, moving on.", backupFile);
                return;
            }
            Program.Log.Debug("Copying backup file "+backupFile+"....");
            File.Copy(filename, backupFile);
            Program.Log.Debug("Done creating backup file.");
        }

        /// <summary>
        /// Works in two phases on separate connections. First, in one transaction, it checks the
        /// LocalSettings marker, logs row counts and empties CleanupQueue, MaxSizeCacheRecord and
        /// FilesInSnapshot. Only after that commit does it reset the totals of the Snapshots rows.
        /// Throwing inside the transaction's using block disposes the transaction without Commit,
        /// so a rejected file keeps its data.
        /// </summary>
        private void OurUpgradeIfNeeded(IDatabase database, string dbFilename)
        {
            using (IDbConnection conn = database.NewConnection())
            {
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    conn.Open();
                    using (IDbTransaction transaction = conn.BeginTransaction())
                    {
                        Program.Log.Debug("SELECT DbVersion FROM LocalSettings");
                        cmd.CommandText = "SELECT DbVersion FROM LocalSettings";
                        object oDbVersion = cmd.ExecuteScalar();
                        Program.Log.Debug("Database version: {0}",
                            (oDbVersion == null ? "<asNull>" : oDbVersion.ToString()));
                        // A missing row, or any other marker value (compared ignoring case),
                        // counts as a foreign database. The SQLiteException is caught in RunImpl.
                        if (oDbVersion == null
                            || !oDbVersion.ToString()
                                .Equals("SurveyorClient", StringComparison.OrdinalIgnoreCase))
                        {
                            // Skip this db, it's not ours
                            throw new SQLiteException(
                                String.Format(
                                    "This is not a Surveyor client settings database. DbVersion: {0}. Database file: {1}.",
                                    (oDbVersion == null ? "<asNull>" : oDbVersion.ToString()), dbFilename));
                        }

                        Program.Log.Debug("SELECT COUNT(*) FROM Snapshots");
                        cmd.CommandText = "SELECT COUNT(*) FROM Snapshots";
                        // SQLite returns COUNT(*) as a 64-bit integer, so the scalar is unboxed
                        // directly to Int64.
                        long nTotalSnapshotsBefore = (Int64) cmd.ExecuteScalar();
                        Program.Log.Debug("Snapshots before: {0}", nTotalSnapshotsBefore);

                        Program.Log.Debug("SELECT COUNT(*) FROM FilesInSnapshot");
                        cmd.CommandText = "SELECT COUNT(*) FROM FilesInSnapshot";
                        int nRowsAffected = cmd.ExecuteNonQuery();
                        Program.Log.Debug("Rows affected: {0}", nRowsAffected);

                        Program.Log.Debug("SELECT COUNT(*) FROM MaxSizeCacheRecord");
                        cmd.CommandText = "SELECT COUNT(*) FROM MaxSizeCacheRecord";
                        nRowsAffected = cmd.ExecuteNonQuery();
                        Program.Log.Debug("Rows affected: {0}", nRowsAffected);

                        Program.Log.Debug("SELECT COUNT(*) FROM CleanupQueue");
                        cmd.CommandText = "SELECT COUNT(*) FROM CleanupQueue";
                        long numCleanupQueueRows = (long) cmd.ExecuteScalar();
                        Program.Log.Debug("CleanupQueue rows: {0}", numCleanupQueueRows);

                        // This is only a warning. A mismatch does not stop the upgrade, and the
                        // queue is emptied just below either way.
                        if (nTotalSnapshotsBefore != numCleanupQueueRows)
                        {
                            Program.Log.Warn(
                                "!!! Upgrading from v5.6.2 to vNext: The CleanupQueue and Snapshots table do not have an equal number of rows. " +
                                "Snapshots = {0}. CleanupQueue = {1}.",
                                nTotalSnapshotsBefore, numCleanupQueueRows);
                        }

                        // The three deletes share one transaction, so either all three tables end
                        // up empty or, on failure, none of them change.
                        Program.Log.Debug("DELETE FROM CleanupQueue");
                        cmd.CommandText = "DELETE FROM CleanupQueue";
                        nRowsAffected = cmd.ExecuteNonQuery();
                        Program.Log.Debug("Rows affected: {0}", nRowsAffected);

                        Program.Log.Debug("DELETE FROM MaxSizeCacheRecord");
                        cmd.CommandText = "DELETE FROM MaxSizeCacheRecord";
                        nRowsAffected = cmd.ExecuteNonQuery();
                        Program.Log.Debug("Rows affected: {0}", nRowsAffected);

                        Program.Log.Debug("DELETE FROM FilesInSnapshot");
                        cmd.CommandText = "DELETE FROM FilesInSnapshot";
                        nRowsAffected = cmd.ExecuteNonQuery();
                        Program.Log.Debug("Rows affected: {0}", nRowsAffected);

                        transaction.Commit();
                    }
                }
            }
            // Runs on a new connection only after the delete transaction has committed, and
            // without a transaction of its own.
            using (IDbConnection conn = database.NewConnection())
            {
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    conn.Open();
                    Program.Log.Debug("UPDATE Snapshots SET Size=0, Files=0, Folders=0, ModifiedForTicksUtc=-1 WHERE ModifiedForTicksUtc IS NOT '-1'");
                    cmd.CommandText = "UPDATE Snapshots SET Size=0, Files=0, Folders=0, ModifiedForTicksUtc=-1 WHERE ModifiedForTicksUtc IS NOT '-1'";
                    int nRowsAffected = cmd.ExecuteNonQuery();
                    Program.Log.Debug("Rows affected: {0}", nRowsAffected);
                }
            }
        }

        /// <summary>
        /// Pages through Snapshots in Id order, 10,000 rows at a time, using LIMIT offset,count.
        /// Each page gets its own connection, prepared UPDATE and transaction, and that transaction
        /// is committed even when some rows in it failed. Each row lands in exactly one of four
        /// counters: fixed, unchanged, changed but not attributable, or failed. Their sum therefore
        /// equals the rows read.
        /// </summary>
        private void UpgradeSnapshots(IDatabase database)
        {
            // This algorithm will get a resultset of 10,000 rows, beginning with the first 10,000 rows.
            // The resultset is ordered by Id ascending, so each loop will arrive at different rows,
            // going forward through the resultset.
            const long MIN_LOOP_COUNT = 10000;
            // The value -1 marks the first pass; after that the offset goes 0, 10000, 20000 and so
            // on. With 25,000 rows the pages hold 10,000, 10,000 and 5,000 rows, and the query at
            // offset 30000 returns none, which ends the loop.
            long nCommittedAtRow = -1;
            long failureCount = 0;
            long timeOffsetCount = 0;
            long timeOk = 0;
            long couldNotDetermineTime = 0;
            // Loop is terminated by condition found below, when IReadOnlyCollection.Count == 0
            while (true)
            {
                if (nCommittedAtRow < 0)
                {
                    // Reset for the first time through
                    nCommittedAtRow = 0;
                }
                else
                {
                    nCommittedAtRow += 10000;
                }
                // Offset paging stays aligned because the UPDATE never changes Id, so each row
                // keeps its position in Id order from one page to the next.
                string selectQuery = string.Format("SELECT I,II,FNV,FDV,T FROM Snapshots ORDER BY Id ASC LIMIT {0},{1}",
                    nCommittedAtRow, MIN_LOOP_COUNT);
                IReadOnlyCollection<DatabaseRow> result = database.ExecuteQuery(selectQuery);
                if (result.Count == 0)
                {
                    Program.Log.Debug(failureCount == 0 ? "No failures during processing" : "Number of failures: {0}",
                        failureCount);
                    Program.Log.Debug("Number of time-offset fixed: {0}", timeOffsetCount);
                    Program.Log.Debug("Number of nothing done: {0}", timeOk);
                    Program.Log.Debug("Number of no-created-timestamp found: {0}", couldNotDetermineTime);
                    Program.Log.Debug("Total processed rows: {0}", failureCount + timeOffsetCount + timeOk + couldNotDetermineTime);
                    break;
                }
                using (IDbConnection conn = database.NewConnection())
                {
                    using (IDbCommand cmd = conn.CreateCommand())
                    {
                        // Every named parameter is bound from the row below.
                        // Fixed rows get I=-1, so their path no longer matches later pages.
                        cmd.CommandText =
                            "UPDATE Snapshots SET T=@T, I=-1, II=-1, FNV=-1, FDV=-1 WHERE I=@I AND II=@II AND FNV=@FNV AND FDV=@FDV";
                        conn.Open();
                        // Prepared once per page and reused for every row; only the parameter
                        // values change.
                        cmd.Prepare();
                        using (IDbTransaction transaction = conn.BeginTransaction())
                        {
                            foreach (DatabaseRow row in result)
                            {
                                string currentFile = row.As<string>("I");
                                try
                                {
                                    // Used only for its timestamps. For UNC paths it first tries
                                    // to make the share reachable with the stored credentials.
                                    FileInfo file = OurGetFile(currentFile);
                                    DateTime t = row.As<DateTime>("T");
                                    DateTime lastWriteTimeUtc = file.LastWriteTimeUtc;
                                    if (t != lastWriteTimeUtc)
                                    {
                                        // Increase this every time we find a file with an offset timestamp
                                        long timeDiff = t.Ticks - lastWriteTimeUtc.Ticks;
                                        // Integer division truncates toward zero, so a gap of 48 h
                                        // 59 min gives 48 and still passes the 48-hour test below.
                                        long timeDiffInHours = timeDiff / TimeSpan.TicksPerHour;
                                        // True when the gap is an exact multiple of 30 minutes
                                        // (18,000,000,000 ticks). Example: T one hour after the
                                        // last write gives 36,000,000,000 ticks, remainder 0, so
                                        // true; a 45-minute gap leaves 9,000,000,000, so false.
                                        bool isOffset30MinOrMore = timeDiff % (TimeSpan.TicksPerHour / 2) == 0;
                                        bool isOffsetLessThan48Hours = (timeDiffInHours > 0 ? timeDiffInHours : -timeDiffInHours) <= 48;
                                        // A gap of up to one second (10,000,000 ticks) in either
                                        // direction also counts as correctable.
                                        bool isTimediffLessThan1Sec = (timeDiff > 0 ? timeDiff : -timeDiff) <= TimeSpan.TicksPerSecond;
                                        long fileCreateMinusT = file.CreationTimeUtc.Ticks - t.Ticks;
                                        // Matches when T is within one second of the file's
                                        // creation time, however far T is from the last write.
                                        bool isFilecreatedSameAsOurT =
                                            (fileCreateMinusT > 0 ? fileCreateMinusT : -fileCreateMinusT) <=
                                            TimeSpan.TicksPerSecond;
                                        // A row is fixed when the gap is a half-hour multiple
                                        // within 48 hours, or at most one second within 48 hours,
                                        // or when T equals the creation time. Example: a 2-hour
                                        // gap is fixed, but a 72-hour gap is fixed only if T
                                        // matches the creation time.
                                        if ((isOffset30MinOrMore && isOffsetLessThan48Hours) || (isTimediffLessThan1Sec && isOffsetLessThan48Hours)
                                            || isFilecreatedSameAsOurT)
                                        {
                                            // This is one we want to fix, offset of less than 48 hours to handle daylight savings offsets
                                            cmd.Parameters.Clear();
                                            // The new T is the file's actual last-write time. The
                                            // four other values select the rows, so every row
                                            // sharing this I, II, FNV and FDV is rewritten
                                            // together.
                                            SQLiteParameter sqlT = new SQLiteParameter("@T", lastWriteTimeUtc);
                                            SQLiteParameter sqlI = new SQLiteParameter("@I", currentFile);
                                            cmd.Parameters.Add(sqlT);
                                            cmd.Parameters.Add(sqlI);
                                            cmd.Parameters.Add(new SQLiteParameter("@II", row["II"]));
                                            cmd.Parameters.Add(new SQLiteParameter("@FNV", row["FNV"]));
                                            cmd.Parameters.Add(new SQLiteParameter("@FDV", row["FDV"]));
                                            // The row counts as fixed only if this returns
                                            // normally; a throw goes to the catch and counts as a
                                            // failure instead.
                                            cmd.ExecuteNonQuery();
                                            timeOffsetCount++;
                                        }
                                        else
                                        {
                                            // This is a file that has changed timestamp on its own.
                                            couldNotDetermineTime++;
                                        }
                                    }
                                    else
                                    {
                                        // T == LastWriteTimeUtc, no need to do anything
                                        timeOk++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed row is counted and skipped. The rest of the page
                                    // continues, and the page's transaction is still committed.
                                    failureCount++;
                                    // Only every 100th failure is logged (the 100th, 200th and so
                                    // on), so failures 1 to 99 produce no log line of their own.
                                    if (failureCount%100 == 0)
                                    {
                                        Program.Log.Debug(
                                            "{0} UPDATE Snapshot Statement with I={1} failed. Exception message: {2}.", failureCount,
                                            currentFile, ex.Message);
                                    }
                                }
                            }
                            transaction.Commit();
                        }
                    }
                }
                // This total covers all pages so far, not just the current page.
                long nProcessedRows = (failureCount + timeOffsetCount + timeOk + couldNotDetermineTime);
                Program.Log.Debug("{0} rows processed. Current status: offsetCount: {1}, ok: {2}, nothingDone:{3}, fail: {4}.",
                    nProcessedRows, timeOffsetCount, timeOk, couldNotDetermineTime, failureCount);
            }
        }

        /// <summary>
        /// Tries to make a UNC share reachable before returning a FileInfo for the path. The share
        /// root comes from Path.GetPathRoot; for example, \\server\share\dir\a.txt gives
        /// \\server\share. Only a root found in neither cache is examined. A root with no stored
        /// connection, or whose connection is already open but still not accessible, is cached
        /// nowhere, so it is examined again for every later file on it. Local paths go straight to
        /// FileInfo.
        /// </summary>
        private FileInfo OurGetFile(string pathname)
        {
            bool isUncPath = pathname.StartsWith(@"\\");
            if (isUncPath)
            {
                string uncRoot = Path.GetPathRoot(pathname);
                // True only when the root is in neither _unprocessableRoots nor _okRoots, that is,
                // when it has not been classified yet.
                bool isUnproccessable = !_unprocessableRoots.ContainsKey(uncRoot) &&
                                        !_okRoots.ContainsKey(uncRoot);
                // If root hasn't earlier been determined to be unprocessable, then try to do something about that
                if (isUnproccessable)
                {
                    NetworkConnection connection;
                    // The lookup uses the same case-insensitive comparer, so \\SERVER\Share finds
                    // a connection stored as \\server\share.
                    bool hasNetworkConn = _connections.TryGetValue(uncRoot, out connection);
                    // If there's a connection, check if it's good, and if so, cache the UNC root
                    if (hasNetworkConn)
                    {
                        bool canAccess = connection.CanAccess();
                        // Do we already have access to this file?
                        if (canAccess)
                        {
                            // Good, accessible file, cache this root
                            Program.Log.Debug("Successfully accessed UNC root: {0}", connection.Root);
                            // Keyed by the connection's own Root, which equals uncRoot apart from
                            // case, so this Add cannot hit an existing key.
                            _okRoots.Add(connection.Root, null);
                        }
                        else
                        {
                            // Try something
                            if (!connection.IsOpened)
                            {
                                try
                                {
                                    Program.Log.Debug("Opening network connection to root: {0}", connection.Root);
                                    // An open is tried only when CanAccess failed and the
                                    // connection is not already open. Success marks the root as
                                    // usable for later files.
                                    connection.Open();
                                    _okRoots.Add(connection.Root, null);
                                    Program.Log.Debug("Done opening network connection.");
                                }
                                catch (Exception openConnEx)
                                {
                                    Program.Log.Error("Failed to open network connection. Exception: {0}", openConnEx);
                                    // Marks the root so that later files on this share skip all
                                    // connection attempts; a FileInfo is still built and returned
                                    // below.
                                    _unprocessableRoots.Add(connection.Root, null);
                                    // File not accessible, so there's nothing more we can do for the files with this UncRoot (it's unusable)
                                }
                            }
                        }
                    }
                }
            }
            // Returned for local and UNC paths alike, whether or not the share could be reached.
            return (new FileInfo(pathname));
        }
    }
}
