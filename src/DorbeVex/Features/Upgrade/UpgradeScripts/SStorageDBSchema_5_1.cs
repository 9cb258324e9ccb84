/*
 * Holds one SQL script as a shared static string for upgrade steps.
 */
namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
	public class SStorageDBSchema_5_1
	{
		public static readonly string Sql = l.cw(-976459633);
	}
}
