/*
 * Splits a file path at its last directory separator into a folder part, which keeps the trailing
 * separator, and the file name after it, lowercasing the path first unless told not to. With a
 * backslash separator, "C:\Data\a.txt" gives folder "c:\data\" and file "a.txt".
 */
using System;
using System.Diagnostics;
using System.IO;
using JetBrains.Annotations;

namespace VALSAFEN.Client.Core.DB.Repositories.Protect.Items
{
	public struct FileAndFolder
	{
		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		private string fileName;
		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		private string folderPath;

		public FileAndFolder( [NotNull] string filePath, bool convertToLower = true )
			: this()
		{
			if ( convertToLower )
			{
				filePath = filePath.ToLowerInvariant();
			}

			// -1 when there is no separator, so the folder becomes "" and the whole path becomes
			// the file name.
			int pos = filePath.LastIndexOf( Path.DirectorySeparatorChar );

			SetFolderPath( filePath.Substring( 0, pos + 1 ) );
			SetFileName( filePath.Substring( pos + 1 ) );
		}

		public string FileName
		{
			get
			{
				return fileName;
			}
		}

		private void SetFileName( string fileName )
		{
			this.fileName = fileName;
		}

		public string FolderPath
		{
			get
			{
				return folderPath;
			}
		}

		private void SetFolderPath( string folderPath )
		{
			this.folderPath = folderPath;
		}

		public bool CanBeAFile
		{
			get
			{
				// False when the path ends with a separator, because the file name is then empty.
				return !FileName.IsNullOrEmpty();
			}
		}

		public override string ToString()
		{
			return string.Format( "[FILENAME]: {0} [FOLDERPATH]: {1}", FileName, FolderPath );
		}
	}
}
