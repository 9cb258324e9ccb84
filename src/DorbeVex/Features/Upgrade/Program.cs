/*
 * Entry point of a console upgrade tool: it parses the process command line once, runs a fixed
 * sequence of upgrade steps against it, and returns 0 on success or 1 on any failure. Every step
 * gets the same parsed command line through a cached static. A shared file logger in the temp
 * folder records progress. Command-line and argument errors also log the usage text.
 */
using System;
using System.IO;
using System.Reflection;
using VALSAFEN.SharedContext.Logging;
using DorbeVex.Features.Upgrade.CommandLine;
using DorbeVex.Features.Upgrade.UpgradeScripts;

namespace DorbeVex.Features.Upgrade
{
	internal static class Program
	{
		private static ILog log;

		private static UpgradeCommandLine commandLine;

		internal static ILog Log
		{
			get
			{
				return log ?? (log = new FileLogger(Path.GetTempPath(), l.cw(-976459350), LogLevel.Warn));
			}
		}

		[STAThread]
		private static int Main()
		{
			Log.Debug(l.cw(-976455955), Assembly.GetCallingAssembly().FullName);
			// This is hooked before the steps run, so exceptions that the try below does not
			// catch, such as ones on other threads, are still logged as fatal.
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
			bool showUsage = false;
			int result;
			try
			{
				Log.Info(l.cw(-976456139));

				RunUpgradeScripts();
				result = 0;
			}
			catch (CommandLineException ex)
			{
				Log.Warn(ex, l.cw(-976456159));
				showUsage = true;
				result = 1;
			}
			catch (ArgumentException ex)
			{
				Log.Warn(ex, l.cw(-976456069));
				showUsage = true;
				result = 1;
			}
			catch (Exception ex)
			{
				Log.Error(ex, l.cw(-976456069));
				result = 1;
			}
			// Usage follows a command line that could not be parsed; parsing it again here would
			// only throw again.
			if (showUsage)
			{
				Log.Info(new CommandLineParser<UpgradeCommandLine>().Usage());
			}
			return result;
		}

		/// <summary>
		/// Steps run in the listed order, and each decides from its own target version, compared
		/// with the single version from the command line, whether to do anything. The first step
		/// that throws stops all later ones and sends control to Main's catch blocks.
		/// </summary>
		private static void RunUpgradeScripts()
		{
			new UpgradeScriptTo_4_5_5(GetCommandLine()).Run();
			new UpgradeScriptTo_4_8(GetCommandLine()).Run();
			new UpgradeScriptTo_4_9(GetCommandLine()).Run();
			new UpgradeScriptTo_5_0_2(GetCommandLine()).Run();
			new UpgradeScriptTo_5_1(GetCommandLine()).Run();
			new UpgradeScriptTo_5_2(GetCommandLine()).Run();
			new UpgradeScriptTo_5_2_1(GetCommandLine()).Run();
			new UpgradeScriptTo_5_2_2(GetCommandLine()).Run();
			new UpgradeScriptTo_5_2_3(GetCommandLine()).Run();
			new UpgradeScriptTo_5_2_4(GetCommandLine()).Run();
			new UpgradeScriptTo_5_3(GetCommandLine()).Run();
			new UpgradeScriptTo_5_4(GetCommandLine()).Run();
			new UpgradeScriptTo_5_5(GetCommandLine()).Run();
			new UpgradeScriptTo_5_6(GetCommandLine()).Run();
			new UpgradeScriptTo_5_7(GetCommandLine()).Run();
			new UpgradeScriptTo_5_7_2(GetCommandLine()).Run();
			new UpgradeScriptTo_5_8(GetCommandLine()).Run();
			new UpgradeScriptTo_5_9(GetCommandLine()).Run();
			new UpgradeScriptTo_5_10(GetCommandLine()).Run();
			new UpgradeScriptTo_5_11(GetCommandLine()).Run();
			new UpgradeScriptTo_5_13(GetCommandLine()).Run();
			new UpgradeScriptTo_5_14(GetCommandLine()).Run();
			new UpgradeScriptTo_5_15(GetCommandLine()).Run();
			new UpgradeScriptTo_5_17(GetCommandLine()).Run();
			new UpgradeScriptTo_6_1_1(GetCommandLine()).Run();
			new UpgradeScriptTo_6_2_0(GetCommandLine()).Run();
			new UpgradeScriptTo_6_3(GetCommandLine()).Run();
			new UpgradeScriptTo_6_4(GetCommandLine()).Run();
			new UpgradeScriptTo_6_5(GetCommandLine()).Run();
			new UpgradeScriptTo_6_5_8(GetCommandLine()).Run();
			new UpgradeScriptTo_6_6(GetCommandLine()).Run();
			new UpgradeScriptTo_6_9(GetCommandLine()).Run();
			new UpgradeScriptTo_7_3(GetCommandLine()).Run();
		}

		private static UpgradeCommandLine GetCommandLine()
		{
			if (commandLine == null)
			{
				// Removes the executable path from the raw command line. For "C:\a.exe" /x,
				// args[0] is C:\a.exe (8 chars), so trimming the leading quote, dropping 8 chars
				// and trimming the closing quote leaves " /x". A parse failure leaves the cache
				// null, so the exception surfaces from the first step constructor's call.
				int exeLength = Environment.GetCommandLineArgs()[0].Length;
				string arguments = Environment.CommandLine.TrimStart('"').Substring(exeLength).TrimStart('"');
				Log.Debug(l.cw(-976456097), arguments);
				commandLine = new CommandLineParser<UpgradeCommandLine>().Parse(arguments);
			}
			return commandLine;
		}

		private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Log.Fatal((Exception)e.ExceptionObject, l.cw(-976456128));
		}
	}
}
