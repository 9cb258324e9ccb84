/*
 * Base for one upgrade step. Run checks whether the installed version from the command line is
 * below the step's target, and only then calls the subclass's RunImpl, logging around it.
 * Subclasses reach the application's two SQLite databases and its XML config through properties
 * that build each object on first use and keep it for the life of the step instance. All these
 * paths come from the command line's application folder.
 */
using System;
using System.IO;
using VALSAFEN.Client.Core.DB;
using DorbeVex.Common.Xml;
using DorbeVex.Common.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
	internal abstract class UpgradeScript
	{
		private IDatabase mdbConfig;
		private IDatabase mdbProtect;
		private XmlFile appConfig;

		protected readonly UpgradeCommandLine cmdLine;

		protected abstract Version Version
		{
			get;
		}

		protected abstract void RunImpl();

		protected UpgradeScript(UpgradeCommandLine commandLine)
		{
			Guard.AgainstNull<UpgradeCommandLine>(commandLine, l.cw(-976456386));
			cmdLine = commandLine;
		}

		/// <summary>
		/// A step runs when the installed version is below its target, e.g. from 5.2 the step for
		/// 5.2.1 runs but the step for 5.2 does not.
		/// </summary>
		protected virtual bool CanRun()
		{
			return cmdLine.Version < Version;
		}

		/// <summary>
		/// A skipped step logs at Info, while the start and end of a run log at Debug. An exception
		/// from RunImpl propagates without the end message.
		/// </summary>
		public virtual void Run()
		{
			if (!CanRun())
			{
				Program.Log.Info(l.cw(-976461533), Version);
				return;
			}
			Program.Log.Debug(l.cw(-976461462), Version);
			RunImpl();
			Program.Log.Debug(l.cw(-976461502), Version);
		}

		protected IDatabase MdbConfig
		{
			get
			{
				return mdbConfig ?? (mdbConfig = new Database(new SqliteDatabaseAdapter(MdbConfigPath))
				{
					Log = Program.Log
				});
			}
		}

		protected IDatabase MdbProtect
		{
			get
			{
				return mdbProtect ?? (mdbProtect = new Database(new SqliteDatabaseAdapter(MdbProtectPath))
				{
					Log = Program.Log
				});
			}
		}

		protected string MdbConfigPath
		{
			get
			{
				return Path.Combine(cmdLine.AppDir, l.cw(-976461675));
			}
		}

		protected string MdbProtectPath
		{
			get
			{
				return Path.Combine(cmdLine.AppDir, l.cw(-976461690));
			}
		}

		protected XmlFile AppConfig
		{
			get
			{
				return appConfig ?? (appConfig = new AppConfigFile(Path.Combine(cmdLine.AppDir, l.cw(-976461591)), Program.Log));
			}
		}

		protected string CommonApplicationDataFolderRoot
		{
			get
			{
				string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				return string.IsNullOrEmpty(string.Empty) ? commonData : Path.Combine(commonData, string.Empty);
			}
		}

		protected string CommonApplicationDataFolder
		{
			get
			{
				return Path.Combine(CommonApplicationDataFolderRoot, CurrentProductName);
			}
		}

		protected string CurrentProductName
		{
			get
			{
				// This is read from the application's config file, whereas PreviousProductName is
				// the name passed on the command line. CommonApplicationDataFolder is built from
				// this current name.
				return AppConfig.GetValue<string>(l.cw(-976461613));
			}
		}

		protected virtual string PreviousProductName
		{
			get
			{
				return cmdLine.ProductName;
			}
		}
	}
}
