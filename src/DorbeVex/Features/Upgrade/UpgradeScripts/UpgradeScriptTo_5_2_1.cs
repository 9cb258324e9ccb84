/*
 * When the storage database is below 5.2.1, rewrites VTF_VOLUME_UUID in VOLUME_TO_FILE_REFERENCE
 * to the V_UUID of the VOLUME row whose VOLUME_UUID matches. Rows with no match first receive the
 * marker string '[NULL]' and are then set to NULL, and the table is reindexed afterwards.
 */
using System;
using DorbeVex.Common.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_2_1 : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_2_1(UpgradeCommandLine args) : base(args)
        {
        }

        protected override Version Version
        {
            get { return new Version("5.2.1"); } 
        }

        protected override void RunImpl()
        {
            if (StorageDbVersion() < Version)
            {
                Program.Log.Debug("Making mass update to clear foreign keys");
                // When the subquery finds no volume, IFNULL stores the '[NULL]' marker instead of
                // leaving the result ambiguous. Every row in the table is rewritten.
                StorageDb.ExecuteNonQuery("UPDATE [VOLUME_TO_FILE_REFERENCE] SET [VTF_VOLUME_UUID] = IFNULL ((SELECT [V_UUID] FROM [VOLUME] WHERE [VOLUME_TO_FILE_REFERENCE].[VTF_VOLUME_UUID] = [VOLUME].[VOLUME_UUID]), '[NULL]');");
                Program.Log.Debug("Making mass update to clear foreign keys - converting nulls to NULL keywords - initiated");
                // Selects the marked rows by VTF_ID and sets their volume UUID to a real NULL.
                StorageDb.ExecuteNonQuery("UPDATE [VOLUME_TO_FILE_REFERENCE] SET [VTF_VOLUME_UUID]  = NULL from (SELECT VTF_ID FROM [VOLUME_TO_FILE_REFERENCE] WHERE ([VOLUME_TO_FILE_REFERENCE].[VTF_VOLUME_UUID] = '[NULL]'))  WHERE [VOLUME_TO_FILE_REFERENCE].VTF_ID IN (SELECT VTF_ID FROM [VOLUME_TO_FILE_REFERENCE] WHERE ([VOLUME_TO_FILE_REFERENCE].[VTF_VOLUME_UUID] = '[NULL]'))");
                const string reindexSql = "REINDEX [VOLUME_TO_FILE_REFERENCE];";
                Program.Log.Debug(reindexSql);
                // Rebuilds the table's indexes after the mass updates to the indexed data.
                StorageDb.ExecuteNonQuery(reindexSql);
            }
        }
    }
}
