/*
 * Holds the three values the upgrade steps need from the command line: the application folder, the
 * installed version and the previous product name. The parser can fill them through the
 * constructor or through the tagged setters. Both paths reject empty values and turn the version
 * text into a Version.
 */
using System;
using System.ComponentModel;
using System.IO;
using DorbeVex.Features.Upgrade.CommandLine;

namespace DorbeVex.Features.Upgrade
{
	public class UpgradeCommandLine
	{
		private string appDir;

		private string versionString;

		private Version version;

		private string productName;

		[CommandLineParameter("AppDir"), Description("Specify the directory in which installed application which requiries upgrade.")]
		public string AppDir
		{
			get
			{
				return appDir;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentNullException(l.cw(-976459598), l.cw(-976459479));
				}
				// A relative path is resolved against the working directory, and trailing
				// separators are removed, so "C:\App\" becomes "C:\App".
				appDir = (Path.IsPathRooted(value) ? value : Path.GetFullPath(value)).TrimEnd(Path.DirectorySeparatorChar);
			}
		}

		[CommandLineParameter("Version"), Description("This is the current version of application which will be updated to the latest.")]
		public string VersionString
		{
			get
			{
				return versionString;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentNullException(l.cw(-976459598), l.cw(-976474221));
				}
				// One trailing letter is dropped before parsing, so "5.2.1b" gives 5.2.1. For
				// "5.2ab", "5.2a" is kept and the Version constructor throws.
				versionString = char.IsLetter(value[value.Length - 1]) ? value.Substring(0, value.Length - 1) : value;
				version = new Version(versionString);
			}
		}

		public Version Version
		{
			get
			{
				return version;
			}
		}

		[CommandLineParameter("ProductName"), Description("This is the product name of application which will be updated to the latest.")]
		public string ProductName
		{
			get
			{
				return productName;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentNullException(l.cw(-976459598), l.cw(-976459456));
				}
				productName = value;
			}
		}

		/// <summary>
		/// Throws ArgumentException for any empty value, which Main answers by logging the usage
		/// text. The version is cut and parsed the same way as in the VersionString setter.
		/// </summary>
		public UpgradeCommandLine([CommandLineParameter("AppDir")] string appDir, [CommandLineParameter("Version")] string version, [CommandLineParameter("ProductName")] string productName)
		{
			if (string.IsNullOrEmpty(appDir))
			{
				throw new ArgumentException(l.cw(-976459304), l.cw(-976459479));
			}
			if (string.IsNullOrEmpty(version))
			{
				throw new ArgumentException(l.cw(-976459492), l.cw(-976459394));
			}
			if (string.IsNullOrEmpty(productName))
			{
				throw new ArgumentException(l.cw(-976459414), l.cw(-976459456));
			}
			this.appDir = appDir;
			this.versionString = version;
			this.productName = productName;
			if (!string.IsNullOrEmpty(this.versionString))
			{
				int length = this.versionString.Length;
				if (char.IsLetter(this.versionString[length - 1]))
				{
					this.versionString = this.versionString.Substring(0, length - 1);
				}
			}
			this.version = new Version(this.versionString);
		}
	}
}
