/*
 * Moves per-machine data from the MdbConfig and MdbProtect databases into the SQLite storage
 * database that UpgradeScriptSqlite opens, as the 5.1 upgrade. UpgradeScriptSqlite.Run reads
 * StorageDbVersion before calling RunImpl, so the storage file exists, and IsNewDatabase is set,
 * by the time the migration check here runs. After RunImpl, Run writes 5.1 into TVersion when the
 * stored version is lower, so a later run skips the copy unless the storage file is new again. For
 * each machine in viewServer, a TMachine row is inserted first. Its new id is then written into
 * seven of the nine tables copied after it; TSelection and TFileType carry only the old MachineID
 * string.
 */
using System;
using System.Diagnostics;
using System.IO;
using VALSAFEN.Client.Core.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    class UpgradeScriptTo_5_1 : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_1(UpgradeCommandLine aCmdLine) : base(aCmdLine)
        {
        }

        /// <summary>
        /// This version is compared with the Version stored in the storage database's TVersion,
        /// both in RunImpl below and in UpgradeScriptSqlite.Run.
        /// </summary>
        protected override Version Version => new Version(5, 1);

        /// <summary>
        /// The machine copy runs when the storage file was just created from its schema, or when
        /// its TVersion is below 5.1. The two file copies below run in either case.
        /// </summary>
        protected override void RunImpl()
        {
            // upgrade the content
            if (IsNewDatabase || StorageDbVersion() < Version)
            {
                UpdateTComputerAndMachineInDb51();
            }

            // copy scheduler + RAS
            CopyAndAddFolder("LANScheduler3.sqlite");

            CopyAndAddFolder("LANConfig4.mdb");
        }


        /// <summary>
        /// Checks that the named file exists under CommonApplicationDataFolder. When it does not,
        /// it logs a warning and returns, so a missing LANScheduler3.sqlite or LANConfig4.mdb does
        /// not stop the upgrade.
        /// </summary>
        void CopyAndAddFolder(string file)
        {
            // storage database
            string sourcePathStorage = Path.Combine(CommonApplicationDataFolder, file);
            
            // Checking this file
            if (!File.Exists(sourcePathStorage))
            {
                Program.Log.Warn(string.Format("{0} does not exist", sourcePathStorage));
                return;
            }
            Program.Log.Debug(string.Format("... Copying {0}", file));

            string copyTo = Path.Combine(CommonApplicationDataFolder, file);

            if (string.Equals(sourcePathStorage, copyTo))
                return;

            File.Copy(sourcePathStorage, copyTo, true);
        }

        /// <summary>
        /// Transfer every machine of mdb_config with its data into mdb_storage
        /// </summary>
        private void UpdateTComputerAndMachineInDb51()
        {
            // Each viewServer row yields two old keys. idMachine is the integer that TSchedule,
            // TCounting, TDrive and TTraffic are filtered by. machineID is the string that
            // TSelection, TExclusion, TFileType, TBackupSet and TDevice are filtered by.
            Program.Log.Debug("... Transitioning TComputer and Machine in accordance to mdb_config to mdb_storage ...");

            // foreach row we transfer the machine
            foreach (var result in MdbConfig.ExecuteQuery("SELECT * FROM viewServer"))
            {
                //Getting the object
                int idMachine = Convert.ToInt32(result["idMachine"]);
                // ToString is called on machineID with no null check, so every viewServer row must
                // have a value there. Convert.ToInt32 above likewise needs an idMachine that
                // converts to an integer.
                string machineID = result["machineID"].ToString();

                // Inserting in TMachine
                var columnTMachineID = InsertDataForTMachineInDB51(result);

                // The TMachine insert comes first because each of these four calls takes the id it
                // returns.
                InsertSelectionForGivenMachineInDb51(columnTMachineID, machineID);
                InsertBackupSetsForGivenMachineInDb51(columnTMachineID, machineID, idMachine);
                InsertCountersForGivenMachineInDb51(columnTMachineID, idMachine);
                InsertDevicesForGivenMachineInDb51(columnTMachineID, machineID);
            }
        }

        /// <summary>
        /// Insert Data For TMachine In DB5_1
        /// </summary>
        private int InsertDataForTMachineInDB51(DatabaseRow _resultRow)
        {
            // Copies fourteen columns of the viewServer row into a new TMachine row through
            // fourteen positional placeholders. The order of the values passed below must
            // therefore match the column list exactly.
            Program.Log.Debug("\t... inserting mdb_config TMachine({0}) into mdb_storage ...", _resultRow["MachineName"]);
            #region command insert TMachine
            const string commandInsertTMachine = @"	
           INSERT INTO TMachine (
           MachineName, 
           BackupRunName,
           MachineDescription,
           RetentionInDays, 
           ModificationScanFrequencyInDays, 
           MasterKeyBackup, 
           Version, 
           LastLogonTimestamp, 
           ConnectionMethod,
           OtpMachinePassword, 
           BackupSetNeedsUpdate, 
           DefaultSelectionInUse, 
           NumberOfSimultaneousUpload, 
           NumberOfSlicesRAM) 
			                        values(
                                    ?, 
                                    ?, 
                                    ?, 
                                    ?, 
                                    ?, 
                                    ?, 
                                    ?, 
                                    ?, 
                                    ?, 
                                    ?, 
                                    ?, 
                                    ?, 
                                    ?,
                                    ?)";
            #endregion

            StorageDb.ExecuteNonQuery(commandInsertTMachine, _resultRow["MachineName"], _resultRow["BackupRunName"],
                _resultRow["MachineDescription"], _resultRow["RetentionInDays"],
                _resultRow["ModificationScanFrequencyInDays"], _resultRow["MasterKeyBackup"], _resultRow["Version"],
                _resultRow["LastLogonTimestamp"], _resultRow["ConnectionMethod"], _resultRow["OtpMachinePassword"],
                _resultRow["BackupSetNeedsUpdate"], _resultRow["DefaultSelectionInUse"],
                _resultRow["NumberOfSimultaneousUpload"], _resultRow["NumberOfSlicesRAM"]);

            // Return a value so that we could insert relative data
            var columnTMachineID = StorageDb.GetRowID<int>("TMachine");
            // The value GetRowID gives for TMachine right after the insert becomes the key that
            // the related rows copied for this machine are linked to.
            return columnTMachineID;
        }

        /// <summary>
        /// Insert Selection, Exclusions and File types For Given Machine In Db5_1
        /// </summary>
        private void InsertSelectionForGivenMachineInDb51(int _machineID, string _oldMachineID)
        {
            // The three copies follow one pattern: open a new StorageDb connection, prepare a
            // single INSERT, run it once per source row inside one transaction, then commit. A
            // table's rows therefore land together. If an exception leaves the transaction
            // uncommitted, disposing it rolls those rows back.
            Program.Log.Debug("\t... inserting selection of machine {MachineID} into mdb_storage ...", _oldMachineID);

            // Selection from mdbProtect
            using (var connection = StorageDb.NewConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    Program.Log.Debug("\t\tTSelection");
                    var count = 0;
                    command.CommandText = "INSERT INTO TSelection (MachineID, idSelection, Sensi, FullPath, Type, idParent, DateModification, Flags, Label) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)";
                    connection.Open();
                    // Prepare runs once, before the loop, so every row reuses the same statement.
                    // Values bind by position in the order of the column list in CommandText.
                    command.Prepare();
                    using (var transaction = connection.BeginTransaction())
                    {
                        // Selections are read from MdbProtect, whereas exclusions and file types
                        // come from MdbConfig. They are written with only the old MachineID
                        // string, not the new TMachine id.
                        foreach (var row in MdbProtect.ExecuteReader("SELECT * FROM TSelection WHERE MachineID = ?", _oldMachineID))
                        {
                            // A NULL, DBNull or empty Label is stored as 'Unknown'. For example,
                            // '' becomes 'Unknown', while 'Docs' stays 'Docs'.
                            var label = row["Label"] == null || row["Label"] == DBNull.Value || row["Label"].ToString() == string.Empty ? "Unknown" : row["Label"].ToString();
                            StorageDb.ExecuteNonQuery(command, _oldMachineID, row["idSelection"], row["Sensi"], row["FullPath"], row["Type"], row["idParent"], row["DateModification"], row["Flags"], label);
                            // The count is raised before the test, so progress is logged after the
                            // 5000th, 10000th and each later multiple of 5000 rows.
                            if (++count % 5000 == 0)
                                Program.Log.Debug("\t\t{Count} rows", count);
                        }
                        // Commit is reached only when every source row for this table has been
                        // inserted without throwing.
                        transaction.Commit();
                        Program.Log.Debug("\t\t{Count} selections inserted", count);
                    }
                }
            }

            // Exclusions from mdbConfig
            using (var connection = StorageDb.NewConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    Program.Log.Debug("\t\tTExclusion");
                    var count = 0;
                    command.CommandText = "INSERT INTO TExclusion (idMachine, MachineID, Pattern, Recursive, FullPath, Enabled) VALUES (?, ?, ?, ?, ?, ?)";
                    connection.Open();
                    command.Prepare();
                    using (var transaction = connection.BeginTransaction())
                    {
                        foreach (var row in MdbConfig.ExecuteReader("SELECT * FROM TExclusion WHERE MachineID = ?", _oldMachineID))
                        {
                            // Exclusion rows keep both keys: the new TMachine id in idMachine and
                            // the old string in MachineID.
                            StorageDb.ExecuteNonQuery(command, _machineID, _oldMachineID, row["Pattern"], row["Recursive"], row["FullPath"], row["Enabled"]);
                            if (++count % 5000 == 0)
                                Program.Log.Debug("\t\t{Count} rows", count);
                        }
                        transaction.Commit();
                        Program.Log.Debug("\t\t{Count} exclusions inserted", count);
                    }
                }
            }

            // File types from mdbConfig
            using (var connection = StorageDb.NewConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    Program.Log.Debug("\t\tTFileType");
                    var count = 0;
                    command.CommandText = "INSERT INTO TFileType (Extension, MachineID, Description, DateModification) VALUES (?, ?, ?, ?)";
                    connection.Open();
                    command.Prepare();
                    using (var transaction = connection.BeginTransaction())
                    {
                        foreach (var row in MdbConfig.ExecuteReader("SELECT * FROM TFileType WHERE MachineID = ?", _oldMachineID))
                        {
                            // File types, like selections, are linked only by the old MachineID
                            // string.
                            StorageDb.ExecuteNonQuery(command, row["Extension"], _oldMachineID, row["Description"], row["DateModification"]);
                            if (++count % 5000 == 0)
                                Program.Log.Debug("\t\t{Count} rows", count);
                        }
                        transaction.Commit();
                        Program.Log.Debug("\t\t{Count} file types inserted", count);
                    }
                }
            }
        }

        /// <summary>
        /// Insert Backup sets and Schedules For Given Machine In Db5_1
        /// </summary>
        private void InsertBackupSetsForGivenMachineInDb51(int _machineID, string _oldMachineID, int _oldIdMachine)
        {
            // Copies TBackupSet rows matched by the old MachineID string and TSchedule rows
            // matched by the old integer idMachine, and writes the new TMachine id into both
            // tables.
            Program.Log.Debug("\t... inserting backup sets of machine {MachineID} into mdb_storage ...", _oldMachineID);

            using (var connection = StorageDb.NewConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    Program.Log.Debug("\t\tTBackupSet");
                    var count = 0;
                    command.CommandText = "INSERT INTO TBackupSet (MachineID, BackupSetName, Schedule, Active, LastRun, NextRun, Retention, Compression, idMachine) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)";
                    connection.Open();
                    command.Prepare();
                    using (var transaction = connection.BeginTransaction())
                    {
                        foreach (var row in MdbConfig.ExecuteReader("SELECT * FROM TBackupSet WHERE MachineID = ?", _oldMachineID))
                        {
                            // Here the count is raised and logged before the insert, so the 5000th
                            // row's log line appears just ahead of that row's insert.
                            if (++count % 5000 == 0)
                                Program.Log.Debug("\t\t{Count} rows", count);
                            StorageDb.ExecuteNonQuery(command, _oldMachineID, row["BackupSetName"], row["Schedule"], row["Active"], row["LastRun"], row["NextRun"], row["Retention"], row["Compression"], _machineID);
                        }
                        transaction.Commit();
                        Program.Log.Debug("\t\t{Count} backup sets inserted", count);
                    }
                }
            }

            using (var connection = StorageDb.NewConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    Program.Log.Debug("\t\tTSchedule");
                    command.CommandText = "INSERT INTO TSchedule (idMachine, Day, Hour, Minute, Frequency) VALUES (?, ?, ?, ?, ?)";
                    connection.Open();
                    command.Prepare();
                    using (var transaction = connection.BeginTransaction())
                    {
                        // Schedules are matched on the integer key rather than the MachineID
                        // string, and no counter or progress log is kept for them.
                        foreach (var row in MdbConfig.ExecuteReader("SELECT * FROM TSchedule WHERE idMachine = ?", _oldIdMachine))
                        {
                            StorageDb.ExecuteNonQuery(command, _machineID, row["Day"], row["Hour"], row["Minute"], row["Frequency"]);
                        }
                        transaction.Commit();
                    }
                }
            }

            Program.Log.Debug("\t... backup sets of machine {MachineID} inserted", _oldMachineID);
        }

        /// <summary>
        /// Insert Counters, Drives and Traffic For Given Machine In Db5_1
        /// </summary>
        private void InsertCountersForGivenMachineInDb51(int _machineID, int _oldIdMachine)
        {
            // Copies TCounting, TDrive and TTraffic. Each is filtered by the old integer
            // idMachine, written with the new TMachine id, and done in its own connection and
            // transaction, with no progress logging.
            Program.Log.Debug("\t... inserting counters of machine {idMachine} into mdb_storage ...", _oldIdMachine);

            using (var connection = StorageDb.NewConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    Program.Log.Debug("\t\tTCounting");
                    command.CommandText = "INSERT INTO TCounting (idMachine, lcd_Date, interval, BFile, LFile, BSeL) VALUES (?, ?, ?, ?, ?, ?)";
                    connection.Open();
                    command.Prepare();
                    using (var transaction = connection.BeginTransaction())
                    {
                        foreach (var row in MdbConfig.ExecuteReader("SELECT * FROM TCounting WHERE idMachine = ?", _oldIdMachine))
                        {
                            // BSeL is read from the source TCounting row, so that column has to
                            // exist there; the 5.0.2 script adds it when it is missing.
                            StorageDb.ExecuteNonQuery(command, _machineID, row["lcd_Date"], row["interval"], row["BFile"], row["LFile"], row["BSeL"]);
                        }
                        transaction.Commit();
                    }
                }
            }

            using (var connection = StorageDb.NewConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    Program.Log.Debug("\t\tTDrive");
                    command.CommandText = "INSERT INTO TDrive (idMachine, Label, Description, Type, Status, Filesystem, DriveLeft) VALUES (?, ?, ?, ?, ?, ?, ?)";
                    connection.Open();
                    command.Prepare();
                    using (var transaction = connection.BeginTransaction())
                    {
                        foreach (var row in MdbConfig.ExecuteReader("SELECT * FROM TDrive WHERE idMachine = ?", _oldIdMachine))
                        {
                            StorageDb.ExecuteNonQuery(command, _machineID, row["Label"], row["Description"], row["Type"], row["Status"], row["Filesystem"], row["DriveLeft"]);
                        }
                        transaction.Commit();
                    }
                }
            }

            using (var connection = StorageDb.NewConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    Program.Log.Debug("\t\tTTraffic");
                    command.CommandText = "INSERT INTO TTraffic (idMachine, SentInBytes, ReceivedInBytes) VALUES (?, ?, ?)";
                    connection.Open();
                    command.Prepare();
                    using (var transaction = connection.BeginTransaction())
                    {
                        // Traffic totals come from the old TMachine row itself, so this loop
                        // writes one TTraffic row per matching TMachine row. The 4.5.5 script sets
                        // these same columns to 0.
                        foreach (var row in MdbConfig.ExecuteReader("SELECT SentInBytes, ReceivedInBytes FROM TMachine WHERE idMachine = ?", _oldIdMachine))
                        {
                            StorageDb.ExecuteNonQuery(command, _machineID, row["SentInBytes"], row["ReceivedInBytes"]);
                        }
                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Insert Devices For Given Machine In Db5_1
        /// </summary>
        private void InsertDevicesForGivenMachineInDb51(int _machineID, string _oldMachineID)
        {
            // Copies TDevice rows matched by the old MachineID string, keeping that string and
            // adding the new TMachine id. Among the copied values are the BCatalogSnapshot and
            // FCatalogSnapshot columns that the 4.9 script adds to TDevice.
            Program.Log.Debug("\t... inserting devices of machine {MachineID} into mdb_storage ...", _oldMachineID);

            using (var connection = StorageDb.NewConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    Program.Log.Debug("\t\tTDevice");
                    var count = 0;
                    command.CommandText = "INSERT INTO TDevice (MachineID, DeviceName, DeviceType, BCatalogSnapshot, FCatalogSnapshot, idMachine) VALUES (?, ?, ?, ?, ?, ?)";
                    connection.Open();
                    command.Prepare();
                    using (var transaction = connection.BeginTransaction())
                    {
                        foreach (var row in MdbConfig.ExecuteReader("SELECT * FROM TDevice WHERE MachineID = ?", _oldMachineID))
                        {
                            StorageDb.ExecuteNonQuery(command, _oldMachineID, row["DeviceName"], row["DeviceType"], row["BCatalogSnapshot"], row["FCatalogSnapshot"], _machineID);
                            // Progress logging works as in the selection copy: a line after the
                            // 5000th inserted row and after each later multiple of 5000.
                            if (++count % 5000 == 0)
                                Program.Log.Debug("\t\t{Count} rows", count);
                        }
                        transaction.Commit();
                        Program.Log.Debug("\t\t{Count} devices inserted", count);
                    }
                }
            }
        }
    }
}
