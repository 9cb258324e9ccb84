/*
 * Encrypts each non-empty P_DATABASE_VERIFY_EMAIL_ADDRESSES value in BACKUP_POLICY, in one
 * transaction, when the storage database is below 5.11.1.
 */
using System;
using DorbeVex.Common.DB;
using System.Data;
using VALSAFEN.Client.Core.DB;

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_11 : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_11(UpgradeCommandLine args) : base(args)
        {
        }

        protected override Version Version
        {
            // Three parts mean a stored 5.11 still counts as older, because its missing build part
            // (-1) sorts below 1.
            get { return new Version(5,11,1); }
        }

        protected override void RunImpl()
        {
            if (StorageDbVersion() < Version)
            {
                using (IDbConnection connection = StorageDb.NewConnection())
                {
                    using (var command = connection.CreateCommand())
                    {
                        connection.Open();
                        using (var transaction = connection.BeginTransaction())
                        {
                            Program.Log.Debug(
                                @"Encrypting [BACKUP_POLICY].P_DATABASE_VERIFY_EMAIL_ADDRESSES and [BACKUP_POLICY].P_VERIFY_EMAIL_ADDRESS");
                            UpgradeScriptTo_5_11_EncryptExistingBackupPolicy(command);
                            Program.Log.Debug("done");
                            transaction.Commit();
                        }
                    }
                }
            }
        }

        private void UpgradeScriptTo_5_11_EncryptExistingBackupPolicy(IDbCommand command)
        {
            // Nothing marks a value as already encrypted, so the version check in RunImpl is the
            // only thing that stops a value from being encrypted twice.
            var backupPolicies = StorageDb.ExecuteQuery("SELECT P_DATABASE_VERIFY_EMAIL_ADDRESSES, P_POLICY_UUID FROM BACKUP_POLICY");
            command.CommandText = "UPDATE [BACKUP_POLICY] SET P_DATABASE_VERIFY_EMAIL_ADDRESSES=? WHERE P_POLICY_UUID=?";

            foreach (var policy in backupPolicies)
            {
                var verifyEmail = policy.As<string>("P_DATABASE_VERIFY_EMAIL_ADDRESSES");

                // Null and empty values are left as they are. The row is matched by P_POLICY_UUID.
                if(!string.IsNullOrEmpty(verifyEmail))
                    StorageDb.ExecuteNonQuery(command, VALSAFEN.SharedEverywhere.StringEncryption.Encrypt(verifyEmail, null), policy.As<string>("P_POLICY_UUID"));
            }
        }
        
    }
}
