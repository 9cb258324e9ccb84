namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
	/// <summary>
	/// SQL of step 5.8: users are copied from the host connections, and each host connection whose
	/// user name is set gets a partition row for its user (partition name and default flag are
	/// parameters).
	/// </summary>
	internal static class UpgradeScriptFor5_8
	{
		public const string CopyAllUsers = "INSERT OR IGNORE INTO Users (Name) SELECT DISTINCT UserName FROM HostConnections WHERE IFNULL(UserName, '') <> ''";

		public const string CreatePartitionedHostConnections = "INSERT INTO PartitionedHostConnections (UserId, HostConnectionId, Partition, IsDefault) SELECT u.Id, h.Id, ?, ? FROM HostConnections h JOIN Users u ON u.Name = h.UserName";
	}

	/// <summary>
	/// SQL of step 5.9. A source path row without a StoreKey is the profile's passthrough path;
	/// the generated rows of that path share its Id and carry a StoreKey.
	/// </summary>
	internal static class UpgradeScriptFor5_9
	{
		public const string AddColumnIsIncrementsIndefinite_SourcePaths = "ALTER TABLE SourcePaths ADD COLUMN IsIncrementsIndefinite INTEGER NOT NULL DEFAULT 0";
		public const string AddColumnIsOutdatedQuantities_SourcePaths = "ALTER TABLE SourcePaths ADD COLUMN IsOutdatedQuantities INTEGER NOT NULL DEFAULT 0";
		public const string AddColumnIsNumIncrementsIndefinite_SourcePaths = "ALTER TABLE SourcePaths ADD COLUMN IsNumIncrementsIndefinite INTEGER NOT NULL DEFAULT 0";
		public const string AddColumnIsAutoIncremental_SourcePaths = "ALTER TABLE SourcePaths ADD COLUMN IsAutoIncremental INTEGER NOT NULL DEFAULT 0";
		public const string AddColumnIsOutdatedQuantities_Profiles = "ALTER TABLE Profiles ADD COLUMN IsOutdatedQuantities INTEGER NOT NULL DEFAULT 0";
		public const string AddColumnIsNumIncrementsIndefinite_Profiles = "ALTER TABLE Profiles ADD COLUMN IsNumIncrementsIndefinite INTEGER NOT NULL DEFAULT 0";
		public const string AddColumnIsIncrementsIndefinite_Profiles = "ALTER TABLE Profiles ADD COLUMN IsIncrementsIndefinite INTEGER NOT NULL DEFAULT 0";

		public const string SelectPassthroughSourcePaths = "SELECT Id, Profile FROM SourcePaths WHERE IFNULL(StoreKey, '') = ''";
		public const string SelectGeneratedSourcePaths = "SELECT Id, StoreKey, Profile, Path FROM SourcePaths WHERE IFNULL(StoreKey, '') <> ''";
		public const string SelectProfiles = "SELECT p.Profile, p.NextScheduledStartUtc, p.LastAttemptedStartUtc, s.Id, s.Path FROM Profiles p LEFT JOIN SourcePaths s ON s.Profile = p.Profile AND IFNULL(s.StoreKey, '') = ''";

		public const string UpdateSourcePath = "UPDATE SourcePaths SET Path = ? WHERE Id = ? AND Profile = ? AND IFNULL(StoreKey, '') = ''";
		public const string UpdateGeneratedSourcePath = "UPDATE SourcePaths SET Path = ? WHERE Id = ? AND StoreKey = ? AND Profile = ?";
		public const string UpdateProfileLocalTimes = "UPDATE Profiles SET NextScheduledStartUtc = ?, LastAttemptedStartUtc = ? WHERE Profile = ?";

		public const string ConvertScheduleUtcToLocalTimeFailure = "Failed to turn the schedule times of profile {0} from UTC into local time";
		public const string FetchSourcePathRowsFailure = "Failed to fetch the source path rows. {0}";
	}

	/// <summary>
	/// SQL of step 6.1.1: the new column starts as the placeholder 'MachineId', which UpdateMachineId
	/// replaces with the machine's name (placeholder and name are parameters).
	/// </summary>
	internal static class UpgradeScriptFor6_1_1
	{
		public const string AddColumnMachineId = "ALTER TABLE Profiles ADD COLUMN MachineId TEXT NOT NULL DEFAULT 'MachineId'";
		public const string CreateHostIdProfileIdUniqueIndex = "CREATE UNIQUE INDEX IF NOT EXISTS IX_Profiles_MachineId_Profile ON Profiles (MachineId, Profile)";
		public const string UpdateMachineId = "UPDATE Profiles SET MachineId = REPLACE(MachineId, ?, ?)";
	}
}
