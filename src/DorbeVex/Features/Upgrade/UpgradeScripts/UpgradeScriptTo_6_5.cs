/*
 * Adds three notification timing columns to the AccountSet table of every account database file in
 * the common application data folder, then rewrites two component names in the log filter files
 * there. The two steps run in order and independently of each other, and each returns early when
 * no matching files exist. Each account file is opened through its own Database wrapper, and its
 * column checks and additions run in one transaction per file.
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
    class UpgradeScriptTo_6_5 : UpgradeScriptSqlite {

        public UpgradeScriptTo_6_5( UpgradeCommandLine cmdLine ) : base( cmdLine ) { }

        protected override Version Version { get { return new Version( 6, 5 ); } }

        protected override void RunImpl() {
            this.UpgradeAccountSetTable();
            this.UpgradeLogRecordFilterMessages();
        }

        void UpgradeAccountSetTable() {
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
                            // Each column is added only when it is missing, so a second run on an
                            // upgraded file changes nothing; existing rows take the default, for
                            // example 60 for NotificationKeepAliveTime.
                            if ( !db.ColumnExists( @"AccountSet", @"NotificationKeepAliveTime" ) ) {
                                // SQLite lets an ALTER TABLE add a NOT NULL column only when the
                                // column has a non-null default, which is why each statement
                                // carries one.
                                cmd.CommandText = "ALTER TABLE AccountSet ADD COLUMN NotificationKeepAliveTime INTEGER NOT NULL DEFAULT '60';";
                                cmd.ExecuteNonQuery();
                            }

                            if ( !db.ColumnExists( @"AccountSet", @"NotificationWriteTimeout" ) ) {
                                cmd.CommandText = "ALTER TABLE AccountSet ADD COLUMN NotificationWriteTimeout INTEGER NOT NULL DEFAULT '90';";
                                cmd.ExecuteNonQuery();
                            }

                            if ( !db.ColumnExists( @"AccountSet", @"NotificationExcessiveTimeout" ) ) {
                                cmd.CommandText = "ALTER TABLE AccountSet ADD COLUMN NotificationExcessiveTimeout INTEGER NOT NULL DEFAULT '2';";
                                cmd.ExecuteNonQuery();
                            }

                            tr.Commit();
                            Program.Log.Debug( @"Done" );
                        }
                    }
                }
            }
        }

        void UpgradeLogRecordFilterMessages() {
            string[] files = Directory.GetFiles( this.CommonApplicationDataFolder, @"OnlineBackupLog??.comm" );
            if ( files.Length == 0 ) {
                Program.Log.Debug( @"No log files found at '{0}'", this.CommonApplicationDataFolder );
                return; // No exception, not necessary
            }

            foreach ( string file in files ) {
                // Each file is read whole and written back whole with ordinal replacements,
                // ClientWatchdog first and then ClientBackup; a file that holds neither name is
                // rewritten with the same text.
                string content = File.ReadAllText( file );
                string newContent = content.Replace( @"ClientWatchdog", @"NotificationClient" );
                newContent = newContent.Replace( @"ClientBackup", @"MainClient" );
                File.WriteAllText( file, newContent );
            }
        }
    }
}
