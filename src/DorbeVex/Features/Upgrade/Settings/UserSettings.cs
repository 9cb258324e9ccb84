/*
 * Loads and saves one user's settings file in the folder held by the static
 * CommonApplicationDataFolder, which must be set first. A load that yields nothing returns a new
 * default instance.
 */
using System.IO;
using DorbeVex.Common;

namespace DorbeVex.Features.Upgrade.Settings
{
	public class UserSettings : UserSettingsBase
	{
		public static string CommonApplicationDataFolder
		{
			get;
			set;
		}

		private UserSettings()
		{
		}

		private static string GetSettingsFilePath(string userName)
		{
			return Path.Combine(CommonApplicationDataFolder, GetFileName(userName));
		}

		public static UserSettings Load(string userName)
		{
			return Load<UserSettings>(GetSettingsFilePath(userName), Program.Log) ?? new UserSettings();
		}

		public void Save(string userName)
		{
			Save<UserSettings>(GetSettingsFilePath(userName));
		}
	}
}
