/*
 * Checks library code that the upgrade uses: string encryption and hashing, an MD5 class against
 * the platform's, machine-scope data protection, the protected-data schema conversion, and
 * logging. It also covers small helpers for names, paths, strings and settings. ListLog keeps
 * formatted log lines in memory. Tests that log assign it to SharedLog.Log first, so their asserts
 * can search its Lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.TaskSheduler;
using DorbeVex.Common;
using DorbeVex.Common.DB;
using DorbeVex.Features.Upgrade;
using DorbeVex.Features.Upgrade.Settings;
using VALSAFEN.Client.Core.DB;
using VALSAFEN.Client.Core.DB.Repositories.Protect.Items;
using VALSAFEN.Client.Core.DB.Schemas;
using VALSAFEN.Client.Core.Domain;
using VALSAFEN.Operations;
using VALSAFEN.SharedContext.Logging;
using VALSAFEN.SharedEverywhere;
using Xunit;
using static Upgrade.Tests.Installation;

namespace Upgrade.Tests
{
	/// <summary>A log that keeps its entries, for the classes that take an ILog.</summary>
	sealed class ListLog : LoggerBase
	{
		/// <summary>
		/// Write locks Lines so that entries from several threads are added one at a time. Each
		/// entry is the level, a space, then the message formatted by FileLogger.Format.
		/// </summary>
		public readonly List<string> Lines = new List<string>();

		protected override void Write(LogLevel level, Exception exception, string message, object[] args)
		{
			lock (Lines)
				Lines.Add(level + " " + FileLogger.Format(message, args));
		}
	}

	/// <summary>Jobs 17 to 23: the library parts.</summary>
	public class LibraryTests
	{
		[Fact]
		public void StringEncryptionRoundTripsWithTheDefaultAndAGivenKey()
		{
			string secret = "pässwörd 123";
			// The default key and a given key must each round-trip. The two keys must give
			// different ciphertexts, Decrypt(null) must give an empty string, and the 64-bit hash
			// must be 0 for "", stable for equal text and different for "abc" and "abd".
			Assert.Equal(secret, StringEncryption.Decrypt(StringEncryption.Encrypt(secret)));
			string withKey = StringEncryption.Encrypt(secret, "my key");
			Assert.Equal(secret, StringEncryption.Decrypt(withKey, "my key"));
			Assert.NotEqual(withKey, StringEncryption.Encrypt(secret));
			Assert.Equal(string.Empty, StringEncryption.Decrypt(null));
			Assert.Equal(0, StringEncryption.GetInt64HashCode(""));
			Assert.Equal(StringEncryption.GetInt64HashCode("abc"), StringEncryption.GetInt64HashCode("abc"));
			Assert.NotEqual(StringEncryption.GetInt64HashCode("abc"), StringEncryption.GetInt64HashCode("abd"));
		}

		[Theory]
		[InlineData("")]
		[InlineData("abc")]
		[InlineData("a message exactly sixty-four bytes long, to test block handling!")]
		public void MD5AlgorithmGivesTheStandardDigest(string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			// The data sits at offset 10 with 10 spare bytes on each side. The offset and count
			// overload must read only the middle to match the platform digest.
			byte[] framed = new byte[data.Length + 20];
			Array.Copy(data, 0, framed, 10, data.Length);
			using (var md5 = MD5.Create())
			{
				Assert.Equal(md5.ComputeHash(data), new MD5Algorithm().ComputeHash(data));
				Assert.Equal(md5.ComputeHash(data), new MD5Algorithm().ComputeHash(framed, 10, data.Length));
			}
		}

		[Fact]
		public void StringProtectionRoundTripsWithAndWithoutAnEntropyKey()
		{
			// Unprotecting with the wrong entropy must throw CryptographicException. Protecting
			// null must throw ArgumentNullException. Unprotecting whitespace must return null
			// rather than throw.
			var protection = new StringProtection(DataProtectionScope.LocalMachine);
			Assert.Equal("secret", protection.Unprotect(protection.Protect("secret")));
			string withKey = protection.Protect("secret", "entropy");
			Assert.Equal("secret", protection.Unprotect(withKey, "entropy"));
			Assert.Throws<CryptographicException>(() => protection.Unprotect(withKey, "other"));
			Assert.Throws<ArgumentNullException>(() => protection.Protect(null));
			Assert.Null(protection.Unprotect("  "));
		}

		[Fact]
		public void ConvertProtectedDataSplitsPathsOnceAndKeepsTheFirstDuplicate()
		{
			using (var inst = new Installation())
			{
				string file = Path.Combine(inst.Root, "protect.db");
				// The file paths differ in case, and '/docs/a.txt' (size 99) repeats '/Docs/A.txt'
				// (size 10) in lower case.
				Sql(file, @"CREATE TABLE valsafenInformation (key TEXT, value TEXT); INSERT INTO valsafenInformation VALUES ('schemaVersion', '7.1.0');
CREATE TABLE ProtectedFiles (PF_rawid INTEGER PRIMARY KEY, FileName TEXT, Encrypted INTEGER, DataSize INTEGER, DataDateModifyUtc INTEGER, DataPartsCount INTEGER,
  EncryptedData BLOB, EncryptedDoublePasswordHash BLOB, KeyNonceSign BLOB, NoSign INTEGER);
INSERT INTO ProtectedFiles (FileName, Encrypted, DataSize) VALUES ('/Docs/A.txt', 1, 10), ('/docs/b.txt', 0, 20), ('/Other/c.txt', 1, 30), ('/docs/a.txt', 1, 99);");
				var db = new Database(new SqliteDatabaseAdapter(file));
				var log = new ListLog();
				SharedLog.Log = log;
				var schema = new DbSchemaProtect();

				schema.ConvertProtectedData(db, log);

				// Folders come out lower-cased and numbered in order of first appearance. Files
				// keep only their name, and the duplicate keeps the first row, with size 10, so 99
				// is dropped.
				Assert.Equal("1 /docs/,2 /other/", string.Join(",", Rows(file, "SELECT PF_rawid, FolderPath FROM ProtectedFolders ORDER BY PF_rawid").Select(r => r[0] + " " + r[1])));
				Assert.Equal("1 a.txt 10,1 b.txt 20,2 c.txt 30", string.Join(",", Rows(file, "SELECT ProtectedFolders_rawid, FileName, DataSize FROM ProtectedFiles ORDER BY FileName").Select(r => string.Join(" ", r))));
				Assert.Equal("7.2.0", Scalar(file, "SELECT value FROM valsafenInformation WHERE key = 'schemaVersion'"));
				Assert.Equal(3L, Scalar(file, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND name IN ('ProtectedFiles_ProtectedFolders_IX', 'ProtectedFolders_FolderPath_IX', 'SaveDirs_DirPath_IX')"));
				Assert.Equal(0L, Scalar(file, "SELECT COUNT(*) FROM sqlite_master WHERE name = '_ProtectedFiles'"));
				Assert.Contains(log.Lines, l => l.Contains("Converting Protected data"));

				// A second conversion must not split the paths again, so the counts stay at 3
				// files and 2 folders.
				schema.ConvertProtectedData(db, log);
				Assert.Equal(3L, Scalar(file, "SELECT COUNT(*) FROM ProtectedFiles"));
				Assert.Equal(2L, Scalar(file, "SELECT COUNT(*) FROM ProtectedFolders"));
			}
		}

		[Fact]
		public void RowsAndReflectedResultsConvertToNullableAndReferenceTargets()
		{
			var row = new DatabaseRow();
			row.Add("n", 5L);
			// The stored long 5 must convert to an int? of 5.
			Assert.Equal(5, row.As<int?>("n"));
			var builder = new StringBuilder("ab");
			// StringBuilder.Append returns the builder itself, so the reflected call must pass
			// that same object back.
			Assert.Same(builder, System.Reflection.ReflectionHelper.InvokeMethod<object>(builder, "Append", "c"));
		}

		[Fact]
		public void AppWorkingOperationWritesTheBannerThenTheInstanceLineAndTheShutdownText()
		{
			var log = new ListLog();
			SharedLog.Log = log;
			// The timed empty block must give the "Statistics test ran 1 times" line that is
			// checked at the end.
			using (this.Operation("Statistics test"))
			{
			}
			var operation = new AppWorkingOperation(() => log);

			operation.Publish();
			// Waits until at least two lines have arrived, for at most 100 × 20 ms, or 2 s.
			for (int i = 0; i < 100 && log.Lines.Count < 2; i++)
				System.Threading.Thread.Sleep(20);
			operation.Dispose();

			// The first entry is a multi-line banner, split on '\n' to find the .NET Framework
			// line.
			Assert.Contains("Instance ID", log.Lines[0]);
			Assert.Contains("[AppWorking] Product Name", log.Lines[0]);
			Assert.Contains(log.Lines[0].Split('\n'), l => l.StartsWith("[AppWorking] .NET Framework"));
			Assert.StartsWith("Info ----- Instance ", log.Lines[1]);
			Assert.Contains("Product shutdown", log.Lines.Last());
			Assert.Contains(log.Lines, l => l.StartsWith("Info Statistics: Statistics test ran 1 times in "));
		}

		[Fact]
		public void ScheduledTaskNamingBuildsTheFourNames()
		{
			// The parts are joined with spaces, and " (2010)" is appended when the flag is true.
			Assert.Equal("Backup Exchange Mail", ScheduledTaskNaming.GetExchangeTaskName("Backup", "Mail", false));
			Assert.Equal("Backup Exchange Mail (2010)", ScheduledTaskNaming.GetExchangeTaskName("Backup", "Mail", true));
			Assert.Equal("Backup MSSQL Db", ScheduledTaskNaming.GetMsSqlTaskName("Backup", "Db", false));
			Assert.Equal("Backup MSSQL Db (2010)", ScheduledTaskNaming.GetMsSqlTaskName("Backup", "Db", true));
		}

		[Fact]
		public void NetworkConnectionKnowsItsRootLoginAndAccess()
		{
			string folder = Path.GetTempPath();
			var guest = new NetworkConnection(folder, null);
			// A local folder's Root is "/". Only "/" itself counts as root.
			Assert.Equal("/", guest.Root);
			Assert.False(guest.IsRoot());
			Assert.True(new NetworkConnection("/", null).IsRoot());
			Assert.True(guest.IsGuestConnection);
			Assert.True(guest.CanAccess());
			// A random subfolder of the temp path does not exist, so it cannot be accessed.
			Assert.False(new NetworkConnection(Path.Combine(folder, Guid.NewGuid().ToString()), null).CanAccess());

			var bob = new NetworkConnection(folder, new NetworkCredential("bob", "pw"));
			Assert.Equal("bob", bob.Login);
			Assert.False(bob.IsGuestConnection);
			// Path and login are compared without case, but the password must match exactly.
			Assert.True(bob.IsSameAs(new NetworkConnection(folder.ToUpperInvariant(), new NetworkCredential("BOB", "pw"))));
			Assert.False(bob.IsSameAs(new NetworkConnection(folder, new NetworkCredential("bob", "other"))));
			Assert.False(bob.IsSameAs(guest));
			Assert.False(bob.IsSameAs(null));
			Assert.Throws<ArgumentNullException>(() => new NetworkConnection("", null));
		}

		[Fact]
		public void StringExtensionsHandleTheirEdgeCases()
		{
			Assert.Equal("a-b-", "aXbx".Replace("x", "-", StringComparison.OrdinalIgnoreCase));
			// SubstringEx cuts a length that runs past the end (2 + 10 on six letters gives
			// "cdef"), but a start beyond the end ("ab" at 3) throws.
			Assert.Equal("cdef", "abcdef".SubstringEx(2, 10));
			Assert.Throws<ArgumentOutOfRangeException>(() => "ab".SubstringEx(3, 1));
			// Three characters are kept, and "..." is appended.
			Assert.Equal("abc...", "abcdef".TruncateLongString(3));
			Assert.Equal("ab", "ab".Right(5));
			Assert.Equal("ing", "string".Right(3));
			Assert.True(((string)null).EqualsOrdinalNoCase(null));
			Assert.False("a".EqualsOrdinalNoCase(null));
			Assert.True(@"\\srv\share".IsUnc());
			Assert.True(" \t".IsNullOrWhiteSpace());
			Assert.Equal("a/", "a".AppendDirectorySeparator());
			Assert.Equal("a{{0}}", "a{0}".EscapeCharsForFormatting());
			Assert.Equal("x1", "x{0}".F(1));
			Assert.Equal("", ((object)null).ToStringOrEmpty());
		}

		[Fact]
		public void RegexesBackupOptionsAndFileAndFolder()
		{
			Assert.Matches(Regexes.GuidString, "{0F8FAD5B-D9CB-469F-A165-70867728950E}");
			Assert.DoesNotMatch(Regexes.GuidString, "not-a-guid");
			Assert.Matches(Regexes.IpAddress, "1.2.3.4:8080");
			Assert.True((BackupOption.IsOnlineBackup | BackupOption.IsFolder).Has(BackupOption.IsFolder));
			// Has is true only when every bit of the argument is set. IsOnlineBackup alone lacks
			// IsLiveProtect, so it gives false.
			Assert.False(BackupOption.IsOnlineBackup.Has(BackupOption.IsOnlineBackup | BackupOption.IsLiveProtect));

			var path = new FileAndFolder("/Data/Sub/File.TXT");
			// Both the folder and the file name are lower-cased. With false as the second
			// argument, the name keeps its case.
			Assert.Equal("/data/sub/", path.FolderPath);
			Assert.Equal("file.txt", path.FileName);
			Assert.False(new FileAndFolder("/data/").CanBeAFile);
			Assert.Equal("File.TXT", new FileAndFolder("File.TXT", false).FileName);
		}

		[Fact]
		public void UserSettingsRoundTripAndFallBackToDefaults()
		{
			using (var inst = new Installation())
			{
				// Points settings storage at the throwaway root, where a user's settings live as
				// "<name>.json", as the bob.json line relies on.
				UserSettings.CommonApplicationDataFolder = inst.Root;
				Assert.Null(UserSettings.Load("nobody").FolderTemp);

				var settings = UserSettings.Load("ann");
				settings.FolderTemp = "/tmp/ann";
				settings.IncludeFilterEnabled = true;
				settings.Save("ann");
				var loaded = UserSettings.Load("ann");
				Assert.Equal("/tmp/ann", loaded.FolderTemp);
				Assert.True(loaded.IncludeFilterEnabled);

				File.WriteAllText(Path.Combine(inst.Root, "bob.json"), "{ not json");
				// Unreadable JSON falls back to defaults, the same as a user with no file.
				Assert.Null(UserSettings.Load("bob").FolderTemp);
			}
		}

		[Fact]
		public void Config49SavesItsValuesAsXml()
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
			new Config4_9 { LastLogin = "dave", Width = 42, Columns = new[] { 7, 8 } }.SaveToXmlFile(file);
			var xml = XElement.Load(file);
			File.Delete(file);
			Assert.Equal("Config", xml.Name.LocalName);
			Assert.Equal("dave", xml.Element("LastLogin").Value);
			Assert.Equal("42", xml.Element("Width").Value);
			// Each value in Columns becomes its own child element.
			Assert.Equal(new[] { "7", "8" }, xml.Element("Columns").Elements().Select(e => e.Value));
		}
	}
}
