using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALSAFEN.SharedContext.Logging;

namespace DorbeVex.Common
{
	/// <summary>
	/// Settings of one user, kept as one JSON file named by GetFileName.
	/// </summary>
	public abstract class UserSettingsBase
	{
		private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
		{
			ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
		};

		public string IncludeFilesFilter { get; set; }

		public string ExcludeFilesFilter { get; set; }

		public bool IncludeFilterEnabled { get; set; }

		public bool ExcludeFilterEnabled { get; set; }

		public string FolderLocalBackup { get; set; }

		public string FolderRecovery { get; set; }

		public string FolderTemp { get; set; }

		/// <summary>
		/// The file's other settings, which this class does not model; Save writes them back.
		/// </summary>
		[JsonExtensionData]
		private IDictionary<string, JToken> OtherSettings { get; set; }

		protected static string GetFileName(string userName)
		{
			return userName + ".json";
		}

		/// <summary>
		/// Null when there is no file or it can't be read; the reason is logged.
		/// </summary>
		protected static T Load<T>(string path, ILog log) where T : UserSettingsBase
		{
			try
			{
				if (!File.Exists(path))
				{
					log.Debug("No user settings file {0}", path);
					return null;
				}
				return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), JsonSettings);
			}
			catch (Exception ex)
			{
				log.Warn(ex, "User settings file {0} can't be read", path);
				return null;
			}
		}

		protected void Save<T>(string path) where T : UserSettingsBase
		{
			File.WriteAllText(path, JsonConvert.SerializeObject(this, typeof(T), Formatting.Indented, JsonSettings));
		}
	}
}
