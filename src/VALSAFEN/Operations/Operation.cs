using System;
using System.Diagnostics;
using VALSAFEN.Operations.WCF;
using VALSAFEN.SharedContext.Logging;

namespace VALSAFEN.Operations.WCF
{
	public enum ReportLogModes
	{
		None,
		PublishAppWorking
	}
}

namespace VALSAFEN.Operations
{
	/// <summary>
	/// A named, disposable unit of work that publishes its Message to the log at its level.
	/// </summary>
	public class Operation : IDisposable
	{
		private readonly Func<ILog> log;
		private readonly bool publishOnDispose;
		private readonly Stopwatch watch = Stopwatch.StartNew();

		public Operation(string name, ReportLogModes mode, LogLevel level, Func<ILog> log, bool publishOnDispose)
		{
			Name = name;
			Mode = mode;
			Level = level;
			this.log = log ?? (() => SharedLog.Log);
			this.publishOnDispose = publishOnDispose;
		}

		public string Name { get; }

		public ReportLogModes Mode { get; }

		public LogLevel Level { get; }

		public string Message { get; set; }

		public string Tag => "[" + Name + "] ";

		protected ILog Log => log() ?? new NullLogger();

		public virtual string GetOperationName()
		{
			return Name;
		}

		/// <summary>
		/// Writes Message to the log at the operation's level, then calls OnPublished.
		/// </summary>
		public void Publish()
		{
			Write(Level, Message);
			OnPublished();
		}

		protected virtual void OnPublished()
		{
		}

		public void Info(string format, params object[] args)
		{
			Log.Info(Tag + format, args);
		}

		private void Write(LogLevel level, string message)
		{
			switch (level)
			{
				case LogLevel.Debug: Log.Debug(message); break;
				case LogLevel.Info: Log.Info(message); break;
				case LogLevel.Warn: Log.Warn(message); break;
				default: Log.Error(message); break;
			}
		}

		/// <summary>
		/// Records the duration for Statistics and, when asked to, publishes Message a last time.
		/// </summary>
		public virtual void Dispose()
		{
			Statistics.Add(GetOperationName(), watch.Elapsed);
			if (publishOnDispose && !string.IsNullOrEmpty(Message))
				Write(Level, Message);
		}
	}

	public static class OperationExtensions
	{
		public static Operation Operation(this object owner, string name)
		{
			return new Operation(name, ReportLogModes.None, LogLevel.Info, null, false);
		}
	}
}
