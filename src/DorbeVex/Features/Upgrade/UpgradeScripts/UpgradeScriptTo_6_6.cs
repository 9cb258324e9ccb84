/*
 * Creates the LastNotifyVersionState table in every account database file in the common
 * application data folder that lacks it, then rewrites the rows of the storage database's
 * SetHostGuid table. The first step uses one transaction per account file and returns early when
 * there are none. The second step reads all SetHostGuid rows first and writes them in one
 * transaction on a new connection.
 */
#region

using System;
using System.Data;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using VALSAFEN.Client.Core.DB;
using DorbeVex.Common.DB;

#endregion

namespace DorbeVex.Features.Upgrade.UpgradeScripts {
    class UpgradeScriptTo_6_6 : UpgradeScriptSqlite {
        public UpgradeScriptTo_6_6( UpgradeCommandLine cmdLine ) : base( cmdLine ) { }

        protected override Version Version { get { return new Version( 6, 6 ); } }

        protected override void RunImpl() {
            this.AddNewTableLastNotifyVersionState();
            this.UpgradeSetHostGuidTable();
        }


        void AddNewTableLastNotifyVersionState() {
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
                            const string tableName = @"LastNotifyVersionState";
                            // The existence check makes the step repeatable; because Hash is the
                            // primary key, the table holds at most one row per Hash.
                            if ( !db.TableExists( tableName ) ) {
                                cmd.CommandText = "CREATE TABLE LastNotifyVersionState (Hash text NOT NULL, LastTimeNotify integer NOT NULL, PRIMARY KEY(Hash))";
                                cmd.ExecuteNonQuery();
                            }

                            tr.Commit();
                            Program.Log.Debug( @"Done" );
                        }
                    }
                }
            }
        }


        void UpgradeSetHostGuidTable() {
            Program.Log.Debug( @"Upgrading SetHostGuid" );
            // The rows are read before the write connection opens, so the updates run over a
            // snapshot.
            var hostGuids = this.StorageDb.ExecuteQuery( "SELECT * FROM SetHostGuid" );
            Program.Log.Debug( @"Found {0}, updating...", hostGuids.Count );

            using ( IDbConnection con = this.StorageDb.NewConnection() ) {
                using ( IDbCommand cmd = con.CreateCommand() ) {
                    con.Open();
                    using ( IDbTransaction tr = con.BeginTransaction() ) {
                        cmd.CommandText = @"UPDATE SetHostGuid SET HostGuid=? WHERE Hostname=?";
                        foreach ( var row in hostGuids ) {
                            Program.Log.Debug( @"Found: {0} {1}", row["HostGuid"], row["Hostname"] );
                            // Each row's HostGuid is written to every row with the same Hostname;
                            // if two rows share a Hostname, both end up with the HostGuid of the
                            // row processed last.
                            this.StorageDb.ExecuteNonQuery( cmd, row["HostGuid"], row["Hostname"] );
                        }
                        // A single commit after the loop keeps either every row update or, if an
                        // exception occurs, none of them.
                        tr.Commit();
                    }
                }
            }
        }
    }
}
