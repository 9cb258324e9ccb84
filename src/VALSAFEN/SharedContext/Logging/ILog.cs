using System;

namespace VALSAFEN.SharedContext.Logging
{
	/// <summary>
	/// A log. Messages are templates whose {0} or {Name} placeholders take the arguments in order.
	/// </summary>
	public interface ILog
	{
		void Debug(string message, params object[] args);
		void Info(string message, params object[] args);
		void Warn(string message, params object[] args);
		void Error(string message, params object[] args);
		void Warn(Exception exception, string message, params object[] args);
		void Error(Exception exception, string message, params object[] args);
		void Fatal(Exception exception, string message, params object[] args);
		void Warn(Exception exception);
		void Error(Exception exception);
	}

	public enum LogLevel
	{
		Debug,
		Info,
		Warn,
		Error,
		Fatal
	}
}
