/*
 * Describes a network share for the Win32 connection call. The class is marshalled field by field
 * in declared order with Unicode strings, and the enums give the scope, type and display type it
 * carries.
 */
using System;
using System.Runtime.InteropServices;

namespace DorbeVex.Features.Upgrade
{
	/// <summary>
	/// The Win32 NETRESOURCE record that WNetAddConnection2 takes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class NetResource
	{
		/// <summary>
		/// Order and types must match the native record, or the call reads the wrong fields; usage,
		/// localName, comment and provider have no properties, so they stay 0 or null.
		/// </summary>
		private ResourceScope scope;
		private ResourceType resourceType;
		private ResourceDisplaytype displayType;
		private int usage;
		private string localName;
		private string remoteName;
		private string comment;
		private string provider;

		public ResourceScope Scope { get => scope; set => scope = value; }

		public ResourceType ResourceType { get => resourceType; set => resourceType = value; }

		public ResourceDisplaytype DisplayType { get => displayType; set => displayType = value; }

		public string RemoteName { get => remoteName; set => remoteName = value; }
	}

	public enum ResourceScope
	{
		Connected = 1,
		GlobalNetwork = 2,
		Remembered = 3,
		Recent = 4,
		Context = 5
	}

	public enum ResourceType
	{
		Any = 0,
		Disk = 1,
		Print = 2,
		Reserved = 8
	}

	public enum ResourceDisplaytype
	{
		Generic = 0x0,
		Domain = 0x01,
		Server = 0x02,
		Share = 0x03,
		File = 0x04,
		Group = 0x05,
		Network = 0x06,
		Root = 0x07,
		Shareadmin = 0x08,
		Directory = 0x09,
		Tree = 0x0a,
		Ndscontainer = 0x0b
	}

	/// <summary>
	/// The share connected but its folder can't be read.
	/// </summary>
	public class CannotAccessNetworkShareException : Exception
	{
		public CannotAccessNetworkShareException(string message) : base(message)
		{
		}
	}
}
