/*
 * Adds a BSeL column, NOT NULL with default 0, to TCounting in MdbConfig for version 5.0.2. It
 * does so only when the column is not already there, so running the script again changes nothing.
 */
#region
using System;
using VALSAFEN.Client.Core.DB;
#endregion

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    class UpgradeScriptTo_5_0_2 : UpgradeScript
    {
        #region Column - BSeL
        /// <summary>
        /// Create the column BSeL in TCounting
        /// </summary>
        private string[] CreateFieldBSeL()
        {
            var sqlCommand = new[]
                {
                    @"ALTER TABLE TCounting add column 'BSeL' NOT NULL DEFAULT 0;"
                };
            return sqlCommand;
        }
        #endregion
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public UpgradeScriptTo_5_0_2(UpgradeCommandLine aCmdLine) : base (aCmdLine)
        {
        }
        #endregion
        #region The version
        protected override Version Version => new Version(5, 0, 2);
        #endregion
        #region Mdb Config
        /// <summary>
        /// Existing TCounting rows get 0 for BSeL through the column default. The TCounting copy in
        /// the 5.1 script reads this column.
        /// </summary>
        protected override void RunImpl()
        {
            // test if we have to upgrade this column
            if (!MdbConfig.ColumnExists("TCounting", "BSeL"))
                MdbConfig.ExecuteNonQuery(CreateFieldBSeL());
        }
        #endregion
    }
}
