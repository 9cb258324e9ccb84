using System;
using Xunit;

namespace Upgrade.Tests
{
	/// <summary>Sets the process's local time zone for the tests of one collection.</summary>
	sealed class TimeZoneScope : IDisposable
	{
		private readonly string old = Environment.GetEnvironmentVariable("TZ");

		public TimeZoneScope(string zone)
		{
			Environment.SetEnvironmentVariable("TZ", zone);
			TimeZoneInfo.ClearCachedData();
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("TZ", old);
			TimeZoneInfo.ClearCachedData();
		}
	}

	[CollectionDefinition("LocalTime", DisableParallelization = true)]
	public class LocalTimeCollection
	{
	}
}
