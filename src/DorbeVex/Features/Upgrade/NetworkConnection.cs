using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace DorbeVex.Features.Upgrade
{
	/// <summary>
	/// Wraps one Windows network share: Open maps it with the stored credential, Close cancels it,
	/// and the finalizer cancels it as well if Dispose was never called.
	/// </summary>
	public class NetworkConnection : IDisposable
	{
		/// <summary>
		/// Field order and Unicode layout must match the native USE_INFO_2 record that NetUseAdd
		/// reads, so fields cannot be reordered or retyped.
		/// </summary>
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
		/// An empty share name is rejected at once because every other member uses it as a path; a
		/// null credential is accepted here, but Open reads it without a check.
		/// </summary>
		public NetworkConnection(string networkName, NetworkCredential credential)
		{
			bool isEmpty = string.IsNullOrEmpty(networkName);
			if (isEmpty)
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
				string name = networkName;
				return name;
			}
		}

		/// <summary>
		/// Any exception while probing the share is logged and reported as not accessible instead
		/// of being thrown.
		/// </summary>
		public bool CanAccess()
		{
			try
			{
				bool exists = Directory.Exists(networkName);
				if (exists)
				{
					return true;
				}
				return false;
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
			int result = NetworkConnection.WNetAddConnection2(netResource, credential.Password, credential.UserName, 0);
			// Result 1219 means a connection to the same server already exists under other
			// credentials, so that connection is cancelled by force and the add is tried once
			// more.
			bool multipleConnections = result == 1219;
			if (multipleConnections)
			{
				Program.Log.Debug(l.cw(-976455874));
				result = NetworkConnection.WNetCancelConnection2(networkName, 0, true);
				Program.Log.Debug(l.cw(-976455818) + new Win32Exception(result).Message);
				result = NetworkConnection.WNetAddConnection2(netResource, credential.Password, credential.UserName, 0);
				Program.Log.Debug(l.cw(-976455860) + new Win32Exception(result).Message);
			}
			// Only the result of the last add attempt decides failure; the result of the cancel is
			// only logged.
			bool failed = result != 0;
			if (failed)
			{
				throw new Win32Exception(result);
			}
			// Set before the directory check so that Close still cancels the mapping when the
			// share connects but cannot be read.
			connected = true;
			bool notAccessible = !Directory.Exists(networkName);
			if (notAccessible)
			{
				throw new CannotAccessNetworkShareException(string.Format(l.cw(-976456023), networkName));
			}
			opened = true;
		}

		public void Close()
		{
			bool notConnected = !connected;
			if (notConnected)
			{
				return;
			}
			NetworkConnection.WNetCancelConnection2(networkName, 0, true);
			connected = false;
		}

		public bool IsOpened
		{
			get
			{
				bool isOpened = opened;
				return isOpened;
			}
		}

		public string Login
		{
			get
			{
				// With no credential the login falls back to the same fixed name that
				// IsGuestConnection treats as guest.
				string login = (credential == null) ? l.cw(-976455943) : credential.UserName;
				return login;
			}
		}

		public string Password
		{
			get
			{
				bool noCredential = credential == null;
				string password;
				if (noCredential)
				{
					password = string.Empty;
				}
				else
				{
					password = (string.IsNullOrEmpty(credential.Password) ? string.Empty : credential.Password);
				}
				return password;
			}
		}

		public bool IsGuestConnection
		{
			get
			{
				bool isGuest = string.IsNullOrEmpty(Login) || Login.Equals(l.cw(-976455943), StringComparison.OrdinalIgnoreCase);
				return isGuest;
			}
		}

		/// <summary>
		/// Computed once from the share name and cached; for a share name such as \\server\share
		/// this is the \\server\share part.
		/// </summary>
		public string Root
		{
			get
			{
				string value = root;
				if (value == null)
				{
					value = (root = Path.GetPathRoot(networkName));
				}
				string result = value;
				return result;
			}
		}

		~NetworkConnection()
		{
			Dispose(false);
		}

		public override string ToString()
		{
			string name = networkName;
			return name;
		}

		public bool IsRoot()
		{
			bool isRoot = networkName.Equals(Root, StringComparison.OrdinalIgnoreCase);
			return isRoot;
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Close runs on both paths, so a finalizer also drops a connection that is still open;
		/// finalization is suppressed only on an explicit Dispose.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			Close();
			bool suppress = disposing;
			if (suppress)
			{
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Two connections match when share, login and password are equal, all compared without
		/// regard to case; the non-short-circuit &amp; evaluates all three.
		/// </summary>
		public bool IsSameAs(NetworkConnection other)
		{
			bool isNull = other == null;
			bool result;
			if (isNull)
			{
				result = false;
			}
			else
			{
				bool isSelf = (object)other == (object)this;
				if (isSelf)
				{
					result = true;
				}
				else
				{
					result = (other.networkName.Equals(networkName, StringComparison.OrdinalIgnoreCase) & other.Login.Equals(Login, StringComparison.OrdinalIgnoreCase) & other.Password.Equals(Password, StringComparison.OrdinalIgnoreCase));
				}
			}
			return result;
		}
	}
}
