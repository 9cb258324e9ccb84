/*
 * Tests the upgrade steps from storage version 5.9 through 7.3 against throwaway installations.
 * Each test builds an Installation at a starting version and seeds its SQLite files, JSON or XML
 * settings, log filter file or scheduled tasks. It then runs one or more UpgradeScriptTo_* steps
 * directly, in ascending order, or runs the whole upgrader through inst.Run, and checks the
 * results with the Sql, Joined, Scalar and Rows helpers. The LocalTime collection has
 * parallelization disabled, so these tests do not run alongside other collections. The task test
 * also registers real definitions through the TaskService library.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using DorbeVex.Client.Library;
using DorbeVex.Features.Upgrade.UpgradeScripts;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json.Linq;
using VALSAFEN.SharedEverywhere;
using Xunit;
using static Upgrade.Tests.Installation;

namespace Upgrade.Tests
{
	/// <summary>Jobs 12 to 16: storage steps 5.10 to 7.3, with the Task Scheduler stand-in.</summary>
	[Collection("LocalTime")]
	public class StorageSteps6Tests
	{
		/// <summary>
		/// The seed data holds the edge cases for step 5.10. Policy 3 repeats policy 1's UUID in a
		/// different case ('PA' against 'pa') for the same device, with a later P_UPDATED.
		/// OPERATION rows carry O_OPTIONS 5 and 1. One snapshot has NULL start and end times.
		/// </summary>
		const string Storage59 = @"
CREATE TABLE DEVICE (C_ID INTEGER PRIMARY KEY, C_UUID TEXT);
INSERT INTO DEVICE VALUES (1, 'd1'), (2, 'd2');
CREATE TABLE BACKUP_POLICY (P_ID INTEGER PRIMARY KEY, P_POLICY_UUID TEXT, P_DEVICE_UUID TEXT, P_NAME TEXT, P_TYPE INTEGER, P_SCHEDULE TEXT, P_PRIORITY INTEGER, P_OPTIONS INTEGER, P_UPDATED DATETIME);
INSERT INTO BACKUP_POLICY VALUES (1, 'pa', 'd1', 'old A', 0, 's', 1, 0, '2020-01-01'), (2, 'pb', 'd2', 'B', 0, 's', 2, 0, '2020-01-01'), (3, 'PA', 'd1', 'new A', 0, 's', 1, 0, '2021-01-01');
CREATE TABLE OPERATION_BUNDLE (OB_PID INTEGER, OB_DEVICE_UUID TEXT, OB_BUNDLE_UUID TEXT, OB_STARTED DATETIME, OB_BUNDLE_SIZE INTEGER, OB_TYPE INTEGER);
INSERT INTO OPERATION_BUNDLE VALUES (1, 'd1', 'b1', '2020-01-01', 10, 1), (2, 'd2', 'b2', '2020-01-02', 20, 2);
CREATE TABLE OPERATION_CLIENT (OC_PID INTEGER, OC_DEVICE_UUID TEXT, OC_EVENT INTEGER, OC_STARTED DATETIME, OC_ELAPSED INTEGER, OC_BUNDLE_UUID TEXT, OC_THREAD_ID INTEGER);
INSERT INTO OPERATION_CLIENT VALUES (2, 'd2', 1, '2020-01-01', 5, 'b2', 7), (3, 'd1', 2, '2020-01-02', 6, 'b1', 8);
CREATE TABLE RECOVERY_SNAPSHOT (SNP_POLICY_PID INTEGER, SNP_UUID TEXT, SNP_SNAPSHOT_UUID TEXT, SNP_START_TIME DATETIME, SNP_END_TIME DATETIME, SNP_BACKUP_SIZE INTEGER, SNP_BACKUP_COMPLETED INTEGER, SNP_CATALOG TEXT);
INSERT INTO RECOVERY_SNAPSHOT VALUES (1, 's1', 'ss1', '2020-01-01', '2020-01-02', 7, 1, 'c'), (2, 's2', 'ss2', NULL, NULL, 0, 0, 'c');
CREATE TABLE OPERATION (O_ID INTEGER PRIMARY KEY, O_PID INTEGER, O_DEVICE_UUID TEXT, O_SCHEDULE_UUID TEXT, O_TYPE INTEGER, O_STATUS INTEGER, O_MESSAGE TEXT, O_SET_UUID TEXT,
  O_OPERATION_UUID TEXT, O_BACKUP_UUID TEXT, O_STARTED DATETIME, O_UPDATED DATETIME, O_FINISHED DATETIME, O_DURATION INTEGER, O_SCHEDULE_TIME DATETIME, O_BYTES_TRANSFERRED INTEGER,
  O_DEST_BLOCK_LEVEL_SIZE INTEGER, O_OPTIONS INTEGER, O_APP_CAST_ARCH INTEGER, O_SEED_REQUEST_COMPLETED INTEGER);
INSERT INTO OPERATION VALUES (1, 1, 'd1', 'sc', 1, 1, 'm', 'set', 'op1', 'bk1', NULL, NULL, NULL, 10, NULL, 100, 0, 5, 0, 0),
  (2, 2, 'd2', 'sc', 1, 1, 'm', 'set', 'op2', 'bk2', NULL, NULL, NULL, 10, NULL, 200, 0, 1, 0, 0);
CREATE TABLE POLICY_IMAGESTREAM (PIS_UUID TEXT UNIQUE, PID_DEVICE_UUID TEXT, PID_POLICY_UUID TEXT, PID_POLICY_OBJECT INTEGER);";

		[Fact]
		public void Step510RebuildsTablesWithPolicyUuidsAndUpgradesDeviceDatabases()
		{
			using (var inst = new Installation("5.9"))
			{
				Sql(inst.StorageDb, Storage59);
				// The device database holds a POLICY_IMAGESTREAM with only PIS_UUID, so the step
				// must add the other columns to a table that already has rows.
				string device = Path.Combine(inst.DataDir, "device1.db");
				Sql(device, "CREATE TABLE POLICY_IMAGESTREAM (PIS_UUID TEXT); INSERT INTO POLICY_IMAGESTREAM VALUES ('x'), ('y');");

				new UpgradeScriptTo_5_10(inst.CommandLine("5.9")).Run();

				// Bundles map OB_PID to the policy's UUID: PID 1 becomes 'pa' and PID 2 becomes
				// 'pb'.
				Assert.Equal("pa b1,pb b2", Joined(inst.StorageDb, "SELECT OB_POLICY_UUID, OB_BUNDLE_UUID FROM OPERATION_BUNDLE ORDER BY OB_ID"));
				// Client rows keep the UUID of the exact policy their PID names, so PID 3 yields
				// 'PA' with no case folding here.
				Assert.Equal("pb b2,PA b1", Joined(inst.StorageDb, "SELECT OC_POLICY_UUID, OC_BUNDLE_UUID FROM OPERATION_CLIENT ORDER BY OC_ID"));
				Assert.Equal("pa s1 7 1,pb s2 0 0", Joined(inst.StorageDb, "SELECT SNP_POLICY_UUID, SNP_UUID, SNP_BACKUP_SIZE, SNP_BACKUP_COMPLETED FROM RECOVERY_SNAPSHOT ORDER BY SNP_ID"));
				// Both operations end with O_OPTIONS 1, including the row that started at 5.
				Assert.Equal("pa op1 1 100,pb op2 1 200", Joined(inst.StorageDb, "SELECT O_POLICY_UUID, O_OPERATION_UUID, O_OPTIONS, O_BYTES_TRANSFERRED FROM OPERATION ORDER BY O_ID"));
				// The two 'pa' policies collapse into one row that keeps the name of the
				// later-updated 'PA' row but the lower-case UUID, and every row gets
				// P_PRESERVE_POINTS 1.
				Assert.Equal("pa new A 1,pb B 1", Joined(inst.StorageDb, "SELECT P_POLICY_UUID, P_NAME, P_PRESERVE_POINTS FROM BACKUP_POLICY ORDER BY P_POLICY_UUID"));
				// The storage image-stream table starts empty and ends with one row for device d1
				// and policy 'pa', with type 1 and object 0.
				Assert.Equal("d1 pa 1 0", Joined(inst.StorageDb, "SELECT PID_DEVICE_UUID, PID_POLICY_UUID, PID_POLICY_TYPE, PID_POLICY_OBJECT FROM POLICY_IMAGESTREAM"));
				Assert.Equal(0L, Scalar(inst.StorageDb, "SELECT COUNT(*) FROM IMAGE_BACKUP"));
				// Existing device rows keep their UUIDs and take defaults: NULL device UUID, type
				// 0 and object 0.
				Assert.Equal("x NULL 0 0,y NULL 0 0", Joined(device, "SELECT PIS_UUID, PID_DEVICE_UUID, PID_POLICY_TYPE, PID_POLICY_OBJECT FROM POLICY_IMAGESTREAM ORDER BY PIS_UUID"));
			}
		}

		/// <summary>
		/// Each OPERATION row exercises one rate case for step 5.14, by status and duration,
		/// including a zero duration.
		/// </summary>
		internal const string Storage510 = @"
CREATE TABLE DEVICE (C_ID INTEGER PRIMARY KEY, C_UUID TEXT); INSERT INTO DEVICE VALUES (1, 'd1'), (2, 'd2');
CREATE TABLE BACKUP_POLICY (P_ID INTEGER PRIMARY KEY, P_POLICY_UUID TEXT, P_DATABASE_VERIFY_EMAIL_ADDRESSES TEXT);
INSERT INTO BACKUP_POLICY VALUES (1, 'pa', 'a@x.org'), (2, 'pb', NULL);
CREATE TABLE OPERATION (O_ID INTEGER PRIMARY KEY, O_STATUS INTEGER, O_BYTES_TRANSFERRED INTEGER, O_DURATION INTEGER);
INSERT INTO OPERATION VALUES (1, 1, 3000, 1500), (2, 3, 10, 20), (3, 4, 10, 5), (4, 2, 10, 0);
CREATE TABLE OPERATION_BUNDLE (OB_ID INTEGER PRIMARY KEY);";

		/// <summary>The tables that steps 6.1.1 to 7.3 read, empty.</summary>
		internal const string TablesOf6 = @"
CREATE TABLE Profiles (Profile TEXT); CREATE TABLE Computer (Id INTEGER PRIMARY KEY, Hostname TEXT, ProxyName TEXT, ProxyUsername TEXT); CREATE TABLE Subscription (Id INTEGER PRIMARY KEY, Password TEXT);
CREATE TABLE Account (Id INTEGER PRIMARY KEY, ProxyPassword TEXT); CREATE TABLE Scheduler (Guid TEXT, TargetType INTEGER); CREATE TABLE SetHostGuid (Hostname TEXT, HostGuid TEXT);";

		[Fact]
		public void Steps511To517()
		{
			using (var inst = new Installation("5.10"))
			{
				Sql(inst.StorageDb, Storage510);
				// d1 mixes values under default program-data and temp paths with a custom D:
				// folder, so the test can see which folder settings get cleared.
				File.WriteAllText(Path.Combine(inst.DataDir, "d1.json"), "{\"Language\": \"fr-FR\", \"FolderLocalBackup\": \"C:\\\\ProgramData\\\\DorbeVex\\\\local\", \"FolderRecovery\": \"D:\\\\mine\", \"FolderTemp\": \"c:\\\\dorbevex\\\\tmp\"}");
				File.WriteAllText(Path.Combine(inst.DataDir, "d2.json"), "{\"FolderTemp\": \"E:\\\\tmp\"}");

				// The steps run one after another against the same installation, each built with
				// the 5.10 command line.
				foreach (var step in new UpgradeScript[] { new UpgradeScriptTo_5_11(inst.CommandLine("5.10")), new UpgradeScriptTo_5_13(inst.CommandLine("5.10")),
					new UpgradeScriptTo_5_14(inst.CommandLine("5.10")), new UpgradeScriptTo_5_15(inst.CommandLine("5.10")), new UpgradeScriptTo_5_17(inst.CommandLine("5.10")) })
					step.Run();

				var addresses = Rows(inst.StorageDb, "SELECT P_DATABASE_VERIFY_EMAIL_ADDRESSES FROM BACKUP_POLICY ORDER BY P_ID");
				// Non-null verify addresses are stored encrypted with StringEncryption, while a
				// NULL address stays NULL.
				Assert.Equal("a@x.org", StringEncryption.Decrypt((string)addresses[0][0]));
				Assert.Null(addresses[1][0]);
				Assert.Equal("0 0 0 0", Joined(inst.StorageDb, "SELECT P_DAILY_LOCAL_BACKUP_ENABLED, P_ENABLE_STORAGE_CAPACITY_EVENT_RULE, P_SHOW_PRESERVE_HOST_EVENT_RULE, P_SHOW_ENDPOINTS_IN_TASKBAR FROM BACKUP_POLICY LIMIT 1"));
				// The rate is bytes times 1000 divided by duration: 3000*1000/1500 = 2000 and
				// 10*1000/20 = 500. Status 4 gives 0 even though 10*1000/5 would be 2000, and a
				// zero duration gives 0 instead of dividing.
				Assert.Equal("2000,500,0,0", Joined(inst.StorageDb, "SELECT O_OPERATION_RATE FROM OPERATION ORDER BY O_ID"));
				// OPERATION_BUNDLE has no rows, so this count only proves that the
				// OB_OPERATION_RATE column now exists, because the query would fail without it.
				Assert.Equal(0L, Scalar(inst.StorageDb, "SELECT COUNT(OB_OPERATION_RATE) FROM OPERATION_BUNDLE"));
				var d1 = JObject.Parse(File.ReadAllText(Path.Combine(inst.DataDir, "d1.json")));
				// The two default-folder values become empty strings, while the language and the
				// custom recovery folder survive.
				Assert.Equal(new[] { "fr-FR", "", "D:\\mine", "" }, new[] { "Language", "FolderLocalBackup", "FolderRecovery", "FolderTemp" }.Select(k => (string)d1[k]));
				// d2 is compared as raw text, so a file with nothing to clear must not be
				// rewritten or reserialized.
				Assert.Equal("{\"FolderTemp\": \"E:\\\\tmp\"}", File.ReadAllText(Path.Combine(inst.DataDir, "d2.json")));

				// Rolling TVersion back and setting both flags to 1 checks that the full run does
				// not reset values that are already enabled.
				Sql(inst.StorageDb, "UPDATE TVersion SET Version = '5.14'; UPDATE BACKUP_POLICY SET P_ENABLE_STORAGE_CAPACITY_EVENT_RULE = 1, P_SHOW_PRESERVE_HOST_EVENT_RULE = 1;" + TablesOf6);
				int code = inst.Run($"/AppDir:{inst.AppDir} /Version:5.14 /ProductName:{inst.Product}", out string output);
				// The failure message carries the console output and the log, so a non-zero exit
				// code shows why it failed.
				Assert.True(code == 0, output + inst.LogText);
				Assert.Equal("1 1,1 1", Joined(inst.StorageDb, "SELECT P_ENABLE_STORAGE_CAPACITY_EVENT_RULE, P_SHOW_PRESERVE_HOST_EVENT_RULE FROM BACKUP_POLICY"));
			}
		}

		[Fact]
		public void Step620ProtectsTheClientGuidAndLeavesAValueThatIsNotAGuid()
		{
			using (var inst = new Installation("6.1.1"))
			{
				string file = Path.Combine(inst.DataDir, "perfect-computer-xyz098a.config.xml");
				string guid = Guid.NewGuid().ToString();
				File.WriteAllText(file, "<Config><Name>pc</Name><ClientGuid>" + guid + "</ClientGuid></Config>");

				// The GUID is replaced by its DPAPI LocalMachine-protected UTF-8 bytes in Base64,
				// and sibling elements such as Name are kept.
				new UpgradeScriptTo_6_2_0(inst.CommandLine("6.1.1")).Run();

				var stored = XElement.Load(file).Element("ClientGuid").Value;
				Assert.Equal(guid, Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.LocalMachine)));
				Assert.Equal("pc", XElement.Load(file).Element("Name").Value);

				string notGuid = "<Config><ClientGuid>not-a-guid</ClientGuid></Config>";
				File.WriteAllText(file, notGuid);
				new UpgradeScriptTo_6_2_0(inst.CommandLine("6.1.1")).Run();
				// A ClientGuid that does not parse as a GUID leaves the file byte-for-byte
				// unchanged.
				Assert.Equal(notGuid, File.ReadAllText(file));
			}
		}

		/// <summary>
		/// Registers a task with one ExecAction whose arguments are "-x" and working directory
		/// "/old", then creates or replaces it under the given user with an interactive-token logon
		/// and no password.
		/// </summary>
		static void Register(string name, string author, string path, TaskRunLevel level, string user = "alice")
		{
			var definition = new TaskDefinition();
			definition.RegistrationInfo.Author = author;
			definition.Actions.Add(new ExecAction(path, "-x", "/old"));
			definition.Principal.RunLevel = level;
			new TaskService().RootFolder.RegisterTaskDefinition(name, definition, TaskCreation.CreateOrUpdate, user, null, TaskLogonType.InteractiveToken);
		}

		/// <summary>
		/// Single() throws unless the task has exactly one action, which guards against a step
		/// adding actions instead of editing them.
		/// </summary>
		static ExecAction ActionOf(string name) => (ExecAction)new TaskService().GetTask(name).Definition.Actions.Single();

		[Fact]
		public void Steps63And64MoveSecretsAndRepointTheProductsTasks()
		{
			// The store folder is removed before and after the test, so tasks from an earlier run
			// cannot affect the assertions.
			if (Directory.Exists(TaskFolder.StoreFolder))
				Directory.Delete(TaskFolder.StoreFolder, true);
			using (var inst = new Installation("6.2.0"))
			{
				string schedulerGuid = Guid.NewGuid().ToString();
				// Only the entry with TargetType 3 supplies the GUID that the repointed task must
				// pass; the 'other' entry with type 1 must be ignored.
				Sql(inst.StorageDb, @"CREATE TABLE Computer (Id INTEGER PRIMARY KEY, Hostname TEXT, ProxyName TEXT, ProxyUsername TEXT);
CREATE TABLE Subscription (Id INTEGER PRIMARY KEY, Password TEXT); CREATE TABLE Account (Id INTEGER PRIMARY KEY, ProxyPassword TEXT);
CREATE TABLE Scheduler (Guid TEXT, TargetType INTEGER); INSERT INTO Scheduler VALUES (?, 3), ('other', 1);", schedulerGuid);
				// Computer 2 has an empty ProxyName, which must stay empty rather than be
				// encrypted.
				Sql(inst.StorageDb, "INSERT INTO Computer VALUES (1, ?, ?, NULL), (2, ?, '', NULL)", StringEncryption.Encrypt("host1"), StringEncryption.Encrypt("proxy1"), StringEncryption.Encrypt("host2"));
				Sql(inst.StorageDb, "INSERT INTO Subscription VALUES (1, ?), (2, ?)", StringEncryption.Encrypt("pw1"), StringEncryption.Encrypt("pw2"));
				Sql(inst.StorageDb, "INSERT INTO Account VALUES (1, ?), (2, NULL)", StringEncryption.Encrypt("ppw"));
				// The first task is repointed. The second task shares an executable with the third
				// but has a different author, so their run levels show whether matching goes by
				// author.
				Register("DorbeVex", "VALSAFEN", @"C:\old\Updater.exe", TaskRunLevel.Highest);
				Register("Backup", "OnlineBackup", @"C:\app\OnlineBackup.exe", TaskRunLevel.Highest);
				Register("Foreign", "Someone", @"C:\app\OnlineBackup.exe", TaskRunLevel.Highest);

				new UpgradeScriptTo_6_3(inst.CommandLine("6.2.0")).Run();
				new UpgradeScriptTo_6_4(inst.CommandLine("6.2.0")).Run();

				// Step 6.3 moves every StringEncryption value to StringProtection with machine
				// scope, and this helper reads each one back through it.
				var protection = new StringProtection(DataProtectionScope.LocalMachine);
				string Clear(string sql) => protection.Unprotect((string)Scalar(inst.StorageDb, sql));
				Assert.Equal("host1 proxy1 host2 pw1 pw2 ppw", string.Join(" ", new[] { "SELECT Hostname FROM Computer WHERE Id = 1", "SELECT ProxyName FROM Computer WHERE Id = 1",
					"SELECT Hostname FROM Computer WHERE Id = 2", "SELECT Password FROM Subscription WHERE Id = 1", "SELECT Password FROM Subscription WHERE Id = 2", "SELECT ProxyPassword FROM Account WHERE Id = 1" }.Select(Clear)));
				Assert.Equal("", Scalar(inst.StorageDb, "SELECT ProxyName FROM Computer WHERE Id = 2"));
				var action = ActionOf("DorbeVex");
				// The action now runs the launcher in AppDir with "-c" and the scheduler GUID, and
				// uses AppDir as its working directory.
				Assert.Equal(Path.Combine(inst.AppDir, "OnlineBackup.exe") + " -c " + schedulerGuid + " " + inst.AppDir, action.Path + " " + action.Arguments + " " + action.WorkingDirectory);
				// Re-registering keeps the task's original user.
				Assert.Equal("alice", new TaskService().GetTask("DorbeVex").Definition.Principal.UserId);
				Assert.Equal(TaskRunLevel.LUA, new TaskService().GetTask("Backup").Definition.Principal.RunLevel);
				// The task with the foreign author keeps Highest although it runs the same
				// executable as the lowered task.
				Assert.Equal(TaskRunLevel.Highest, new TaskService().GetTask("Foreign").Definition.Principal.RunLevel);

				// A task that already runs the launcher, and a scheduler with several network-check entries, are left alone.
				Register("DorbeVex", "VALSAFEN", "OnlineBackup.exe", TaskRunLevel.LUA);
				// Resetting TVersion to 6.2 and emptying the secret tables lets step 6.3 run again
				// with nothing left to re-encrypt.
				Sql(inst.StorageDb, "UPDATE TVersion SET Version = '6.2'; DELETE FROM Computer; DELETE FROM Subscription; DELETE FROM Account;");
				new UpgradeScriptTo_6_3(inst.CommandLine("6.2.0")).Run();
				// A task that already runs the launcher keeps its "-x" arguments.
				Assert.Equal("-x", ActionOf("DorbeVex").Arguments);
				Register("DorbeVex", "VALSAFEN", @"C:\old\Updater.exe", TaskRunLevel.LUA);
				// A second TargetType 3 entry makes the choice ambiguous, so the old path must be
				// left in place.
				Sql(inst.StorageDb, "UPDATE TVersion SET Version = '6.2'; INSERT INTO Scheduler VALUES ('second', 3)");
				new UpgradeScriptTo_6_3(inst.CommandLine("6.2.0")).Run();
				Assert.Equal(@"C:\old\Updater.exe", ActionOf("DorbeVex").Path);
			}
			Directory.Delete(TaskFolder.StoreFolder, true);
		}

		[Fact]
		public void Steps65To73UpgradeAccountDatabasesLogFiltersAndStorageTables()
		{
			using (var inst = new Installation("6.4"))
			{
				// Two account databases check that every file matching the account name pattern
				// gets upgraded, not just the first.
				string[] accounts = new[] { "OnlineBackupAccount.00000001.dat", "OnlineBackupAccount.00000002.dat" }.Select(a => Path.Combine(inst.DataDir, a)).ToArray();
				foreach (var account in accounts)
					Sql(account, "CREATE TABLE AccountSet (Id INTEGER); INSERT INTO AccountSet VALUES (1), (2);");
				string filter = Path.Combine(inst.DataDir, "OnlineBackupLog01.comm");
				File.WriteAllText(filter, "ClientWatchdog;ClientBackup;Other");
				Sql(inst.StorageDb, "CREATE TABLE SetHostGuid (Hostname TEXT, HostGuid TEXT); INSERT INTO SetHostGuid VALUES ('h1', 'g1'), ('h2', 'g2');");

				foreach (var step in new UpgradeScript[] { new UpgradeScriptTo_6_5(inst.CommandLine("6.4")), new UpgradeScriptTo_6_5_8(inst.CommandLine("6.4")),
					new UpgradeScriptTo_6_6(inst.CommandLine("6.4")), new UpgradeScriptTo_6_9(inst.CommandLine("6.4")), new UpgradeScriptTo_7_3(inst.CommandLine("6.4")) })
					step.Run();

				foreach (var account in accounts)
				{
					// Each AccountSet row gains the notification columns with the defaults 60, 90
					// and 2, and BackupCriticalAlertsOnServer set to 1.
					Assert.Equal("60 90 2 1", Joined(account, "SELECT NotificationKeepAliveTime, NotificationWriteTimeout, NotificationExcessiveTimeout, BackupCriticalAlertsOnServer FROM AccountSet LIMIT 1"));
					Assert.Equal(0L, Scalar(account, "SELECT COUNT(*) FROM LastNotifyVersionState"));
				}
				// Log filter tokens are renamed in place, and tokens that are not known, such as
				// "Other", are kept in order.
				Assert.Equal("NotificationClient;MainClient;Other", File.ReadAllText(filter));
				Assert.Equal("h1 g1,h2 g2", Joined(inst.StorageDb, "SELECT Hostname, HostGuid FROM SetHostGuid ORDER BY Hostname"));
				// SQLite's LIKE ignores ASCII case, so the query lists every table or index whose
				// name starts with "Ignore", sorted and joined by spaces.
				Assert.Equal("IgnoreDiskPath IgnorePath IgnorePath_AccountEmail", Joined(inst.StorageDb, "SELECT group_concat(name, ' ') FROM (SELECT name FROM sqlite_master WHERE name LIKE 'Ignore%' AND name NOT LIKE 'sqlite%' ORDER BY name)"));
				// The new DeleteNotificationShown table is seeded with a single row: the name
				// NotificationShown and the value 0.
				Assert.Equal("NotificationShown 0", Joined(inst.StorageDb, "SELECT * FROM DeleteNotificationShown"));
				// TVersion ends at the last step run, 7.3, which shows that each step records its
				// own version.
				Assert.Equal("7.3", Scalar(inst.StorageDb, "SELECT Version FROM TVersion"));
			}
		}
	}
}
