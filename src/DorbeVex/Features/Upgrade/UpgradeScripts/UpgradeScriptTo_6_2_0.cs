/*
 * Before 6.2.0, replaces the plain ClientGuid value in a config XML file in the common application
 * data folder. The new value is a DPAPI-protected, Base64-encoded copy tied to this machine. A
 * missing file, a value that is empty or not a GUID, or any failure while reading, protecting or
 * saving is logged as a warning rather than stopping the upgrade. The stored value is no longer a
 * GUID afterwards, so running the step again throws in ProtectGuid, and the file is not saved.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DorbeVex.Common.Xml;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    class UpgradeScriptTo_6_2_0 : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_6_2_0(UpgradeCommandLine cmdLine) : base(cmdLine)
        {

        }

        protected override Version Version
        {
            get { return new Version("6.2.0"); }
        }

        protected override void RunImpl()
        {
            if (StorageDbVersion() >= Version)
            {
                return;
            }

            string filename=Path.Combine(CommonApplicationDataFolder, "perfect-computer-xyz098a.config.xml");
            if (!File.Exists(filename))
            {
                Program.Log.Warn("UpgradeScriptTo_6_2_0 failed, no such file exists: {0}", filename);
            }
            else
            {
                try
                {
                    XmlFile xmlfile = new XmlFile(filename, Program.Log);
                    string valToEncrypt = xmlfile.GetValue<string>("ClientGuid");
                    string encryptedval = ProtectGuid(valToEncrypt);
                    xmlfile.SetValue("ClientGuid", encryptedval);
                    xmlfile.Save(filename);
                }
                catch (Exception ex)
                {
                    Program.Log.Warn("UpgradeScriptTo_6_2_0 failed: {0}", ex);
                }
            }
        }


        protected string ProtectGuid(string str)
        {
            Guid guid;
            if (string.IsNullOrEmpty(str))
            {
                Program.Log.Warn("Exception thrown in ProtectGuid, string argument empty or null.");
                throw new ArgumentNullException(nameof(str));
            }
            if (!Guid.TryParse(str, out guid))
            {
                Program.Log.Warn("Exception thrown in ProtectGuid, string isn't a Guid");
                throw new ArgumentException(nameof(str));
            }

            // The trimmed text is protected rather than the parsed Guid, so its exact string form,
            // including braces and letter case, is preserved.
            byte[] original = Encoding.UTF8.GetBytes(str.Trim());

            // LocalMachine scope with no extra entropy: any account on this machine can unprotect
            // the value, but another machine cannot.
            byte[] protectedData = ProtectedData.Protect(original, null, DataProtectionScope.LocalMachine);

            return Convert.ToBase64String(protectedData);
        }

    }
}
