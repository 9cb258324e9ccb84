/*
 * Maps a network share with a user name and password through the Windows networking API, then
 * checks that the share path can be reached as a directory. Open adds the connection and sets two
 * flags: connected once the API call succeeds, and opened once the directory check passes. Close,
 * Dispose and the finalizer each cancel the connection only while connected is set, so later calls
 * do nothing. Other members expose the path, its root and the credential.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace DorbeVex.Features.Upgrade
{
	public class NetworkConnection : IDisposable
	{
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct USE_INFO_2
		{
			public string ui2_local;
			public string ui2_remote;
			public string ui2_password;
			public uint ui2_status;
			public uint ui2_asg_type;
			public uint ui2_refcount;
			public uint ui2_usecount;
			public string ui2_username;
			public string ui2_domainname;
		}

		private readonly string networkName;
		private readonly NetworkCredential credential;
		private bool connected;
		private bool opened;
		private string root;

		[DllImport("mpr.dll", EntryPoint = "WNetAddConnection2")]
		private static extern int WNetAddConnection2(NetResource netResource, string password, string userName, int flags);

		[DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2")]
		private static extern int WNetCancelConnection2(string name, int flags, bool force);

		[DllImport("NetApi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern uint NetUseAdd(string serverName, uint level, ref USE_INFO_2 buffer, out uint parmError);

		/// <summary>
		/// Rejects a null or empty path, but the credential is stored as given. Open reads its
		/// password and user name, so Open needs a non-null credential.
		/// </summary>
		public NetworkConnection(string networkName, NetworkCredential credential)
		{
			if (string.IsNullOrEmpty(networkName))
			{
				throw new ArgumentNullException(l.cw(-976455732));
			}
			this.networkName = networkName;
			this.credential = credential;
		}

		public string NetworkName
		{
			get
			{
				return networkName;
			}
		}

		public bool CanAccess()
		{
			try
			{
				return Directory.Exists(networkName);
			}
			catch (Exception ex)
			{
				Program.Log.Error(ex.Message);
				return false;
			}
		}

		public void Open()
		{
			NetResource netResource = new NetResource()
			{
				Scope = ResourceScope.GlobalNetwork,
				ResourceType = ResourceType.Disk,
				DisplayType = ResourceDisplaytype.Share,
				RemoteName = networkName
			};
			int result = WNetAddConnection2(netResource, credential.Password, credential.UserName, 0);
			// When the first attempt returns 1219, any existing connection to the same name is
			// cancelled with force and the add is tried once more. Only the second result then
			// decides whether Open throws.
			if (result == 1219)
			{
				Program.Log.Debug(l.cw(-976455874));
				result = WNetCancelConnection2(networkName, 0, true);
				Program.Log.Debug(l.cw(-976455818) + new Win32Exception(result).Message);
				result = WNetAddConnection2(netResource, credential.Password, credential.UserName, 0);
				Program.Log.Debug(l.cw(-976455860) + new Win32Exception(result).Message);
			}
			if (result != 0)
			{
				throw new Win32Exception(result);
			}
			// This is set before the directory check so that Close still cancels the connection
			// when that check throws.
			connected = true;
			if (!Directory.Exists(networkName))
			{
				throw new CannotAccessNetworkShareException(string.Format(l.cw(-976456023), networkName));
			}
			opened = true;
		}

		public void Close()
		{
			if (!connected)
			{
				return;
			}
			WNetCancelConnection2(networkName, 0, true);
			connected = false;
		}

		public bool IsOpened
		{
			get
			{
				return opened;
			}
		}

		public string Login
		{
			get
			{
				return (credential == null) ? l.cw(-976455943) : credential.UserName;
			}
		}

		public string Password
		{
			get
			{
				if (credential == null)
				{
					return string.Empty;
				}
				return string.IsNullOrEmpty(credential.Password) ? string.Empty : credential.Password;
			}
		}

		public bool IsGuestConnection
		{
			get
			{
				// The connection counts as guest when there is no login, or when the login equals
				// the fallback name that Login returns for a null credential, compared without
				// case.
				return string.IsNullOrEmpty(Login) || Login.Equals(l.cw(-976455943), StringComparison.OrdinalIgnoreCase);
			}
		}

		public string Root
		{
			get
			{
				// This is computed once and cached. For a share path such as \\server\share\dir,
				// Path.GetPathRoot gives \\server\share, so IsRoot is true only when the path
				// names the share itself.
				return root ?? (root = Path.GetPathRoot(networkName));
			}
		}

		~NetworkConnection()
		{
			Dispose(false);
		}

		public override string ToString()
		{
			return networkName;
		}

		public bool IsRoot()
		{
			return networkName.Equals(Root, StringComparison.OrdinalIgnoreCase);
		}

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			Close();
			if (disposing)
			{
				GC.SuppressFinalize(this);
			}
		}

		public bool IsSameAs(NetworkConnection other)
		{
			if (other == null)
			{
				return false;
			}
			if (other == this)
			{
				return true;
			}
			return other.networkName.Equals(networkName, StringComparison.OrdinalIgnoreCase) & other.Login.Equals(Login, StringComparison.OrdinalIgnoreCase) & other.Password.Equals(Password, StringComparison.OrdinalIgnoreCase);
		}
	}
}
