namespace VALSAFEN.SharedContext.Logging
{
	/// <summary>
	/// The process-wide log.
	/// </summary>
	public static class SharedLog
	{
		public static ILog Log { get; set; } = new NullLogger();

		public static bool IsDebugEnabled { get; set; }
	}
}
