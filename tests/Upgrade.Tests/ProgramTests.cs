/*
 * Runs the built Upgrade.exe under mono through Installation.Run, with a fresh installation each
 * time. The tests check the exit code, the storage version reached and the log text. A failed exit
 * code reports the process output and the log in the assert message.
 */
using System.IO;
using Xunit;

namespace Upgrade.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void UpgradesAMinimalInstallationFrom72To73()
		{
			using (var inst = new Installation("7.2"))
			{
				// The /AppDir argument is quoted so that a path with spaces stays one argument.
				int code = inst.Run($"\"/AppDir:{inst.AppDir}\" /Version:7.2 /ProductName:{inst.Product}", out string output);

				Assert.True(code == 0, output + inst.LogText);
				Assert.Equal("7.3", Installation.Scalar(inst.StorageDb, "SELECT Version FROM TVersion"));
				// Reaching 7.3 also leaves a row in DeleteNotificationShown.
				Assert.Equal("NotificationShown", Installation.Scalar(inst.StorageDb, "SELECT PropertyName FROM DeleteNotificationShown"));
			}
		}

		[Fact]
		public void UpgradesAnInstallationFrom510To73()
		{
			using (var inst = new Installation("5.10"))
			{
				// Seeds a 5.10 storage database with the schema strings from StorageSteps6Tests
				// and two profiles, so every step from 5.10 to 7.3 runs.
				Installation.Sql(inst.StorageDb, StorageSteps6Tests.Storage510 + StorageSteps6Tests.TablesOf6 + "INSERT INTO Profiles VALUES ('p1'), ('p2');");

				int code = inst.Run($"/AppDir:{inst.AppDir} /Version:5.10 /ProductName:{inst.Product}", out string output);

				Assert.True(code == 0, output + inst.LogText);
				Assert.Equal("7.3", Installation.Scalar(inst.StorageDb, "SELECT Version FROM TVersion"));
				// After the steps, operation 1 has a rate of 2000 and profiles carry this
				// machine's name.
				Assert.Equal(2000L, Installation.Scalar(inst.StorageDb, "SELECT O_OPERATION_RATE FROM OPERATION WHERE O_ID = 1"));
				Assert.Equal(System.Environment.MachineName, Installation.Scalar(inst.StorageDb, "SELECT MachineId FROM Profiles LIMIT 1"));
			}
		}

		/// <summary>
		/// The cases are a missing /AppDir, an unknown switch, and a version that is not a number.
		/// Each must log a warning and exit with 1, without an unhandled exception or a FATAL
		/// entry.
		/// </summary>
		[Theory]
		[InlineData("/Version:7.2 /ProductName:P")]
		[InlineData("/AppDir:/x /Version:7.2 /ProductName:P /Colour:red")]
		[InlineData("/AppDir:/x /Version:seven /ProductName:P")]
		public void ABadCommandLineWarnsAndExits1(string arguments)
		{
			using (var inst = new Installation())
			{
				int code = inst.Run(arguments, out string output);

				Assert.Equal(1, code);
				Assert.Contains(" WARN ", inst.LogText);
				Assert.DoesNotContain("Unhandled", output);
				Assert.DoesNotContain("FATAL", inst.LogText);
			}
		}

		[Fact]
		public void TheFileLogWritesOneLineAnEntryAtOrAboveItsLevelAndNeverThrows()
		{
			using (var inst = new Installation())
			{
				// At Warn level, Info is dropped. Named placeholders are filled in order, and the
				// extra argument is ignored.
				var log = new VALSAFEN.SharedContext.Logging.FileLogger(inst.TempDir, "log", VALSAFEN.SharedContext.Logging.LogLevel.Warn);
				log.Info("hidden {0}", 1);
				log.Warn("copied {Old} to {New}", "a", "b", "extra");
				// Only one argument is given, so "{1}" stays as literal text. The exception
				// follows " | ".
				log.Error(new System.Exception("boom"), "brace {0} and {1}", "x");
				// A logger whose folder does not exist must not throw when it writes.
				new VALSAFEN.SharedContext.Logging.FileLogger(Path.Combine(inst.Root, "missing"), "log", VALSAFEN.SharedContext.Logging.LogLevel.Debug).Error("no folder");

				string[] lines = File.ReadAllLines(Path.Combine(inst.TempDir, "log"));
				Assert.Equal(2, lines.Length);
				Assert.EndsWith(" WARN copied a to b", lines[0]);
				Assert.Contains(" ERROR brace x and {1} | System.Exception: boom", lines[1]);
			}
		}

		[Fact]
		public void AQuotedAppDirWithSpacesAndAVersionWithATrailingLetterAreAccepted()
		{
			using (var inst = new Installation("7.2"))
			{
				string appDir = Path.Combine(inst.Root, "app dir");
				Directory.Move(inst.AppDir, appDir);

				// The switches come in a different order, and "7.2a" has a trailing letter. Both
				// must be accepted.
				int code = inst.Run($"/ProductName:{inst.Product} /Version:7.2a \"/AppDir:{appDir}\"", out string output);

				Assert.True(code == 0, output + inst.LogText);
				Assert.Equal("7.3", Installation.Scalar(inst.StorageDb, "SELECT Version FROM TVersion"));
			}
		}
	}
}
