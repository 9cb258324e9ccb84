/*
 * Lowers the run level from Highest to limited for scheduled tasks that belong to the product and
 * launch one of its executables, and returns how many tasks it changed. Each task under the root
 * folder is checked on its own. A task qualifies only if its author matches one of two names, its
 * first action is an ExecAction whose trimmed path ends with one of two executable names, its run
 * level is Highest and its logon type is InteractiveToken. An error on one task is logged as a
 * warning and the loop moves on. An error that leaves the enumeration is logged, and the count
 * reached so far is returned.
 */
using System;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32.TaskScheduler;
using VALSAFEN.Lib.Util;

#region

#endregion

namespace DorbeVex.Features.Upgrade.UpgradeScripts {
    internal class UpgradeScriptTo_6_4 : UpgradeScriptSqlite {
        public UpgradeScriptTo_6_4( UpgradeCommandLine cmdLine ) : base( cmdLine ) {
        }

        protected override Version Version { get { return new Version( 6, 4 ); } }

        protected override void RunImpl() {
            RemoveHighPrivilegesFlagFromScheduledTasks();
        }

        /// <summary>
        /// Being static, it uses neither the script's database nor its command line, and RunImpl
        /// discards the returned count.
        /// </summary>
        public static int RemoveHighPrivilegesFlagFromScheduledTasks() {
            int count = 0;

            try {
                using ( TaskService ts = new TaskService() ) {
                    foreach ( Task task in ts.RootFolder.AllTasks ) {
                        try {
                            if ( task.Definition.RegistrationInfo.Author == PropNames.AuthorValsafenName || task.Definition.RegistrationInfo.Author == @"OnlineBackup" ) {
                                Program.Log.Debug( @"  Found our task, Author='{0}'", task.Definition.RegistrationInfo.Author );
                                if ( task.Definition.Actions.FirstOrDefault() is ExecAction action ) {
                                    string actionPath = action.Path.Trim();

                                    if ( actionPath.EndsWith( @"OnlineBackup.Installer.exe", StringComparison.OrdinalIgnoreCase ) || actionPath.EndsWith( @"OnlineBackup.exe", StringComparison.OrdinalIgnoreCase ) ) {
                                        if ( task.Definition.Principal.RunLevel == TaskRunLevel.Highest ) {
                                            if ( task.Definition.Principal.LogonType == TaskLogonType.InteractiveToken ) {
                                                string userId = task.Definition.Principal.UserId;
                                                // Without a stored user, the current Windows
                                                // identity's name is used, and the identity object
                                                // is disposed as soon as its name has been read.
                                                if ( string.IsNullOrWhiteSpace( userId ) )
                                                    using ( WindowsIdentity curIdentity = WindowsIdentity.GetCurrent() )
                                                        userId = curIdentity?.Name;

                                                // LUA is the limited run level, so the re-registered
                                                // task runs without elevation.
                                                task.Definition.Principal.RunLevel = TaskRunLevel.LUA;

                                                // Re-registering under the same name with
                                                // CreateOrUpdate replaces the stored task; the logon
                                                // type passed through is always InteractiveToken
                                                // here because of the check above.
                                                ts.RootFolder.RegisterTaskDefinition( task.Name, task.Definition, TaskCreation.CreateOrUpdate, userId, null, task.Definition.Principal.LogonType, null );

                                                Program.Log.Debug( @"    Changed Principal.RunLevel succesfully for task '{0}'", task.Name );
                                                count++;
                                                // continue skips the "not our action" log line
                                                // below, which every owned task that fails an inner
                                                // check reaches, including tasks that are only not
                                                // at Highest level.
                                                continue;
                                            }

                                            Program.Log.Warn( @"    Task Principal.LogonType is not InteractiveToken, skipping" );
                                        }
                                    }
                                }

                                Program.Log.Debug( @"    This action is not our action, skipping" );
                            }
                        } catch ( Exception ex ) {
                            Program.Log.Warn( ex );
                        }
                    }
                }
            } catch ( Exception ex ) {
                Program.Log.Error( ex, @"{0} occured" );
            }

            return count;
        }
    }
}
