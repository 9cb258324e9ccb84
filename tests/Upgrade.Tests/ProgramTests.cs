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
				int code = inst.Run($"\"/AppDir:{inst.AppDir}\" /Version:7.2 /ProductName:{inst.Product}", out string output);

				Assert.True(code == 0, output + inst.LogText);
				Assert.Equal("7.3", Installation.Scalar(inst.StorageDb, "SELECT Version FROM TVersion"));
				Assert.Equal("NotificationShown", Installation.Scalar(inst.StorageDb, "SELECT PropertyName FROM DeleteNotificationShown"));
			}
		}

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
		public void AQuotedAppDirWithSpacesAndAVersionWithATrailingLetterAreAccepted()
		{
			using (var inst = new Installation("7.2"))
			{
				string appDir = Path.Combine(inst.Root, "app dir");
				Directory.Move(inst.AppDir, appDir);

				int code = inst.Run($"/ProductName:{inst.Product} /Version:7.2a \"/AppDir:{appDir}\"", out string output);

				Assert.True(code == 0, output + inst.LogText);
				Assert.Equal("7.3", Installation.Scalar(inst.StorageDb, "SELECT Version FROM TVersion"));
			}
		}
	}
}
