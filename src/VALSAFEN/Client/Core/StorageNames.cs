/*
 * Gathers constant names used across several namespaces: table and column names, flag values, a
 * task type number and file name patterns. The strings name database tables and columns, so
 * changing one makes SQL that uses it miss the existing data.
 */
namespace VALSAFEN.Client.Core
{
	/// <summary>
	/// The storage database's completed_backups table and the columns that 5.6 and 5.7 add.
	/// </summary>
	public static class CompletedBackupSqliteStorage
	{
		public const string SqliteTableName = "completed_backups";

		public static class SqliteTableFields
		{
			public const string OrigPath = "orig_path";
			public const string Ctime = "ctime";
			public const string Atime = "atime";
			public const string EFTime = "eftime";
			public const string EFTimeSize = "eftime_size";
			public const string StreamId = "stream_id";
		}
	}

	public static class KeyValueStorage
	{
		public static class StorageTableFields
		{
			/// <summary>
			/// The key column of the key-value table is named hash, whatever the constant's own
			/// name says.
			/// </summary>
			public const string StorageKeyName = "hash";
		}
	}
}

namespace VALSAFEN.Client.Core.Domain
{
	/// <summary>
	/// Each value is its own bit, so options combine with OR: IsOnlineBackup | IsFolder is 9, and
	/// HasFlag tests one option.
	/// </summary>
	[System.Flags]
	public enum BackupOption
	{
		IsOnlineBackup = 1,
		IsLiveProtect = 2,
		IsImagestream = 4,
		IsFolder = 8
	}

	public static class ImagestreamPolicy
	{
		public enum ImageStreamPolicyType
		{
			Replicate = 1
		}
	}
}

namespace VALSAFEN.Client.Core.DB.Schemas
{
	public static class Schema
	{
		public const string ProtectedFolders = "ProtectedFolders";
		public const string ProtectedFiles = "ProtectedFiles";

		/// <summary>
		/// A column that only the split file table has.
		/// </summary>
		public const string FolderPath = "ProtectedFolders_rawid";
	}
}

namespace VALSAFEN.Lib.Util
{
	public static class PropNames
	{
		public const string AuthorValsafenName = "VALSAFEN";
	}

	public enum TaskType
	{
		/// <summary>
		/// The value is explicit, so the number stays 3 however the enum's members change.
		/// </summary>
		NetworkCheck = 3
	}
}

namespace DorbeVex.Features.Backup
{
	public static class BackupPlanSqliteStorage
	{
		/// <summary>
		/// Columns of backup_plans.
		/// </summary>
		public static class DbTableFields
		{
			public const string PlanPath = "path";
			public const string FilterIncludeSubDirectories = "filter_include_subdirectories";
			public const string FilterSubDirectories = "filter_subdirectories";
			public const string FilterFileTypes = "filter_file_types";
		}
	}
}

namespace DorbeVex.Features.Upgrade.Settings
{
	public static class EventBackupSettingsViewModel
	{
		public const string EnableStorageCapacityEventRuleColumnName = "ENABLE_STORAGE_CAPACITY_EVENT_RULE";
		public const string ShowPreserveHostEventRuleColumnName = "SHOW_PRESERVE_HOST_EVENT_RULE";
	}
}

namespace DorbeVex.Client.Library.Core
{
	/// <summary>
	/// Name patterns added to a main task name pattern; {0} takes the task's own name.
	/// </summary>
	public static class DatabaseExtAppInfo
	{
		/// <summary>
		/// Each pattern is text appended to a main pattern: with the task name Main this one gives
		/// " Exchange Main", the leading space keeping it apart from the text before it.
		/// </summary>
		public const string FileNameAddExTaskNamePattern = " Exchange {0}";
		/// <summary>
		/// Without a {0} placeholder this pattern adds the same text for every task.
		/// </summary>
		public const string FileNameAddExTaskPost2010NamePattern = " (2010)";
		public const string FileNameAddSqlTaskNamePattern = " MSSQL {0}";
	}
}
