/*
 * Adds the BackupCriticalAlertsOnServer column, defaulting to 1, to AccountSet in every account
 * database file in the common application data folder. It then applies the same two component-name
 * replacements to the log filter files as the 6.5 script. Each step returns early when it finds no
 * files.
 */
#region

using System;
using System.Data;
using System.IO;
using JetBrains.Annotations;
using VALSAFEN.Client.Core.DB;
using DorbeVex.Common.DB;

#endregion

namespace DorbeVex.Features.Upgrade.UpgradeScripts {
    class UpgradeScriptTo_6_5_8 : UpgradeScriptSqlite {
        public UpgradeScriptTo_6_5_8( UpgradeCommandLine cmdLine ) : base( cmdLine ) { }

        protected override Version Version { get { return new Version( 6, 5, 8 ); } }

        protected override void RunImpl() {
            this.UpgradeAccountSetTable();
            this.UpgradeLogRecordFilterMessages();
        }

        void UpgradeAccountSetTable() {
            // Each matching file is a separate SQLite database committed on its own, so an
            // exception on a later file leaves the earlier files upgraded and stops the loop.
            var files = Directory.GetFiles( this.CommonApplicationDataFolder, "OnlineBackupAccount.????????.dat" );

            if ( files == null || files.Length == 0 ) {
                Program.Log.Debug( $@"No Account files found at '{CommonApplicationDataFolder}'" );
                return;
            }

            foreach ( var dbFilePath in files ) {
                var db = new Database( new SqliteDatabaseAdapter( dbFilePath ) ) { Log = Program.Log };

                Program.Log.Debug( @"Database: {0}", db );

                using ( IDbConnection con = db.NewConnection() ) {
                    using ( IDbCommand cmd = con.CreateCommand() ) {
                        con.Open();
                        using ( IDbTransaction tr = con.BeginTransaction() ) {
                            // The column check makes the step repeatable: existing rows get 1 in
                            // the new column, and a file that already has the column only gets an
                            // empty commit.
                            if ( !db.ColumnExists( @"AccountSet", @"BackupCriticalAlertsOnServer" ) ) {
                                cmd.CommandText = "ALTER TABLE AccountSet ADD COLUMN BackupCriticalAlertsOnServer INTEGER NOT NULL DEFAULT '1';";
                                cmd.ExecuteNonQuery();
                            }

                            tr.Commit();
                            Program.Log.Debug( @"Done" );
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Running these replacements again changes nothing already converted, because neither new
        /// name contains an old one; for example, MainClient stays MainClient.
        /// </summary>
        void UpgradeLogRecordFilterMessages() {
            string[] files = Directory.GetFiles( this.CommonApplicationDataFolder, @"OnlineBackupLog??.comm" );
            if ( files.Length == 0 ) {
                Program.Log.Debug( @"No log files found at '{0}'", this.CommonApplicationDataFolder );
                return; // No exception, not necessary
            }

            foreach ( string file in files ) {
                string content = File.ReadAllText( file );
                string newContent = content.Replace( @"ClientWatchdog", @"NotificationClient" );
                newContent = newContent.Replace( @"ClientBackup", @"MainClient" );
                File.WriteAllText( file, newContent );
            }
        }
    }
}
