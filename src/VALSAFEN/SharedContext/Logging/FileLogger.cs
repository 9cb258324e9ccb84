using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace VALSAFEN.SharedContext.Logging
{
	/// <summary>
	/// Appends one line an entry (time, level, message, exception) to folder/fileName, for entries
	/// at or above the minimum level. Writing never throws.
	/// </summary>
	public class FileLogger : LoggerBase
	{
		private static readonly Regex Placeholder = new Regex(@"\{([^{}]+)\}");
		private static readonly object WriteLock = new object();
		private readonly string path;
		private readonly LogLevel minimum;

		public FileLogger(string folder, string fileName, LogLevel minimum)
		{
			path = Path.Combine(folder, fileName);
			this.minimum = minimum;
		}

		protected override void Write(LogLevel level, Exception exception, string message, object[] args)
		{
			if (level < minimum)
				return;
			try
			{
				var line = new StringBuilder();
				line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
				line.Append(' ').Append(level.ToString().ToUpperInvariant()).Append(' ').Append(Format(message, args));
				if (exception != null)
					line.Append(" | ").Append(exception);
				string text = line.ToString().Replace("\r\n", " | ").Replace('\n', ' ').Replace('\r', ' ');
				lock (WriteLock)
					File.AppendAllText(path, text + Environment.NewLine);
			}
			catch (Exception)
			{
				// Logging must never stop the caller.
			}
		}

		/// <summary>
		/// Fills {0} or {Name} placeholders with the arguments in order; a placeholder without an
		/// argument stays as it is, and extra arguments are ignored.
		/// </summary>
		public static string Format(string message, object[] args)
		{
			if (message == null)
				return string.Empty;
			if (args == null || args.Length == 0)
				return message;
			int next = 0;
			return Placeholder.Replace(message, m =>
			{
				string name = m.Groups[1].Value.Split(':', ',')[0];
				int index = int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : next;
				next++;
				return index < args.Length ? Convert.ToString(args[index], CultureInfo.InvariantCulture) : m.Value;
			});
		}
	}
}
