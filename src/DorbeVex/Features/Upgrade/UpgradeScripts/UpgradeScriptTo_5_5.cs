/*
 * Upgrade step that reports version 5.5; its RunImpl makes no changes and does not check the
 * storage database version.
 */
using System;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_5
    : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_5(UpgradeCommandLine commandline)
            : base(commandline)
        {
        }

        protected override Version Version
        {
            get
            {
                return new Version(5, 5);
            }
        }

        protected override void RunImpl()
        {
        }
    }
}
