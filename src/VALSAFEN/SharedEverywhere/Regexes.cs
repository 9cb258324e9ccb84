/*
 * Collects regular-expression pattern strings and e-mail separator characters. The static
 * constructor completes the file and folder name patterns by inserting the platform's invalid
 * file-name characters.
 */
using System.IO;
using System.Linq;

namespace VALSAFEN.SharedEverywhere
{
	public static class Regexes
	{
		public static readonly char[] EmailSplitChars = { ';', ' ', ',' };
		public static readonly string EmailSplitCharsString = "; ,";

		public static string UrlHostOrIPBasedAddress = @"(?<hostOrIPAddress>[a-z0-9_\-]{1,}(\.[a-z0-9_\-]{1,})+)(:(?<port>[0-9]{1,}))?(/(?<path>[a-z0-9\.\-_~]+(/[a-z0-9\.\-_~]+)*(?<![\.]{2,}))/?$|\s?$|/$|$)";
		public static string IpAddress = @"(?<group1>\d{1,3})\.(?<group2>\d{1,3})\.(?<group3>\d{1,3})\.(?<group4>\d{1,3})(:(?<port>[0-9]{1,}))?(/(?<path>[a-z0-9\.\-_~]+(/[a-z0-9\.\-_~]+)*(?<![\.]{2,}))/?$|\s?$|/$|$)";
		/// <summary>
		/// Static field initializers run in textual order, so the two address patterns must stay
		/// declared above this line or they would be null here.
		/// </summary>
		public static string ParameterizedUrl = @"(?<url>https?://(" + UrlHostOrIPBasedAddress + "|" + IpAddress + ")({(?<paramName>[a-z0-9]+)})*[^<>])";

		/// <summary>
		/// The {0} slot takes the invalid characters, and {{1,260}} becomes {1,260} after
		/// string.Format, giving 1 to 260 characters with none of them invalid.
		/// </summary>
		public static readonly string FileName = @"[^{0}]{{1,260}}";

		public static readonly string WinFileName = @"[^{0}]{{1,260}}";
		public static readonly string WinFolderName = @"[^{0}]{{1,260}}";

		public static string GuidString = @"^\{?[A-F0-9]{8}-[A-F0-9]{4}-[A-F0-9]{4}-[A-F0-9]{4}-[A-F0-9]{12}\}?$";

		static Regexes()
		{
			// Each invalid character is written as a \xHH escape, for example '<' as \x3C, so no
			// regex metacharacter among them needs quoting.
			var inv1 = string.Concat(Path.GetInvalidFileNameChars().Select(ch => string.Format(@"\x{0:X2}", (byte)ch)).ToArray());
			FileName = string.Format(FileName, inv1);
			WinFileName = string.Format(WinFileName, inv1);
			var inv2 = string.Concat(Path.GetInvalidFileNameChars().Select(ch => string.Format(@"\x{0:X2}", (byte)ch)).ToArray());
			WinFolderName = string.Format(WinFolderName, inv2);
		}
	}
}
