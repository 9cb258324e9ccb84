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
				// Created lazily on first use and writes to the temp folder at Warn level, so the
				// Debug and Info calls below reach the file only if the logger lets lower levels
				// through.
				ILog result = log ?? (log = new FileLogger(Path.GetTempPath(), l.cw(-976459350), LogLevel.Warn));
				return result;
			}
		}

		[STAThread]
		private static int Main()
		{
			// Logged before the handler is attached, so a failure this early is not caught by
			// OnUnhandledException.
			Program.Log.Debug(l.cw(-976455955), new object[]
			{
				Assembly.GetCallingAssembly().FullName
			});
			AppDomain.CurrentDomain.UnhandledException += Program.OnUnhandledException;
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
			bool printUsage = showUsage;
			if (printUsage)
			{
				Log.Info(new CommandLineParser<UpgradeCommandLine>().Usage());
			}
			return result;
		}

		/// <summary>
		/// Steps must stay in ascending version order, because each one decides whether to run by
		/// comparing itself with the old version and relies on the steps before it having been
		/// applied.
		/// </summary>
		private static void RunUpgradeScripts()
		{
			new UpgradeScriptTo_4_5_5(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_4_8(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_4_9(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_0_2(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_1(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_2(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_2_1(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_2_2(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_2_3(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_2_4(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_3(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_4(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_5(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_6(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_7(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_7_2(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_8(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_9(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_10(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_11(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_13(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_14(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_15(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_5_17(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_6_1_1(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_6_2_0(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_6_3(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_6_4(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_6_5(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_6_5_8(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_6_6(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_6_9(Program.GetCommandLine()).Run();
			new UpgradeScriptTo_7_3(Program.GetCommandLine()).Run();
		}

		/// <summary>
		/// Parses once and caches the result, so every upgrade step shares the same command line.
		/// </summary>
		private static UpgradeCommandLine GetCommandLine()
		{
			bool parsed = Program.commandLine != null;
			UpgradeCommandLine result;
			if (parsed)
			{
				result = Program.commandLine;
			}
			else
			{
				// The raw command line is cut after the program name, and any quotes around that
				// name are trimmed first, so that the rest is passed on unchanged.
				int exeLength = Environment.GetCommandLineArgs()[0].Length;
				string arguments = Environment.CommandLine.TrimStart(new char[]
				{
					'"'
				}).Substring(exeLength).TrimStart(new char[]
				{
					'"'
				});
				Log.Debug(l.cw(-976456097), new object[]
				{
					arguments
				});
				CommandLineParser<UpgradeCommandLine> parser = new CommandLineParser<UpgradeCommandLine>();
				Program.commandLine = parser.Parse(arguments);
				result = Program.commandLine;
			}
			return result;
		}

		private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Program.Log.Fatal((Exception)e.ExceptionObject, l.cw(-976456128));
		}
	}
}
