/*
 * Builds scheduled-task name patterns by appending suffixes from DatabaseExtAppInfo to a caller's
 * main pattern, then fills a pattern with a task name through string.Format.
 */
namespace DorbeVex.Client.Library.Core.TaskSheduler
{
	public static class ScheduledTaskNaming
	{
		public static string GetExchangeTaskNamePattern(string mainTaskPattern, bool isPost2010)
		{
			string taskNamePattern = mainTaskPattern + DatabaseExtAppInfo.FileNameAddExTaskNamePattern;
			// The extra suffix goes after the base suffix, so the order is main pattern, base
			// suffix, then the extra suffix.
			if (isPost2010)
				taskNamePattern += DatabaseExtAppInfo.FileNameAddExTaskPost2010NamePattern;
			return taskNamePattern;
		}

		public static string GetMsSqlTaskNamePattern(string mainTaskPattern, bool isSqlV8)
		{
			string taskNamePattern = mainTaskPattern + DatabaseExtAppInfo.FileNameAddSqlTaskNamePattern;
			if (isSqlV8)
				taskNamePattern += DatabaseExtAppInfo.FileNameAddExTaskPost2010NamePattern;
			return taskNamePattern;
		}

		public static string GetExchangeTaskName(string mainTaskPattern, string taskName, bool isExchange2010)
		{
			// string.Format puts taskName into each {0} placeholder of the built pattern; a
			// pattern without one comes back unchanged.
			return string.Format(GetExchangeTaskNamePattern(mainTaskPattern, isExchange2010), taskName);
		}

		public static string GetMsSqlTaskName(string mainTaskPattern, string taskName, bool isNotCloudSql2005)
		{
			return string.Format(GetMsSqlTaskNamePattern(mainTaskPattern, isNotCloudSql2005), taskName);
		}
	}
}
