/*
 * Maps each ILog overload onto the one abstract Write, passing the level the method is named for
 * and a null exception where the overload takes none, so a logger only has to implement Write.
 */
using System;

namespace VALSAFEN.SharedContext.Logging
{
	/// <summary>
	/// Routes every ILog call to one Write method.
	/// </summary>
	public abstract class LoggerBase : ILog
	{
		protected abstract void Write(LogLevel level, Exception exception, string message, object[] args);

		public void Debug(string message, params object[] args) => Write(LogLevel.Debug, null, message, args);
		public void Info(string message, params object[] args) => Write(LogLevel.Info, null, message, args);
		public void Warn(string message, params object[] args) => Write(LogLevel.Warn, null, message, args);
		public void Error(string message, params object[] args) => Write(LogLevel.Error, null, message, args);
		public void Warn(Exception exception, string message, params object[] args) => Write(LogLevel.Warn, exception, message, args);
		public void Error(Exception exception, string message, params object[] args) => Write(LogLevel.Error, exception, message, args);
		public void Fatal(Exception exception, string message, params object[] args) => Write(LogLevel.Fatal, exception, message, args);
		/// <summary>
		/// The exception's Message is the whole text and the arguments are null, so a formatter
		/// such as FileLogger.Format leaves any braces in it as they are; a null exception gives a
		/// null message rather than throwing.
		/// </summary>
		public void Warn(Exception exception) => Write(LogLevel.Warn, exception, exception?.Message, null);
		public void Error(Exception exception) => Write(LogLevel.Error, exception, exception?.Message, null);
	}
}
