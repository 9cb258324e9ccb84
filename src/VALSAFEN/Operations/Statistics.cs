using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VALSAFEN.SharedContext.Logging;

namespace VALSAFEN.Operations
{
	/// <summary>
	/// Counts finished operations and their time, by name.
	/// </summary>
	public static class Statistics
	{
		private static readonly Dictionary<string, Tuple<int, TimeSpan>> Totals = new Dictionary<string, Tuple<int, TimeSpan>>();

		public static void Add(string name, TimeSpan elapsed)
		{
			lock (Totals)
			{
				Totals.TryGetValue(name ?? string.Empty, out var total);
				Totals[name ?? string.Empty] = Tuple.Create((total?.Item1 ?? 0) + 1, (total?.Item2 ?? TimeSpan.Zero) + elapsed);
			}
		}

		/// <summary>
		/// Writes one line an operation name: how often it ran and for how long in all.
		/// </summary>
		public static void Report()
		{
			lock (Totals)
				foreach (var total in Totals.OrderBy(t => t.Key))
					SharedLog.Log.Info("Statistics: {0} ran {1} times in {2}", total.Key, total.Value.Item1, total.Value.Item2);
		}
	}

	/// <summary>
	/// Runs an action at most once an interval.
	/// </summary>
	public class ExecutionThrottler
	{
		private readonly TimeSpan interval;
		private DateTime last = DateTime.MinValue;

		public ExecutionThrottler(TimeSpan interval)
		{
			this.interval = interval;
		}

		public bool Execute(Action action)
		{
			DateTime now = DateTime.UtcNow;
			if (now - last < interval)
				return false;
			last = now;
			action();
			return true;
		}
	}

	public static class ConnectionExtensions
	{
		/// <summary>
		/// Runs VACUUM when the database has free pages.
		/// </summary>
		public static void VacuumIfNeed(this IDbConnection connection)
		{
			using (IDbCommand command = connection.CreateCommand())
			{
				command.CommandText = "PRAGMA freelist_count";
				if (Convert.ToInt64(command.ExecuteScalar()) == 0)
					return;
				command.CommandText = "VACUUM";
				command.ExecuteNonQuery();
			}
		}
	}
}
