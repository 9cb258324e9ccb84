using System.Globalization;

/// <summary>
/// Stand-in for the product's hidden-string table. The product hides its own strings behind
/// l.cw(number); they are not decoded here. cw hands back the number it is given, as invariant
/// text, so a hidden file name shows as that number.
/// </summary>
internal static class l
{
	public static string cw(int id)
	{
		return id.ToString(CultureInfo.InvariantCulture);
	}
}
