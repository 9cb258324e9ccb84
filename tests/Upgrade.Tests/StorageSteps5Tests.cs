/*
 * Runs the storage steps from 5.2 to 6.1.1 against a storage database and data-folder files seeded
 * in each test, often chaining several steps with one command line. Where stored times are
 * converted, the test runs inside a TimeZoneScope for Europe/Berlin, so the expected UTC values
 * follow that zone's offsets. The "LocalTime" collection puts these tests in one xUnit collection,
 * so they do not run in parallel with the others in it. SettingsDb builds the settings databases
 * used by the 5.7.2 test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DorbeVex.Features.Upgrade.Hash;
using DorbeVex.Features.Upgrade.UpgradeScripts;
using Newtonsoft.Json.Linq;
using Xunit;
using static Upgrade.Tests.Installation;

namespace Upgrade.Tests
{
	/// <summary>Jobs 7 to 11: storage steps 5.2 to 5.9 and 6.1.1.</summary>
	[Collection("LocalTime")]
	public class StorageSteps5Tests
	{
		[Fact]
		public void Steps52To524()
		{
			using (var inst = new Installation("5.1"))
			{
				// kept.txt gets a recorded time an hour after its write time, and changed.txt one
				// a day before. A third path does not exist. After 5.2.2, only kept.txt is
				// expected in filesystem_watcher.
				string file = Path.Combine(inst.Root, "kept.txt");
				File.WriteAllText(file, "x");
				string changed = Path.Combine(inst.Root, "changed.txt");
				File.WriteAllText(changed, "y");
				File.WriteAllText(Path.Combine(inst.DataDir, "plugins_messages.dat"), "m");
				Sql(inst.StorageDb, @"
CREATE TABLE OPERATION (O_ID INTEGER PRIMARY KEY, O_DEVICE_UUID TEXT, O_STATUS INTEGER, O_TYPE INTEGER);
INSERT INTO OPERATION VALUES (1, 'dev-1', 1, 2), (2, 'dev-2', 3, 4);
CREATE TABLE VOLUME (VOLUME_UUID TEXT, V_UUID TEXT); INSERT INTO VOLUME VALUES ('vol-a', 'va'), ('vol-b', 'vb');
CREATE TABLE BACKUP_POLICY (P_ID INTEGER PRIMARY KEY, P_PRIORITY INTEGER); INSERT INTO BACKUP_POLICY VALUES (1, 0), (2, 1), (3, 2);
CREATE TABLE VOLUME_TO_FILE_REFERENCE (VTF_ID INTEGER PRIMARY KEY, VTF_VOLUME_UUID TEXT);
INSERT INTO VOLUME_TO_FILE_REFERENCE VALUES (1, 'vol-a'), (2, 'vol-b'), (3, 'gone'), (4, 'gone too');
CREATE TABLE version (version); INSERT INTO version VALUES ('5.1');
CREATE TABLE file_hashes (id INTEGER PRIMARY KEY, path TEXT, timest DATETIME);
CREATE TABLE filesystem_watcher (filehash INTEGER, path TEXT PRIMARY KEY, lastwritetimeutc DATETIME);
CREATE TABLE completed_backups (id INTEGER PRIMARY KEY, hash TEXT UNIQUE, path TEXT, orig_path TEXT);
INSERT INTO completed_backups VALUES (5, 'h1', 'p1', 'backup1'), (6, 'h2', 'p2', 'backup2');");
				Sql(inst.StorageDb, "INSERT INTO file_hashes VALUES (10, ?, ?), (11, ?, ?), (12, ?, ?)",
					file, DateTime.Now.AddHours(1), changed, DateTime.Now.AddDays(-1), Path.Combine(inst.Root, "missing"), DateTime.Now);
				// A recursive CTE inserts 5002 rows named w1 to w5002. After 5.2.3 and 5.2.4, only
				// w1, w2 and w3 are expected.
				Sql(inst.StorageDb, "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 5002) INSERT INTO filesystem_watcher (path) SELECT 'w' || i FROM n");

				var cmd = inst.CommandLine("5.1");
				new UpgradeScriptTo_5_2(cmd).Run();
				Assert.Equal("1 dev-1 1 2 0 0,2 dev-2 3 4 0 0", Joined(inst.StorageDb, "SELECT O_ID, O_DEVICE_UUID, O_STATUS, O_TYPE, O_APP_CAST_ARCH, O_SEED_REQUEST_COMPLETED FROM OPERATION ORDER BY O_ID"));
				// Priorities 0, 1 and 2 come out as 2, 1 and 0, and the new flag is 0.
				Assert.Equal("1 2 0,2 1 0,3 0 0", Joined(inst.StorageDb, "SELECT P_ID, P_PRIORITY, P_AppCastEnabled FROM BACKUP_POLICY ORDER BY P_ID"));
				Assert.Equal("NULL", Joined(inst.StorageDb, "SELECT V_AppCastEnabledSince FROM VOLUME LIMIT 1"));

				new UpgradeScriptTo_5_2_1(cmd).Run();
				// Each volume reference is mapped from VOLUME_UUID to V_UUID. The two unknown
				// references become NULL.
				Assert.Equal("1 va,2 vb,3 NULL,4 NULL", Joined(inst.StorageDb, "SELECT VTF_ID, VTF_VOLUME_UUID FROM VOLUME_TO_FILE_REFERENCE ORDER BY VTF_ID"));

				new UpgradeScriptTo_5_2_2(cmd).Run();
				Assert.False(File.Exists(Path.Combine(inst.DataDir, "plugins_messages.dat")));
				Assert.Equal("5.2.2", Scalar(inst.StorageDb, "SELECT version FROM version"));
				var watched = Rows(inst.StorageDb, "SELECT filehash, path FROM filesystem_watcher WHERE path NOT LIKE 'w%'");
				Assert.Equal(file, Assert.Single(watched)[1]);
				// The hash is BuzHash32 over the UTF-8 bytes of the lower-cased path.
				Assert.Equal((long)new BuzHash32().Hash(Encoding.UTF8.GetBytes(file.ToLowerInvariant())), watched[0][0]);
				// Both hash and path take the orig_path value, and a .db file named after it is
				// expected in the data folder.
				Assert.Equal("backup1 backup1,backup2 backup2", Joined(inst.StorageDb, "SELECT hash, path FROM completed_backups WHERE hash = path ORDER BY hash"));
				Assert.True(File.Exists(Path.Combine(inst.DataDir, "backup2.db")));

				new UpgradeScriptTo_5_2_3(cmd).Run();
				new UpgradeScriptTo_5_2_4(cmd).Run();
				Assert.Equal("w1,w2,w3", Joined(inst.StorageDb, "SELECT path FROM filesystem_watcher WHERE path LIKE 'w%' ORDER BY rowid"));
				Assert.Equal("5.2.4", Scalar(inst.StorageDb, "SELECT Version FROM TVersion"));
			}
		}

		[Fact]
		public void Steps53And54MoveHashesPlansItemsAndFilters()
		{
			using (var inst = new Installation("5.2.4"))
			{
				Sql(inst.StorageDb, @"
CREATE TABLE backup_plans (hash TEXT, type TEXT, path TEXT, modified TEXT, filter_include_subdirectories INTEGER, filter_subdirectories INTEGER, filter_file_types TEXT);
INSERT INTO backup_plans VALUES ('ph1', 't1', 'Plan1', 'm1', 1, 0, '*.doc'), ('ph2', 't2', 'Plan2', 'm2', 0, 1, '*.tmp');
CREATE TABLE file_hashes (filehash INTEGER, path TEXT, timest DATETIME);
CREATE TABLE backup_plans_settings (strname TEXT); INSERT INTO backup_plans_settings VALUES ('db_version'), ('other');
CREATE TABLE completed_backups (hash TEXT); INSERT INTO completed_backups VALUES ('c');
CREATE TABLE misc_plugins (hash TEXT PRIMARY KEY, type TEXT, value TEXT, timest TEXT); INSERT INTO misc_plugins VALUES ('stale', 'x', 'y', 'z');
CREATE TABLE loaded_plugins (assembly TEXT); INSERT INTO loaded_plugins VALUES ('a.treeview.dll'), ('b.dll');
CREATE TABLE backup_plans_files (hash TEXT, path TEXT, lastmodified TEXT, live_protect INTEGER);
INSERT INTO backup_plans_files VALUES ('ph1', 'C:\f1', 'l1', 1), ('ph2', 'C:\f2', 'l2', 0);
CREATE TABLE backup_plans_folders (plan_hash TEXT, folder TEXT, folder_modified TEXT, live_protect INTEGER);
INSERT INTO backup_plans_folders VALUES ('ph1', 'C:\d1', 'l3', 0), ('ph2', 'C:\d2', 'l4', 1);
CREATE TABLE plugins_watcher_settings (x); INSERT INTO plugins_watcher_settings VALUES (1);
CREATE TABLE backup_items (hash TEXT, path TEXT, timest TEXT, options INTEGER, PRIMARY KEY (hash, path));");
				// Hashes the same way as the 5.2.2 check. The file_hashes rows for Plan1 should
				// land in Plan1.db, and the one for Plan2 in Plan2.db.
				long Hash(string s) => new BuzHash32().Hash(Encoding.UTF8.GetBytes(s.ToLowerInvariant()));
				Sql(inst.StorageDb, "INSERT INTO file_hashes VALUES (?, 'a.txt', '2020-01-01 10:00:00'), (?, 'b.txt', '2020-01-02 10:00:00'), (?, 'c.txt', '2020-01-03 10:00:00')", Hash("Plan1"), Hash("Plan1"), Hash("Plan2"));
				// ph2 already has a JSON file, which must come through unchanged. ph1 gets one
				// built from its filter_file_types.
				File.WriteAllText(Path.Combine(inst.DataDir, "ph2.json"), "{\"ExcludeFilesFilter\": \"*.keep\"}");

				new UpgradeScriptTo_5_3(inst.CommandLine("5.2.4")).Run();
				new UpgradeScriptTo_5_4(inst.CommandLine("5.2.4")).Run();

				Assert.Equal("a.txt,b.txt", Joined(Path.Combine(inst.DataDir, "Plan1.db"), "SELECT path FROM filesystem_watcher ORDER BY path"));
				Assert.Equal("c.txt", Joined(Path.Combine(inst.DataDir, "Plan2.db"), "SELECT path FROM filesystem_watcher"));
				Assert.Equal("0 other 0", Joined(inst.StorageDb, "SELECT (SELECT COUNT(*) FROM file_hashes), (SELECT group_concat(strname) FROM backup_plans_settings), (SELECT COUNT(*) FROM completed_backups)"));
				Assert.Equal("ph1 t1 Plan1 m1,ph2 t2 Plan2 m2", Joined(inst.StorageDb, "SELECT * FROM misc_plugins ORDER BY hash"));
				// Only the treeview assembly is removed from loaded_plugins.
				Assert.Equal("b.dll", Joined(inst.StorageDb, "SELECT assembly FROM loaded_plugins"));
				// The options values show the flags. A file adds 1, a folder adds 1 and 8, and
				// live_protect adds 2. So f1 (live) is 3, f2 is 1, d1 is 9 and d2 (live) is 11.
				Assert.Equal("ph1 C:\\d1 l3 9,ph1 C:\\f1 l1 3,ph2 C:\\d2 l4 11,ph2 C:\\f2 l2 1", Joined(inst.StorageDb, "SELECT * FROM backup_items ORDER BY hash, path"));
				Assert.Equal("0 0 0", Joined(inst.StorageDb, "SELECT (SELECT COUNT(*) FROM backup_plans_files), (SELECT COUNT(*) FROM backup_plans_folders), (SELECT COUNT(*) FROM plugins_watcher_settings)"));
				var plan1 = JObject.Parse(File.ReadAllText(Path.Combine(inst.DataDir, "ph1.json")));
				Assert.Equal("*.doc", (string)plan1["IncludeFilesFilter"]);
				Assert.True((bool)plan1["IncludeFilterEnabled"]);
				Assert.Equal("{\"ExcludeFilesFilter\": \"*.keep\"}", File.ReadAllText(Path.Combine(inst.DataDir, "ph2.json")));
			}
		}

		[Fact]
		public void Steps56And57AddColumnsOnceAndTurnWatcherTimesIntoUtc()
		{
			using (new TimeZoneScope("Europe/Berlin"))
			using (var inst = new Installation("5.5"))
			{
				Sql(inst.StorageDb, "CREATE TABLE completed_backups (hash TEXT, ctime DATETIME)");
				string watcher = Path.Combine(inst.DataDir, "plugin_watcher-1.db");
				Sql(watcher, "CREATE TABLE filesystem_watcher (path TEXT PRIMARY KEY, lastwritetimeutc DATETIME); INSERT INTO filesystem_watcher VALUES ('a', '2020-07-01 12:00:00'), ('b', '2020-01-01 12:00:00')");

				new UpgradeScriptTo_5_6(inst.CommandLine("5.5")).Run();
				new UpgradeScriptTo_5_7(inst.CommandLine("5.5")).Run();

				// Running 5.6 and then 5.7 must add each of the five columns exactly once.
				Assert.Equal("hash ctime orig_path atime eftime eftime_size stream_id", string.Join(" ", Rows(inst.StorageDb, "PRAGMA table_info(completed_backups)").Select(r => r[1])));
				var times = Rows(watcher, "SELECT CAST(lastwritetimeutc AS TEXT) FROM filesystem_watcher ORDER BY path").Select(r => (string)r[0]).ToArray();
				// Local Berlin readings become UTC. A summer 12:00 is two hours ahead of UTC and
				// becomes 10:00Z. A winter 12:00 is one hour ahead and becomes 11:00Z.
				Assert.Equal(new[] { "2020-07-01 10:00:00Z", "2020-01-01 11:00:00Z" }, times);
			}
		}

		/// <summary>
		/// Creates a settings database whose DbVersion holds the given product text.
		/// FilesInSnapshot, MaxSizeCacheRecord and CleanupQueue each get one row, so clearing them
		/// shows as 0.
		/// </summary>
		static string SettingsDb(Installation inst, string name, string product)
		{
			string db = Path.Combine(inst.DataDir, name);
			Sql(db, @"CREATE TABLE LocalSettings (DbVersion TEXT); INSERT INTO LocalSettings VALUES (?);
CREATE TABLE Snapshots (Id INTEGER PRIMARY KEY, I TEXT, II INTEGER, FNV INTEGER, FDV INTEGER, T DATETIME, Size INTEGER, Files INTEGER, Folders INTEGER, ModifiedForTicksUtc INTEGER);
CREATE TABLE FilesInSnapshot (x); INSERT INTO FilesInSnapshot VALUES (1);
CREATE TABLE MaxSizeCacheRecord (x); INSERT INTO MaxSizeCacheRecord VALUES (1);
CREATE TABLE CleanupQueue (x); INSERT INTO CleanupQueue VALUES (1);", product);
			return db;
		}

		[Fact]
		public void Step572FixesSnapshotTimesOffByAZoneAndSkipsOtherDatabases()
		{
			using (var inst = new Installation("5.7"))
			{
				Sql(inst.StorageDb, "CREATE TABLE NetworkCredentialsPlus (Root TEXT, Username TEXT, Password TEXT)");
				// Stores encrypted credentials for the share, which the fourth snapshot row's UNC
				// path lies under.
				Sql(inst.StorageDb, "INSERT INTO NetworkCredentialsPlus VALUES ('\\\\srv\\share', 'u', ?)", VALSAFEN.SharedEverywhere.StringEncryption.Encrypt("pw"));
				string[] files = new[] { "f1", "f2", "f3" }.Select(f => Path.Combine(inst.Root, f)).ToArray();
				foreach (var f in files)
					File.WriteAllText(f, f);
				DateTime[] times = files.Select(f => File.GetLastWriteTimeUtc(f)).ToArray();
				string ours = SettingsDb(inst, "settings_v2.db", "SurveyorClient");
				// Row 1's time is two hours off the file's real write time, row 2's is seven
				// minutes off, and row 3's is exact. Only row 1 is expected to be reset.
				Sql(ours, "INSERT INTO Snapshots VALUES (1, ?, 7, 8, 9, ?, 5, 5, 5, 0), (2, ?, 7, 8, 9, ?, 5, 5, 5, 0), (3, ?, 7, 8, 9, ?, 5, 5, 5, 0), (4, '\\\\srv\\share\\f', 7, 8, 9, ?, 5, 5, 5, 0)",
					files[0], times[0].AddHours(2), files[1], times[1].AddMinutes(7), files[2], times[2], times[2]);
				string other = SettingsDb(inst, "settings_v1.db", "Other");

				new UpgradeScriptTo_5_7_2(inst.CommandLine("5.7")).Run();

				Assert.True(File.Exists(ours + ".v5.7.bak.db"));
				var rows = Rows(ours, "SELECT I, II, T, Size, ModifiedForTicksUtc FROM Snapshots ORDER BY Id");
				// Strings other than "-1" are parsed as UTC DateTimes, so the reset time compares
				// with the file's real write time.
				Assert.Equal(new object[] { "-1", -1L, times[0], 0L, -1L }, rows[0].Select(v => v is string s && s != "-1" ? (object)DateTime.Parse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal) : v));
				Assert.Equal(files[1], rows[1][0]);
				Assert.Equal(files[2], rows[2][0]);
				Assert.Equal("\\\\srv\\share\\f", rows[3][0]);
				Assert.Equal("0 0 0", Joined(ours, "SELECT (SELECT COUNT(*) FROM FilesInSnapshot), (SELECT COUNT(*) FROM MaxSizeCacheRecord), (SELECT COUNT(*) FROM CleanupQueue)"));
				// The other database has a different product text. It must keep its one row in
				// each table.
				Assert.Equal("1 1 1", Joined(other, "SELECT (SELECT COUNT(*) FROM FilesInSnapshot), (SELECT COUNT(*) FROM MaxSizeCacheRecord), (SELECT COUNT(*) FROM CleanupQueue)"));
			}
		}

		[Fact]
		public void Steps58And59And611()
		{
			using (new TimeZoneScope("Europe/Berlin"))
			using (var inst = new Installation("5.7.2"))
			{
				Sql(inst.StorageDb, @"
CREATE TABLE Users (Id INTEGER PRIMARY KEY, Name TEXT UNIQUE);
CREATE TABLE HostConnections (Id INTEGER PRIMARY KEY, Hostname TEXT, UserName TEXT);
INSERT INTO HostConnections VALUES (1, 'h1', 'ann'), (2, 'h2', 'bob'), (3, 'h3', 'ann');
CREATE TABLE PartitionedHostConnections (UserId INTEGER, HostConnectionId INTEGER, Partition TEXT, IsDefault INTEGER);
CREATE TABLE SourcePaths (Id INTEGER, Profile TEXT, StoreKey TEXT, Path TEXT);
INSERT INTO SourcePaths VALUES (1, 'p1', NULL, ''), (1, 'p1', 'k1', NULL), (2, 'p2', '', NULL), (2, 'p2', 'k2', 'keep'), (3, 'p3', NULL, 'set');
CREATE TABLE Profiles (Profile TEXT, NextScheduledStartUtc DATETIME, LastAttemptedStartUtc DATETIME);
INSERT INTO Profiles VALUES ('p1', '2020-07-01 10:00:00', '2020-01-01 10:00:00'), ('p2', '2020-07-02 10:00:00', '2020-01-02 10:00:00'), ('p3', NULL, NULL);");
				// Only p1 has a settings file. Its Storage/Path fills p1's empty and NULL paths,
				// while p2's empty path gets the temp path.
				File.WriteAllText(Path.Combine(inst.DataDir, "p1settings.db"), "<Settings><Storage><Path>/srv/p1</Path></Storage></Settings>");

				new UpgradeScriptTo_5_8(inst.CommandLine("5.7.2")).Run();
				new UpgradeScriptTo_5_9(inst.CommandLine("5.7.2")).Run();
				new UpgradeScriptTo_6_1_1(inst.CommandLine("5.7.2")).Run();

				// One user per distinct UserName, and one link per host connection with an empty
				// Partition (the double space) and IsDefault 1.
				Assert.Equal("ann h1  1,ann h3  1,bob h2  1", Joined(inst.StorageDb, "SELECT u.Name, h.Hostname, p.Partition, p.IsDefault FROM PartitionedHostConnections p JOIN Users u ON u.Id = p.UserId JOIN HostConnections h ON h.Id = p.HostConnectionId ORDER BY u.Name, h.Hostname"));
				// Ordering by Id, then by StoreKey with NULL as '', gives p1 without key, p1 k1,
				// p2 '', p2 k2, and then p3.
				Assert.Equal(new[] { "/srv/p1", "/srv/p1", Path.GetTempPath(), "keep", "set" }, Rows(inst.StorageDb, "SELECT Path FROM SourcePaths ORDER BY Id, IFNULL(StoreKey, '')").Select(r => r[0]));
				Assert.Equal(0L, Scalar(inst.StorageDb, "SELECT IsAutoIncremental + IsIncrementsIndefinite FROM SourcePaths LIMIT 1"));
				var p1 = Rows(inst.StorageDb, "SELECT NextScheduledStartUtc, LastAttemptedStartUtc, IsOutdatedQuantities, MachineId FROM Profiles WHERE Profile = 'p1'")[0];
				// The stored values 10:00 become 12:00 in summer and 11:00 in winter, shifted by
				// the Berlin offset.
				Assert.Equal(new DateTime(2020, 7, 1, 12, 0, 0), Convert.ToDateTime(p1[0]));
				Assert.Equal(new DateTime(2020, 1, 1, 11, 0, 0), Convert.ToDateTime(p1[1]));
				Assert.Equal(new object[] { 0L, Environment.MachineName }, p1.Skip(2));
				Assert.Equal("6.1.1", Scalar(inst.StorageDb, "SELECT Version FROM TVersion"));
			}
		}
	}
}
