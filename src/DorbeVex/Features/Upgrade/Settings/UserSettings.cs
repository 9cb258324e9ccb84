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
			string path = Path.Combine(UserSettings.CommonApplicationDataFolder, UserSettings.GetFileName(userName));
			return path;
		}

		public static UserSettings Load(string userName)
		{
			// When nothing can be loaded, empty default settings are returned, so callers never
			// receive null.
			UserSettings settings = (UserSettingsBase.Load<UserSettings>(UserSettings.GetSettingsFilePath(userName), Program.Log)) ?? new UserSettings();
			return settings;
		}

		public void Save(string userName)
		{
			this.Save<UserSettings>(UserSettings.GetSettingsFilePath(userName));
		}
	}
}
