/*
 * Holds build-time UI and feature defaults in BuildSettings, and moves the client's settings from
 * an older SOAP-serialized format to an XML one. GetConfigFromFile reads an old file into a
 * Config4_8 under a lock. AssignToNewConfig copies every field into a Config4_9, and SaveToXmlFile
 * writes that object as indented XML under a "Config" root. The old class is obtained through
 * deserialization, its constructor being private.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using DorbeVex.Common;
using DorbeVex.Features.Upgrade;
using System.Runtime.Serialization.Formatters.Soap;

namespace DorbeVex.Common
{
	/// <summary>
	/// Public static fields rather than constants, so other code can change them at run time; each
	/// starts with the value shown here.
	/// </summary>
	public static class BuildSettings
	{
		public static bool TrayUIEnabled = true;
		public static bool LocalBackupEnabled = true;
		public static bool ShowLogoInWizardHeader = true;
		public static bool ShowTextInWizardHeader = true;
		public static bool BackupReportsEnabled = true;
		public static bool ShowLogInAutomatically = true;
        public static bool PollRemotePolicy = false;
		public static bool UseMessaging = true;
		public static bool IsPmu = false;
	    public static bool SkipScannerStep = false;

		public static string HomePageTabHeaderTextColor = "255, 255, 255";
		public static float HomePageTabHeaderTextSize = 15.0f;
		public static bool HomePageTabHeaderTextBold = true;
		public static string HomePageBackgroundColor = "255, 255, 255";
		public static string PromoTextCaptionColor = "122, 122, 122";
		public static string PromoTextColor = "255, 255, 255";
		public static string HomePageHeaderTextColor = "54, 54 ,54";
		public static string HomePageLabelTextColor = "68, 60, 60";
		public static string HomePageLinkColor = "77, 139, 217";
		public static bool LoginAsAdminAllowed = false;

		public static bool ReduceFlickering = true;

		public static string WindowsServiceNameForMessages = "Backup Service Controller";
		
		public static bool HideChangeAccountType = false;

		public static bool ShowPhoneOnSignUp = true;

		public static bool HideUpdateNotifierPopup = false;

		public static bool PollAdvRemoteSettings = false;

		public static bool AllowIgnorePolicy = false;

		public static bool HideCreateUltrasafeAccont = false;

		public static bool SwitchOffRadialPointSdkAuthorization = false;

		public static bool HideAccountSize = false;

		public static string ProviderId = string.Empty;
	}
}

namespace DorbeVex.Common
{
	[Serializable]
	internal sealed class Config4_8
	{
		/// <summary>
		/// The formatter builds deserialized objects without running this constructor or the field
		/// initializers, so a field absent from a file keeps its type default (false, 0 or null)
		/// rather than these values.
		/// </summary>
		private Config4_8()
		{
			this._autoLogin = false;
			this._savePassword = false;
			this._logins = new StringCollection();
			this._width = 200;
			this._lastLogin = string.Empty;
			this._folders = false;
			this._hideTask = false;
			this._columns = new int[6]
      {
        45,
        300,
        95,
        100,
        350,
        120
      };
			this._isMaximized = true;
			this._formWidth = 0;
			this._formHeight = 0;
			this._isFirstLaunch = true;
			this._showWizard = true;
			this._runBackupNow = true;
		}

		private bool _autoLogin;
		private bool _savePassword;
		private StringCollection _logins;
		private string _lastLogin;
		private bool _folders;
		private bool _hideTask;
		private int[] _columns;
		private bool _isMaximized;
		private int _formWidth;
		private int _formHeight;
		private bool _isFirstLaunch;
		private bool _showWizard;
		private bool _runBackupNow;
		private int _width = 200;

		/// <summary>
		/// Shared by all callers, so only one config file is read at a time across threads.
		/// </summary>
		private static readonly object _lockFlag = new object();

		public static Config4_8 GetConfigFromFile( string filename )
		{
			lock ( _lockFlag )
			{
				try
				{
					if ( File.Exists( filename ) )
					{
						string txt = File.ReadAllText(filename);

						SoapFormatter formatter = new SoapFormatter();
						// Simple assembly format matches types by assembly name without requiring
						// the exact version, and the binder below then decides which types may
						// load.
						formatter.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
						formatter.Binder = new CustomSerializationBinder();
						using ( MemoryStream stream = new MemoryStream( Encoding.UTF8.GetBytes( txt ) ) )
						{
							return ( formatter.Deserialize( stream ) as Config4_8 );
						}
					}
				}
				catch ( Exception e )
				{
					Program.Log.Error( e, "Error reading config: {0}" );
				}
				// A missing file and any read or deserialization error both end in a null result;
				// errors are logged first.
				return null;
			}
		}

		/// <summary>
		/// Copies every field into newconfig. Columns and Logins are handed over as the same array
		/// and collection instances, so later changes through either object show in both.
		/// </summary>
		public void AssignToNewConfig( Config4_9 newconfig )
		{
			newconfig.AutoLogin = this._autoLogin;
			newconfig.Columns = this._columns;
			newconfig.Folders = this._folders;
			newconfig.FormHeight = this._formHeight;
			newconfig.FormWidth = this._formWidth;
			newconfig.HideTask = this._hideTask;
			newconfig.IsFirstLaunch = this._isFirstLaunch;
			newconfig.IsMaximized = this._isMaximized;
			newconfig.LastLogin = this._lastLogin;
			newconfig.Logins = this._logins;
			newconfig.RunBackupNow = this._runBackupNow;
			newconfig.SavePassword = this._savePassword;
			newconfig.ShowWizard = this._showWizard;
			newconfig.Width = this._width;
		}

		/// <summary>
		/// Controls which types the SOAP stream may create. Any type from the DorbeVex.Common or
		/// DorbeVex assembly becomes Config4_8 whatever its name, and StringCollection and
		/// ArrayList load normally. Anything else throws, which GetConfigFromFile catches and turns
		/// into null.
		/// </summary>
		sealed class CustomSerializationBinder : System.Runtime.Serialization.SerializationBinder
		{
			public override Type BindToType( string assemblyName, string typeName )
			{
			    switch (assemblyName)
			    {
			        case "DorbeVex.Common":
			        case "DorbeVex":
			            return typeof(Config4_8);
			    }

			    // Besides the config itself, a config file holds only its list of logins.
			    Type type = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
			    // Type.GetType returns null for a name it cannot resolve, and that case falls
			    // through to the exception.
			    if (type == typeof(StringCollection) || type == typeof(System.Collections.ArrayList))
			        return type;

			    throw new System.Runtime.Serialization.SerializationException(String.Format("Unexpected type {0} in a config file", typeName));
			}
		}
	}
}

namespace DorbeVex.Common
{
	[Serializable]
	[XmlRoot( "Config" )]
	public class Config4_9
	{
		/// <summary>
		/// XmlSerializer requires a public parameterless constructor, and any object it creates
		/// starts with these defaults.
		/// </summary>
		public Config4_9()
		{
			this.AutoLogin = false;
			this.SavePassword = false;
			this.Logins = new StringCollection();
			this.Width = 200;
			this.LastLogin = string.Empty;
			this.Folders = false;
			this.HideTask = false;
			this.Columns = new int[6]
      {
        45,
        300,
        95,
        100,
        350,
        120
      };
			this.IsMaximized = true;
			this.FormWidth = 0;
			this.FormHeight = 0;
			this.IsFirstLaunch = true;
			this.ShowWizard = true;
			this.RunBackupNow = true;
		}

		public bool AutoLogin { get; set; }

		public bool SavePassword { get; set; }

		public StringCollection Logins { get; set; }

		public int Width { get; set; }

		public string LastLogin { get; set; }

		public bool Folders { get; set; }

		public bool HideTask { get; set; }

		public int[] Columns { get; set; }

		public bool IsMaximized { get; set; }

		public int FormWidth { get; set; }

		public int FormHeight { get; set; }

		public bool IsFirstLaunch { get; set; }

		public bool ShowWizard { get; set; }

		public bool RunBackupNow { get; set; }

		public void SaveToXmlFile( string fileName )
		{
			// FileMode.Create replaces an existing file, truncating it first.
			using ( FileStream fs = new FileStream( fileName, FileMode.Create ) )
			{
				XmlSerializer ser = new XmlSerializer( typeof( Config4_9 ) );
				XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
				// Mapping an empty prefix to an empty namespace stops the serializer from adding
				// xsi and xsd namespace declarations to the root.
				namespaces.Add( string.Empty, string.Empty );

				// Output has no XML declaration and is indented; disposing the writer flushes it
				// before the file stream closes.
				using ( XmlWriter xmldoc = XmlWriter.Create( fs, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true } ) )
				{
					ser.Serialize( xmldoc, this, namespaces );
				}
			}
		}
	}
}
