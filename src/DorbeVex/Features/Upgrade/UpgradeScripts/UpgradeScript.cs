using System;
using System.IO;
using VALSAFEN.Client.Core.DB;
using DorbeVex.Common.Xml;
using DorbeVex.Common.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
	/// <summary>
	/// Base class for one versioned upgrade step; databases and the config file are opened lazily
	/// and only once per step instance.
	/// </summary>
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
			bool canRun = cmdLine.Version < Version;
			return canRun;
		}

		public virtual void Run()
		{
			bool skip = !CanRun();
			if (skip)
			{
				Program.Log.Info(l.cw(-976461533), new object[]
				{
					Version
				});
				return;
			}
			Program.Log.Debug(l.cw(-976461462), new object[]
			{
				Version
			});
			RunImpl();
			Program.Log.Debug(l.cw(-976461502), new object[]
			{
				Version
			});
		}

		protected IDatabase MdbConfig
		{
			get
			{
				IDatabase database = mdbConfig;
				if (database == null)
				{
					database = (mdbConfig = new Database(new SqliteDatabaseAdapter(MdbConfigPath))
					{
						Log = Program.Log
					});
				}
				IDatabase result = database;
				return result;
			}
		}

		protected IDatabase MdbProtect
		{
			get
			{
				IDatabase database = mdbProtect;
				if (database == null)
				{
					database = (mdbProtect = new Database(new SqliteDatabaseAdapter(MdbProtectPath))
					{
						Log = Program.Log
					});
				}
				IDatabase result = database;
				return result;
			}
		}

		protected string MdbConfigPath
		{
			get
			{
				string path = Path.Combine(cmdLine.AppDir, l.cw(-976461675));
				return path;
			}
		}

		protected string MdbProtectPath
		{
			get
			{
				string path = Path.Combine(cmdLine.AppDir, l.cw(-976461690));
				return path;
			}
		}

		protected XmlFile AppConfig
		{
			get
			{
				XmlFile config = appConfig;
				if (config == null)
				{
					config = (appConfig = new AppConfigFile(Path.Combine(cmdLine.AppDir, l.cw(-976461591)), Program.Log));
				}
				XmlFile result = config;
				return result;
			}
		}

		protected string CommonApplicationDataFolderRoot
		{
			get
			{
				string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				// The empty-string check is always true, so this always returns the common
				// application data folder itself.
				string root = string.IsNullOrEmpty(string.Empty) ? commonData : Path.Combine(commonData, string.Empty);
				return root;
			}
		}

		protected string CommonApplicationDataFolder
		{
			get
			{
				string folder = Path.Combine(CommonApplicationDataFolderRoot, CurrentProductName);
				return folder;
			}
		}

		/// <summary>
		/// Read from the installed app config, which can differ from PreviousProductName, the name
		/// given on the command line.
		/// </summary>
		protected string CurrentProductName
		{
			get
			{
				string name = AppConfig.GetValue<string>(l.cw(-976461613));
				return name;
			}
		}

		protected virtual string PreviousProductName
		{
			get
			{
				string name = cmdLine.ProductName;
				return name;
			}
		}
	}
}
