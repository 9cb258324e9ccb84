/*
 * Tests upgrade steps that change the app folder's configuration databases, the scheduler settings
 * file, and the storage and data folders. Each test makes a throwaway Installation and seeds
 * SQLite files through Sql. It then runs one or more UpgradeScriptTo_* classes, passing a command
 * line with the version the step should assume is installed. Results are read back with Rows,
 * Scalar and Joined. MakeConfigDatabases gives most tests the same two-machine data. SoapConfig48
 * supplies the serialized settings for the scheduler test.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;
using System.Xml.Linq;
using DorbeVex.Common;
using DorbeVex.Features.Upgrade.UpgradeScripts;
using VALSAFEN.SharedEverywhere;
using Xunit;
using static Upgrade.Tests.Installation;

namespace Upgrade.Tests
{
	/// <summary>Jobs 3 to 6: config databases, scheduler settings, machine transfer, product rename.</summary>
	public class ConfigStepsTests
	{
		/// <summary>
		/// Seeds two machines, M-A (idMachine 1) and M-B (idMachine 2), with row counts that tell
		/// kept rows from cleared ones. TDevice has three rows, and TRunAtStartBackup has a NULL
		/// name for machine 2 and a row for a machine 3 that does not exist. TDrive's 'p1::C' puts
		/// a prefix before "::", and viewDrives later splits it.
		/// </summary>
		static void MakeConfigDatabases(Installation inst)
		{
			Sql(inst.ConfigDb, @"
CREATE TABLE TMachine (idMachine INTEGER PRIMARY KEY, machineID TEXT, MachineName TEXT, BackupRunName TEXT, MachineDescription TEXT, RetentionInDays INTEGER,
  ModificationScanFrequencyInDays INTEGER, MasterKeyBackup TEXT, Version TEXT, LastLogonTimestamp TEXT, ConnectionMethod INTEGER, OtpMachinePassword TEXT,
  BackupSetNeedsUpdate INTEGER, DefaultSelectionInUse INTEGER, NumberOfSimultaneousUpload INTEGER, NumberOfSlicesRAM INTEGER,
  WRights INTEGER, RRights INTEGER, SentInBytes INTEGER, ReceivedInBytes INTEGER);
INSERT INTO TMachine VALUES (1, 'M-A', 'alpha', 'run a', 'first', 30, 7, 'k1', '4.5', '2020', 1, 'otp1', 0, 1, 2, 8, 5, 6, 100, 200);
INSERT INTO TMachine VALUES (2, 'M-B', 'beta', 'run b', 'second', 60, 14, 'k2', '4.5', '2021', 2, 'otp2', 1, 0, 4, 16, 7, 8, 300, 400);
CREATE VIEW viewServer AS SELECT * FROM TMachine;
CREATE TABLE TObjectDownloadedFile (id INTEGER); INSERT INTO TObjectDownloadedFile VALUES (1), (2);
CREATE TABLE RightsTable (x); CREATE TABLE viewDrives (x);
CREATE TABLE TCountingAll (id INTEGER); INSERT INTO TCountingAll VALUES (1), (2);
CREATE TABLE TCatalog (id INTEGER); CREATE TABLE TFile (id INTEGER);
CREATE TABLE TDevice (MachineID TEXT, DeviceName TEXT, DeviceType INTEGER, idMachine INTEGER);
INSERT INTO TDevice VALUES ('M-A', 'disk a', 1, 1), ('M-B', 'disk b', 2, 2), ('M-B', 'disk c', 3, 2);
CREATE TABLE TRunAtStartBackup (idMachine INTEGER, BackupRunName TEXT);
INSERT INTO TRunAtStartBackup VALUES (1, 'nightly'), (2, NULL), (3, 'weekly');
CREATE TABLE TDrive (idDrive INTEGER PRIMARY KEY, idMachine INTEGER, Label TEXT, Description TEXT, Type INTEGER, Status INTEGER, Filesystem TEXT, DriveLeft INTEGER,
  FileSize1024pElmt, FileSize1024uElmt, FileSizeUnknown1024L1024u, FileSizeUnknownKnown1024L, FileSizeUnknownKnown1024u, RemainingSize1024p, RemainingSize1024u,
  RemainingSizeUnknown1024, RemainingSizePercentage, NetWork);
INSERT INTO TDrive (idMachine, Label, Description, Type, Status, Filesystem, DriveLeft) VALUES (1, 'p1::C', 'sys', 3, 1, 'NTFS', 10), (2, 'D', 'data', 3, 1, 'NTFS', 20);
CREATE TABLE TCounting (idMachine INTEGER, lcd_Date TEXT, interval INTEGER, BFile INTEGER, LFile INTEGER);
INSERT INTO TCounting VALUES (1, '2020-01-01', 1, 10, 11), (2, '2020-01-02', 2, 20, 21);
CREATE TABLE TExclusion (MachineID TEXT, Pattern TEXT, Recursive INTEGER, FullPath TEXT, Enabled INTEGER);
INSERT INTO TExclusion VALUES ('M-A', '*.tmp', 1, 'C:\a', 1), ('M-B', '*.bak', 0, 'D:\b', 0);
CREATE TABLE TFileType (Extension TEXT, MachineID TEXT, Description TEXT, DateModification TEXT);
INSERT INTO TFileType VALUES ('.doc', 'M-A', 'Word', '2020'), ('.xls', 'M-B', 'Excel', '2021');
CREATE TABLE TBackupSet (MachineID TEXT, BackupSetName TEXT, Schedule TEXT, Active INTEGER, LastRun TEXT, NextRun TEXT, Retention INTEGER, Compression INTEGER);
INSERT INTO TBackupSet VALUES ('M-A', 'docs', 'daily', 1, 'l1', 'n1', 5, 1), ('M-B', 'photos', 'weekly', 0, 'l2', 'n2', 9, 0);
CREATE TABLE TSchedule (idMachine INTEGER, Day INTEGER, Hour INTEGER, Minute INTEGER, Frequency INTEGER);
INSERT INTO TSchedule VALUES (1, 1, 2, 3, 4), (2, 5, 6, 7, 8);");
			// The TSelection labels are 'Docs', NULL and an empty string, so the 5.1 test can
			// check how both kinds of missing label are handled.
			Sql(inst.ProtectDb, @"
CREATE TABLE TFileType (Extension TEXT); INSERT INTO TFileType VALUES ('.a'), ('.b');
CREATE TABLE TVersion (v TEXT); CREATE VIEW viewTVersion AS SELECT * FROM TVersion;
CREATE TABLE TSelection (MachineID TEXT, idSelection INTEGER, Sensi INTEGER, FullPath TEXT, Type INTEGER, idParent INTEGER, DateModification TEXT, Flags INTEGER, Label TEXT);
INSERT INTO TSelection VALUES ('M-A', 1, 0, 'C:\docs', 1, 0, 'd1', 0, 'Docs'), ('M-A', 2, 0, 'C:\x', 1, 1, 'd2', 0, NULL), ('M-B', 3, 1, 'D:\p', 2, 0, 'd3', 1, '');");
		}

		[Fact]
		public void Steps455And48ResetAndRenameTheConfigTables()
		{
			// Both steps run with "4.5" as the installed version. The 4.8 step therefore works on
			// tables that 4.5.5 has just changed.
			using (var inst = new Installation())
			{
				MakeConfigDatabases(inst);

				new UpgradeScriptTo_4_5_5(inst.CommandLine("4.5")).Run();
				new UpgradeScriptTo_4_8(inst.CommandLine("4.5")).Run();

				// Machine 2 starts with 7, 8, 300 and 400. After the steps, its rights and traffic
				// counters must all be 0.
				Assert.Equal(new object[] { 0L, 0L, 0L, 0L }, Rows(inst.ConfigDb, "SELECT WRights, RRights, SentInBytes, ReceivedInBytes FROM TMachine WHERE idMachine = 2")[0]);
				Assert.Equal(0L, Scalar(inst.ConfigDb, "SELECT COUNT(*) FROM TObjectDownloadedFile"));
				Assert.Equal(0L, Scalar(inst.ConfigDb, "SELECT COUNT(*) FROM TCountingAll"));
				// TDevice's three rows survive under the new name, which is written
				// OldMergetTDevice here, with the lower-case t.
				Assert.Equal(3L, Scalar(inst.ConfigDb, "SELECT COUNT(*) FROM OldMergetTDevice"));
				// The IN list mixes names that should exist with names that should be gone. Only
				// OldMergeTCatalog, OldMergeTFile and version may come back, sorted by name, so a
				// leftover RightsTable, viewDrives or TDevice would change the joined text.
				Assert.Equal("OldMergeTCatalog,OldMergeTFile,version", Joined(inst.ConfigDb,
					"SELECT name FROM sqlite_master WHERE name IN ('OldMergeTCatalog', 'OldMergeTFile', 'version', 'RightsTable', 'viewDrives', 'TDevice') ORDER BY name"));
				Assert.Equal(0L, Scalar(inst.ProtectDb, "SELECT COUNT(*) FROM sqlite_master WHERE name IN ('viewTVersion', 'TVersion')"));
			}
		}

		[Fact]
		public void Step49EncryptsRunNamesKeepsNullsAndRebuildsViewDrives()
		{
			using (var inst = new Installation())
			{
				MakeConfigDatabases(inst);

				new UpgradeScriptTo_4_9(inst.CommandLine("4.8")).Run();

				// Rows are ordered by idMachine 1, 2 and 3, so the array is "nightly", NULL and
				// "weekly" in encrypted form.
				var names = Rows(inst.ConfigDb, "SELECT BackupRunName FROM TRunAtStartBackup ORDER BY idMachine").Select(r => (string)r[0]).ToArray();
				// Decrypting the non-null values must give back the plain names, and the NULL must
				// stay NULL rather than be encrypted.
				Assert.Equal(new[] { "nightly", null, "weekly" }, names.Select(n => n == null ? null : StringEncryption.Decrypt(n)));
				Assert.NotEqual("nightly", names[0]);

				// A second run that says 4.9 is installed must leave the stored text unchanged, so
				// names are not encrypted twice.
				new UpgradeScriptTo_4_9(inst.CommandLine("4.9")).Run();
				Assert.Equal(names, Rows(inst.ConfigDb, "SELECT BackupRunName FROM TRunAtStartBackup ORDER BY idMachine").Select(r => (string)r[0]));
				// The rebuilt view splits 'p1::C' into the label "C" and the perimeter "p1".
				Assert.Equal(new object[] { "C", "p1" }, Rows(inst.ConfigDb, "SELECT Label, idperimeter FROM viewDrives WHERE idMachine = 1")[0]);
				Assert.Equal(0L, Scalar(inst.ConfigDb, "SELECT BCatalogSnapshot FROM TDevice LIMIT 1"));
			}
		}

		[Fact]
		public void Step502AddsBSeLOnceAndARerunDoesNotFail()
		{
			using (var inst = new Installation())
			{
				MakeConfigDatabases(inst);

				new UpgradeScriptTo_5_0_2(inst.CommandLine("5.0")).Run();
				new UpgradeScriptTo_5_0_2(inst.CommandLine("5.0")).Run();

				Assert.Equal(1, Rows(inst.ConfigDb, "PRAGMA table_info(TCounting)").Count(r => (string)r[1] == "BSeL"));
				Assert.Equal(0L, Scalar(inst.ConfigDb, "SELECT BSeL FROM TCounting LIMIT 1"));
			}
		}

		/// <summary>
		/// Builds a Config4_8 without running its constructor and fills its private fields by
		/// reflection. It returns the object's SOAP form as text, the input the 4.9 step converts.
		/// A field name that Config4_8 lacks makes GetField return null and the call throw.
		/// </summary>
		static string SoapConfig48(bool autoLogin, string lastLogin, int width)
		{
			var type = typeof(Config4_8);
			var config = FormatterServices.GetUninitializedObject(type);
			void Set(string field, object value) => type.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(config, value);
			Set("_autoLogin", autoLogin);
			Set("_lastLogin", lastLogin);
			Set("_width", width);
			Set("_logins", new StringCollection { "ann", "bob" });
			Set("_columns", new[] { 1, 2, 3 });
			Set("_isFirstLaunch", false);
			using (var stream = new MemoryStream())
			{
				// With the Simple assembly style, assembly names are written without version,
				// culture or key.
				new SoapFormatter { AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple }.Serialize(stream, config);
				// The product wrote it from its assembly DorbeVex, the name that Config4_8's binder expects.
				return System.Text.Encoding.ASCII.GetString(stream.ToArray()).Replace("/DorbeVex.Common/Upgrade", "/DorbeVex.Common/DorbeVex");
			}
		}

		[Fact]
		public void Step49RewritesTheSchedulerSettingsAsXmlAndLeavesAnUnreadableFileAlone()
		{
			using (var inst = new Installation())
			{
				MakeConfigDatabases(inst);
				// The file has a .sqlite name, but it holds the SOAP text.
				string file = Path.Combine(inst.DataDir, "LANScheduler3.sqlite");
				File.WriteAllText(file, SoapConfig48(true, "carol", 321));

				new UpgradeScriptTo_4_9(inst.CommandLine("4.8")).Run();

				var xml = XElement.Load(file);
				Assert.Equal("Config", xml.Name.LocalName);
				// IsFirstLaunch is expected as "true" although _isFirstLaunch was serialized as
				// false. Columns is not checked.
				Assert.Equal("true", xml.Element("AutoLogin").Value);
				Assert.Equal("carol", xml.Element("LastLogin").Value);
				Assert.Equal("321", xml.Element("Width").Value);
				Assert.Equal("true", xml.Element("IsFirstLaunch").Value);
				Assert.Equal(new[] { "ann", "bob" }, xml.Element("Logins").Elements().Select(e => e.Value));

				// Text that cannot be deserialized must leave the file as it was, and the run must
				// not throw.
				File.WriteAllText(file, "not a configuration");
				new UpgradeScriptTo_4_9(inst.CommandLine("4.8")).Run();
				Assert.Equal("not a configuration", File.ReadAllText(file));
			}
		}

		[Fact]
		public void Step51CopiesEachMachineWithItsRowsIntoTheStorageDatabase()
		{
			// The "5.0" argument makes Installation create a storage TVersion table holding 5.0,
			// which the step updates to 5.1.
			using (var inst = new Installation("5.0"))
			{
				MakeConfigDatabases(inst);
				// Adds the columns that steps 4.9 and 5.0.2 would have added. Their non-zero
				// defaults (BSeL 3, snapshot 1 and 'snap') let the asserts tell copied values from
				// new defaults.
				Sql(inst.ConfigDb, "ALTER TABLE TCounting ADD COLUMN BSeL INTEGER DEFAULT 3; ALTER TABLE TDevice ADD COLUMN BCatalogSnapshot INTEGER DEFAULT 1; ALTER TABLE TDevice ADD COLUMN FCatalogSnapshot TEXT DEFAULT 'snap';");
				// Empty target tables. Traffic counters have their own TTraffic table, and several
				// tables gain an idMachine column next to MachineID.
				Sql(inst.StorageDb, @"
CREATE TABLE TMachine (idMachine INTEGER PRIMARY KEY, MachineName, BackupRunName, MachineDescription, RetentionInDays, ModificationScanFrequencyInDays, MasterKeyBackup, Version,
  LastLogonTimestamp, ConnectionMethod, OtpMachinePassword, BackupSetNeedsUpdate, DefaultSelectionInUse, NumberOfSimultaneousUpload, NumberOfSlicesRAM);
CREATE TABLE TSelection (MachineID, idSelection, Sensi, FullPath, Type, idParent, DateModification, Flags, Label);
CREATE TABLE TExclusion (idMachine, MachineID, Pattern, Recursive, FullPath, Enabled);
CREATE TABLE TFileType (Extension, MachineID, Description, DateModification);
CREATE TABLE TBackupSet (MachineID, BackupSetName, Schedule, Active, LastRun, NextRun, Retention, Compression, idMachine);
CREATE TABLE TSchedule (idMachine, Day, Hour, Minute, Frequency);
CREATE TABLE TCounting (idMachine, lcd_Date, interval, BFile, LFile, BSeL);
CREATE TABLE TDrive (idMachine, Label, Description, Type, Status, Filesystem, DriveLeft);
CREATE TABLE TTraffic (idMachine, SentInBytes, ReceivedInBytes);
CREATE TABLE TDevice (MachineID, DeviceName, DeviceType, BCatalogSnapshot, FCatalogSnapshot, idMachine);");

				new UpgradeScriptTo_5_1(inst.CommandLine("5.0")).Run();

				Assert.Equal(new object[] { "alpha", "run a", "first", 30L, 8L }, Rows(inst.StorageDb, "SELECT MachineName, BackupRunName, MachineDescription, RetentionInDays, NumberOfSlicesRAM FROM TMachine ORDER BY idMachine")[0]);
				Assert.Equal(2L, Scalar(inst.StorageDb, "SELECT COUNT(*) FROM TMachine"));
				// 'Docs' is kept, and both the NULL and the empty label are expected as "Unknown".
				Assert.Equal("Docs,Unknown,Unknown", Joined(inst.StorageDb, "SELECT Label FROM TSelection ORDER BY idSelection"));
				Assert.Equal(new object[] { "M-B", "*.bak", "D:\\b" }, Rows(inst.StorageDb, "SELECT MachineID, Pattern, FullPath FROM TExclusion WHERE MachineID = 'M-B'")[0]);
				Assert.Equal(new object[] { ".xls", "Excel" }, Rows(inst.StorageDb, "SELECT Extension, Description FROM TFileType WHERE MachineID = 'M-B'")[0]);
				Assert.Equal(new object[] { "photos", "weekly", 9L }, Rows(inst.StorageDb, "SELECT BackupSetName, Schedule, Retention FROM TBackupSet WHERE MachineID = 'M-B'")[0]);
				// Joined puts a space between values and a comma between rows, so machine 1's
				// schedule 1, 2, 3, 4 is followed by machine 2's.
				Assert.Equal("1 2 3 4,5 6 7 8", Joined(inst.StorageDb, "SELECT Day, Hour, Minute, Frequency FROM TSchedule ORDER BY Day"));
				// BSeL is 3 for both rows, the config default from the ALTER above, so the value
				// was copied rather than defaulted.
				Assert.Equal("10 3,20 3", Joined(inst.StorageDb, "SELECT BFile, BSeL FROM TCounting ORDER BY BFile"));
				Assert.Equal("sys,data", Joined(inst.StorageDb, "SELECT Description FROM TDrive ORDER BY rowid"));
				// The counters come from the config TMachine columns, 100/200 and 300/400, and
				// land as one row per machine.
				Assert.Equal("100 200,300 400", Joined(inst.StorageDb, "SELECT SentInBytes, ReceivedInBytes FROM TTraffic ORDER BY rowid"));
				Assert.Equal("disk a,disk b,disk c", Joined(inst.StorageDb, "SELECT DeviceName FROM TDevice ORDER BY rowid"));
				Assert.Equal("5.1", Scalar(inst.StorageDb, "SELECT Version FROM TVersion"));
			}
		}

		/// <summary>
		/// Two cases. In the first, the product is random and its old files sit under that name
		/// plus "Old", which is also passed as the product name. In the second, the product and old
		/// folder names are fixed, and the version is 6.4.5. Both start from storage version 7.2.
		/// </summary>
		[Theory]
		[InlineData(null, null, "7.2")]
		[InlineData("LANBackup", "LCD", "6.4.5")]
		public void AStorageStepMovesTheOldProductsFilesIntoTheCurrentDataFolder(string product, string oldName, string version)
		{
			using (var inst = new Installation("7.2", product))
			{
				string oldProduct = oldName ?? inst.Product + "Old";
				// The old folder lies under CommonApplicationData, outside Root.
				// Installation.Dispose deletes only Root and DataDir, so the finally block removes
				// this folder.
				string oldDir = DataDirOf(oldProduct);
				Directory.CreateDirectory(oldDir);
				try
				{
					File.WriteAllText(Path.Combine(oldDir, "a.txt"), "old a");
					File.WriteAllText(Path.Combine(oldDir, "b.txt"), "old b");
					// b.txt exists in both folders, so the asserts can show that the old file
					// replaces the current one.
					File.WriteAllText(Path.Combine(inst.DataDir, "b.txt"), "current b");

					// From LANBackup 6.4.5 the old files are under LCD, whatever name the installer gives.
					new UpgradeScriptTo_7_3(inst.CommandLine(version, oldName == null ? oldProduct : "Other")).Run();

					Assert.Equal("old a", File.ReadAllText(Path.Combine(inst.DataDir, "a.txt")));
					Assert.Equal("old b", File.ReadAllText(Path.Combine(inst.DataDir, "b.txt")));
					// Only files are checked. The emptied folder itself may remain.
					Assert.Empty(Directory.GetFiles(oldDir));
					Assert.Equal("7.3", Scalar(inst.StorageDb, "SELECT Version FROM TVersion"));
				}
				finally
				{
					Directory.Delete(oldDir, true);
				}
			}
		}
	}
}
