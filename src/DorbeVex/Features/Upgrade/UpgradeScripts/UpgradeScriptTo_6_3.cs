/*
 * Converts stored secrets from one encryption to another and repoints the scheduled network-check
 * task at the launcher executable, for storage databases older than 6.3. RunImpl reads every
 * Computer, Subscription and Account row first. It then rewrites each non-empty secret column
 * inside one transaction on a new connection, passing each value through ReencryptSecretKey, which
 * decrypts with StringEncryption and re-protects with the shared m_StringProtection instance. Only
 * after that transaction commits does UpgradeTaskScheduleEntries run. It looks up the single
 * Scheduler row of the network-check type and re-registers the OS task under the same name, with
 * an action that runs the launcher with that row's Guid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.TaskScheduler;
using VALSAFEN.Client.Core.DB;
using VALSAFEN.Lib.Util;
using VALSAFEN.SharedEverywhere;

#region

using Debug = System.Diagnostics.Debug;

#endregion

namespace DorbeVex.Features.Upgrade.UpgradeScripts {
    internal class UpgradeScriptTo_6_3 : UpgradeScriptSqlite {
        public UpgradeScriptTo_6_3( UpgradeCommandLine cmdLine ) : base( cmdLine ) {
        }

        /// <summary>
        /// One protector, created with the LocalMachine data protection scope, is reused for every
        /// value that RunImpl re-encrypts.
        /// </summary>
        readonly DorbeVex.Client.Library.StringProtection m_StringProtection = new DorbeVex.Client.Library.StringProtection( DataProtectionScope.LocalMachine );

        protected override Version Version { get { return new Version( 6, 3 ); } }

        protected override void RunImpl() {
            // The version gate turns the script into a no-op on a database already at 6.3 or
            // later, so values already in the new form are not decrypted again with the old
            // scheme.
            if ( this.StorageDbVersion() < this.Version ) {
                // All three tables are read in full before the write connection opens, so the
                // updates below loop over snapshots and not over open readers.
                IReadOnlyCollection<DatabaseRow> computer = this.StorageDb.ExecuteQuery( @"select Id, Hostname, ProxyName, ProxyUsername from Computer" );
                IReadOnlyCollection<DatabaseRow> subscriptions = this.StorageDb.ExecuteQuery( @"select Id, Password from Subscription" );
                IReadOnlyCollection<DatabaseRow> accounts = this.StorageDb.ExecuteQuery( @"select Id, ProxyPassword from Account" );

                using ( IDbConnection con = this.StorageDb.NewConnection() ) {
                    using ( IDbCommand cmd = con.CreateCommand() ) {
                        con.Open();
                        // One transaction covers all three tables: if any decrypt or update throws
                        // before Commit, tn is disposed without a commit, so the updates are
                        // rolled back and no table is left half converted.
                        using ( IDbTransaction tn = con.BeginTransaction() ) {
                            Program.Log.Debug( @"Update Computer table" );
                            // One command object is reused and only CommandText changes per table;
                            // the values passed after cmd follow the order of the ? placeholders,
                            // with Id last.
                            cmd.CommandText = @"UPDATE Computer SET Hostname=?, ProxyName=?, ProxyUsername=? WHERE Id=?";
                            foreach ( DatabaseRow row in computer ) {
                                var hostname = row.As<string>( "Hostname" );
                                var proxyName = row.As<string>( "ProxyName" );
                                var proxyUsername = row.As<string>( "ProxyUsername" );
                                // Null or empty values are written back unchanged because there is
                                // nothing to decrypt; for example, an empty ProxyName stays empty
                                // while a non-empty Hostname is replaced by its re-protected form.
                                this.StorageDb.ExecuteNonQuery( cmd,
                                                         string.IsNullOrEmpty( hostname ) ? hostname : this.ReencryptSecretKey( hostname ),
                                                         string.IsNullOrEmpty( proxyName ) ? proxyName : this.ReencryptSecretKey( proxyName ),
                                                         string.IsNullOrEmpty( proxyUsername ) ? proxyUsername : this.ReencryptSecretKey( proxyUsername ),
                                                         row[ "Id" ] );
                            }


                            cmd.CommandText = @"UPDATE Subscription SET Password=? WHERE Id=?";
                            foreach ( DatabaseRow row in subscriptions ) {
                                var password = row.As<string>( "Password" );
                                this.StorageDb.ExecuteNonQuery( cmd,
                                                         string.IsNullOrEmpty( password ) ? password : this.ReencryptSecretKey( password ),
                                                         row[ "Id" ] );
                            }


                            cmd.CommandText = @"UPDATE Account SET ProxyPassword=? WHERE Id=?";
                            foreach ( DatabaseRow row in accounts ) {
                                var proxyPassword = row.As<string>( "ProxyPassword" );
                                this.StorageDb.ExecuteNonQuery( cmd,
                                                         string.IsNullOrEmpty( proxyPassword ) ? proxyPassword : this.ReencryptSecretKey( proxyPassword ),
                                                         row[ "Id" ] );
                            }

                            tn.Commit();
                        }

                        Program.Log.Debug( @"Tables have been updated" );
                    }
                }


                // Runs outside the transaction and after it commits, so a failure in the task
                // scheduler step cannot undo the table conversion.
                this.UpgradeTaskScheduleEntries();
            }
        }

        /// <summary>
        /// Takes a value in the old encrypted form and returns the same plaintext protected by
        /// m_StringProtection; the plaintext lives only in the local dec.
        /// </summary>
        private string ReencryptSecretKey( string enc ) {
            string dec = StringEncryption.Decrypt( enc );
            return this.m_StringProtection.Protect( dec );
        }

        private void UpgradeTaskScheduleEntries() {
            const string oldTaskName = "DorbeVex";
            const string exeLauncherFileName = @"OnlineBackup.exe";

            Program.Log.Info( @"***** Upgrade Task Scheduler Event Entries (started) *****" );

            // Scheduler rows are matched on the integer value of TaskType.NetworkCheck, since
            // TargetType is stored as a number.
            const int taskType = (int)TaskType.NetworkCheck;
            IReadOnlyCollection<DatabaseRow> shceduler = this.StorageDb.ExecuteQuery( @"select * from Scheduler where TargetType = ?", taskType );

            if ( shceduler.Count == 0 ) 
                Program.Log.Info( @"No scheduled tasks defined" );
            else {
                // With more than one matching row there is no single Guid to use, so the method
                // returns and leaves the OS task as it is.
                if ( shceduler.Count > 1 ) {
                    Program.Log.Warn( @"More than 1 'Scheduler' tables entries found for autoupdate entry, removing all" );
                    return;
                }

                string guid = shceduler.First().As<string>( "Guid" );

                using ( TaskService ts = new TaskService() ) {
                    try {
                        // If no task anywhere under the root folder has the expected name, there
                        // is nothing to repoint, so the method returns.
                        if ( !ts.RootFolder.AllTasks.Any( t => t.Name == oldTaskName ) ) {
                            Program.Log.Warn( $"OS task scheduler does not contain '{oldTaskName}', the task was probably removed in some way" );
                            return;
                        }

                        Program.Log.Debug( @"Task exists" );

                        Task tsk = ts.GetTask( oldTaskName );
                        var tskExeAction = tsk.Definition.Actions.FirstOrDefault() as ExecAction;
                        // A first action that is already an ExecAction whose trimmed path has the
                        // launcher file name, compared case-insensitively, marks the task as
                        // converted, so it is left alone.
                        if ( tskExeAction != null && exeLauncherFileName.Equals( Path.GetFileName( tskExeAction.Path.Trim() ), StringComparison.OrdinalIgnoreCase ) )
                            return;

                        // The principal's user is read before the task is deleted so that the new
                        // registration can run under the same account.
                        string userId = tsk.Definition.Principal.UserId;

                        // The definition object stays usable in memory after DeleteTask; clearing
                        // its actions first means the re-registered task has only the new launcher
                        // action.
                        tsk.Definition.Actions.Clear();
                        ts.RootFolder.DeleteTask( oldTaskName, true );

                        string newPath = Path.Combine( this.cmdLine.AppDir, exeLauncherFileName );
                        // Only the Guid fills the format, which gives arguments such as -c
                        // followed by the scheduler row's Guid.
                        string args = string.Format( @"-c {0}", guid, this.CurrentProductName );
                        var exeAction = new ExecAction( newPath, args, this.cmdLine.AppDir );

                        tsk.Definition.Actions.Add( exeAction );

                        // When the task had no stored user, the current process identity's name is
                        // used instead; if that is unavailable too, userId stays null.
                        if ( string.IsNullOrWhiteSpace( userId ) )
                            userId = WindowsIdentity.GetCurrent()?.Name;

                        // CreateOrUpdate under the original name rebuilds the task from the edited
                        // definition, with an interactive token logon so that it runs in the
                        // user's session.
                        ts.RootFolder.RegisterTaskDefinition( oldTaskName, tsk.Definition, TaskCreation.CreateOrUpdate, userId, null, TaskLogonType.InteractiveToken );

                        Program.Log.Debug( @"Task modified" );
                    } catch ( Exception ex ) {
                        Program.Log.Error( ex, @"{0} occured" );
                    }
                }
            }
        }
    }
}
