using System;

namespace VALSAFEN.SharedContext.Logging
{
	/// <summary>
	/// Ignores every entry.
	/// </summary>
	public class NullLogger : LoggerBase
	{
		protected override void Write(LogLevel level, Exception exception, string message, object[] args)
		{
		}
	}
}
