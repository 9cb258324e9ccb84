/*
 * Brings the storage SQLite database up to schema 5.10 inside one transaction, then patches the
 * POLICY_IMAGESTREAM table of each device database in the common data folder. A policy-id-to-UUID
 * map is read from BACKUP_POLICY before anything changes. The rebuild steps for OPERATION_BUNDLE,
 * OPERATION_CLIENT, RECOVERY_SNAPSHOT and OPERATION read every row into memory, drop and recreate
 * the table, and reinsert the rows with the policy UUID looked up by the old policy id. Later
 * steps deduplicate BACKUP_POLICY, add imagestream columns and the IMAGE_BACKUP table, turn
 * imagestream-flagged operations into POLICY_IMAGESTREAM rows, and add two backup-policy columns.
 * The device-database pass runs whatever version the storage database reports.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using VALSAFEN.Client.Core.DB;
using VALSAFEN.Client.Core.Domain;
using DorbeVex.Client.Library.Core;
using DorbeVex.Common.DB;

// ReSharper disable once CheckNamespace
// ReSharper disable ConvertToConstant.Local

namespace DorbeVex.Features.Upgrade.UpgradeScripts
{
    internal class UpgradeScriptTo_5_10 : UpgradeScriptSqlite
    {
        public UpgradeScriptTo_5_10(UpgradeCommandLine args) : base(args)
        {
        }

        /// <summary>
        /// Version compares its parts as numbers, so a stored 5.9 is below 5.10 (minor part 9 &lt;
        /// 10) and the storage steps run.
        /// </summary>
        protected override Version Version => new Version("5.10");

        protected override void RunImpl()
        {
            if (StorageDbVersion() < Version)
            {
                // Read before any rebuild, because RemoveDuplicatePolicies later reinserts
                // policies without copying P_ID, which renumbers them. Every rebuild step indexes
                // this map, so a row whose policy id has no entry throws KeyNotFoundException and
                // Commit is never reached.
                var policies = StorageDb.ExecuteQuery("SELECT P_ID, P_POLICY_UUID FROM BACKUP_POLICY;").ToDictionary(r => r.As<long>("P_ID"), r => r.As<string>("P_POLICY_UUID"));
                using (var connection = StorageDb.NewConnection())
                {
                    using (var command = connection.CreateCommand())
                    {
                        // The command was created first but only runs once the connection is open,
                        // and every step below reuses this same command.
                        connection.Open();
                        // All storage steps share this transaction and commit together at the end,
                        // so an exception in any step leaves the commit undone.
                        using (var transaction = connection.BeginTransaction())
                        {
                            Program.Log.Debug("Update OPERATION_BUNDLE table with cascade delete");
                            UpgradeScriptTo_5_10_AddCascadeToOperationBundle(command, policies);
                            Program.Log.Debug("done");

                            Program.Log.Debug("Update OPERATION_CLIENT table with cascade delete");
                            UpgradeScriptTo_5_10_AddCascadeToOperationClient(command, policies);
                            Program.Log.Debug("done");

                            Program.Log.Debug("Removing CATALOG column from RECOVERY_SNAPSHOT table");
                            UpgradeScriptTo_5_10_RemoveColumnCatalogFromRecoverySnapshot(command, policies);
                            Program.Log.Debug("done");

                            // OPERATION is rebuilt twice, and each pass copies the options and
                            // AppCast columns; this pass also keeps O_PID for the next one.
                            Program.Log.Debug("Updating OPERATION table with cascade delete");
                            UpgradeScriptTo_5_10_AddCascadeToOperation(command, policies);
                            Program.Log.Debug("done");

                            Program.Log.Debug("Updating OPERATION table with new columns");
                            // This second rebuild does not insert O_PID, so after it every
                            // operation has O_PID 0. Steps that need the policy id must therefore
                            // run before this point.
                            UpgradeScriptTo_5_10_AddColumnsToOperation(command, policies);
                            Program.Log.Debug("done");

                            Program.Log.Debug("Removing duplicate policies from BACKUP_POLICY table");
                            // Runs after all the steps that use the policies map, because it
                            // renumbers P_ID.
                            UpgradeScriptTo_5_10_RemoveDuplicatePolicies(command);
                            Program.Log.Debug("done");

                            Program.Log.Debug("Adding ImagestreamPolicyType to POLICY_IMAGESTREAM");
                            // The new column must exist before MigratePoliciesToImageStreams
                            // inserts PID_POLICY_TYPE values.
                            UpgradeScriptTo_5_10_AddImageStreamPolicyType(StorageDb, command);
                            Program.Log.Debug("done");

                            Program.Log.Debug("Creating IMAGE_BACKUP table");
                            UpgradeScriptTo_5_10_CreateImageBackup(command);
                            Program.Log.Debug("done");

                            Program.Log.Debug("Migrate policies to imagestreams");
                            // Reads O_OPTIONS from the OPERATION table as rebuilt above, and
                            // writes PID_POLICY_TYPE, which the earlier step guarantees.
                            UpgradeScriptTo_5_10_MigratePoliciesToImageStreams(command);
                            Program.Log.Debug("done");

                            Program.Log.Debug("Update BACKUP_POLICY table");
                            UpgradeScriptTo_5_10_UpdateBackupPolicy(command);
                            Program.Log.Debug("done");

                            // Committed only after every step has succeeded.
                            transaction.Commit();
                        }
                    }
                }
            }

            // Outside the version check, so the device databases are patched on every run. Their
            // column additions are each guarded by ColumnExists.
            UpgradeScriptTo_5_10_UpgradeDeviceDatabases();
        }

        /// <summary>
        /// Each column is added only when ColumnExists reports it missing. Existing rows get
        /// P_PRESERVE_POINTS 1 and a NULL validation policy UUID.
        /// </summary>
        private void UpgradeScriptTo_5_10_UpdateBackupPolicy(IDbCommand command)
        {
            if (!StorageDb.ColumnExists("BACKUP_POLICY", "P_PRESERVE_POINTS"))
            {
                command.CommandText = "ALTER TABLE BACKUP_POLICY ADD COLUMN P_PRESERVE_POINTS INTEGER DEFAULT 1 NOT NULL;";
                Program.Log.Debug(command.CommandText);
                StorageDb.ExecuteNonQuery(command);
            }

            if (!StorageDb.ColumnExists("BACKUP_POLICY", "P_VALIDATION_POLICY_UUID"))
            {
                command.CommandText = "ALTER TABLE BACKUP_POLICY ADD COLUMN P_VALIDATION_POLICY_UUID VARCHAR(36) DEFAULT NULL;";
                Program.Log.Debug(command.CommandText);
                StorageDb.ExecuteNonQuery(command);
            }
        }

        /// <summary>
        /// No existence check precedes the CREATE. Rows are tied to DEVICE by C_ID, so deleting a
        /// device deletes its image backups, and IMB_BACKUP_GUID must be unique.
        /// </summary>
        private void UpgradeScriptTo_5_10_CreateImageBackup(IDbCommand command)
        {
            command.CommandText = @"
CREATE TABLE [IMAGE_BACKUP] (
  [IMB_ID]           INTEGER CONSTRAINT [PK_IMAGE_BACKUP] PRIMARY KEY,
  [IMB_DEVICE_ID]    INTEGER                       NOT NULL,
  [IMB_VOLUME_GUID]  VARCHAR(38)                   NOT NULL,
  [IMB_BACKUP_GUID]  VARCHAR(38) CONSTRAINT [UK_IMAGE_BACKUP_UUID] UNIQUE NOT NULL,
  [IMB_START]        DATETIME                      NOT NULL,
  [IMB_END]          DATETIME,
  [IMB_BACKUP_SIZE]  BIGINT                        NOT NULL,
  [IMB_COMPLETED]    INTEGER             DEFAULT 0 NOT NULL,
  [IMB_POLICY_UUID]  VARCHAR(38)                   NOT NULL,
  [IMB_PRESERVATION_STATUS] INTEGER NOT NULL,

  FOREIGN KEY (IMB_DEVICE_ID) REFERENCES DEVICE (C_ID) ON DELETE CASCADE
);";
            StorageDb.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Adding a NOT NULL DEFAULT 0 column fills existing rows with 0. The UPDATE below covers a
        /// PID_POLICY_TYPE column that already existed and held NULLs.
        /// </summary>
        private void UpgradeScriptTo_5_10_AddImageStreamPolicyType(IDatabase database, IDbCommand command)
        {
            if (!database.ColumnExists("POLICY_IMAGESTREAM", "PID_POLICY_TYPE"))
            {
                command.CommandText = "ALTER TABLE POLICY_IMAGESTREAM ADD COLUMN PID_POLICY_TYPE INTEGER DEFAULT 0 NOT NULL;";
                command.ExecuteNonQuery();
            }

            // Runs unconditionally. It only changes rows where the type is NULL.
            command.CommandText = "UPDATE POLICY_IMAGESTREAM SET PID_POLICY_TYPE = 0 WHERE PID_POLICY_TYPE IS NULL;";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Turns the imagestream option bit on operations into POLICY_IMAGESTREAM rows of type
        /// Replicate with policy object 0, then clears that bit from every operation.
        /// </summary>
        private void UpgradeScriptTo_5_10_MigratePoliciesToImageStreams(IDbCommand command)
        {
            const BackupOption imagestreamOption = BackupOption.IsImagestream;
            // GROUP BY O_POLICY_UUID yields one row per policy, so each policy gets at most one
            // imagestream entry.
            // Read through the step's own transaction, which holds the rebuilt OPERATION.
            command.CommandText = "SELECT O_PID, O_DEVICE_UUID, O_POLICY_UUID FROM OPERATION WHERE (O_OPTIONS & ?) = ? GROUP BY O_POLICY_UUID;";
            // The same flag is bound to both placeholders, so a row matches only when all of the
            // flag's bits are set in O_OPTIONS. O_DEVICE_UUID comes from one row of each policy
            // group, and SQLite does not specify which row.
            var imagestreamOperations = StorageDb.ExecuteQuery(command, imagestreamOption, imagestreamOption);

            command.CommandText = "INSERT OR IGNORE INTO POLICY_IMAGESTREAM (PIS_UUID, PID_DEVICE_UUID, PID_POLICY_UUID, PID_POLICY_TYPE, PID_POLICY_OBJECT) VALUES (?, ?, ?, ?, ?);";
            // Prepared once and re-executed for each row. Each row gets a fresh GUID as PIS_UUID,
            // and OR IGNORE skips any row that would break a uniqueness constraint instead of
            // failing the transaction.
            command.Prepare();

            foreach (var ops in imagestreamOperations)
            {
                StorageDb.ExecuteNonQuery(command,
                    Guid.NewGuid().ToString(),
                    ops["O_DEVICE_UUID"].ToString(),
                    ops["O_POLICY_UUID"].ToString(),
                    ImagestreamPolicy.ImageStreamPolicyType.Replicate,
                    0
                );
            }

            // ANDing with the complement removes only the flag. For example, a flag of 4 turns
            // options 6 into 2, and other option bits are kept.
            command.CommandText = "UPDATE OPERATION SET O_OPTIONS = O_OPTIONS & ~? WHERE (O_OPTIONS & ?) <> 0;";
            StorageDb.ExecuteNonQuery(command, imagestreamOption, imagestreamOption);
        }

        /// <summary>
        /// After the rebuild, OB_ID is renumbered, OB_BYTES_TO_SEND and OB_BYTES_SENT reset to 0,
        /// and OB_PID becomes 0. The device foreign key now cascades on delete and update.
        /// </summary>
        private void UpgradeScriptTo_5_10_AddCascadeToOperationBundle(IDbCommand command, Dictionary<long, string> policyUuids)
        {
            // Every row is read into memory before the DROP, because the old table is gone once
            // the new one is created.
            var records = StorageDb.ExecuteQuery("SELECT OB_PID, OB_DEVICE_UUID, OB_BUNDLE_UUID, OB_STARTED, OB_BUNDLE_SIZE, OB_TYPE FROM OPERATION_BUNDLE;");

            command.CommandText = @"DROP TABLE IF EXISTS [OPERATION_BUNDLE];";
            command.ExecuteNonQuery();

            command.CommandText = @"
CREATE TABLE [OPERATION_BUNDLE] (
  [OB_ID]             INTEGER CONSTRAINT [PK_OPERATION_BUNDLE] PRIMARY KEY,
  [OB_DEVICE_UUID]    VARCHAR(38) NOT NULL,
  [OB_POLICY_UUID]    VARCHAR(38) NOT NULL,
  [OB_BUNDLE_UUID]    VARCHAR(38) NOT NULL,
  [OB_STARTED]        DATETIME NOT NULL,
  [OB_BYTES_TO_SEND]  BIGINT  NOT NULL DEFAULT  0,
  [OB_BYTES_SENT]     BIGINT  NOT NULL DEFAULT  0,
  [OB_BUNDLE_SIZE]    BIGINT  NOT NULL DEFAULT  0,
  [OB_TYPE]           INTEGER NOT NULL,
  [OB_PID]            INTEGER NOT NULL DEFAULT 0,
  FOREIGN KEY (OB_DEVICE_UUID) REFERENCES DEVICE (C_UUID) ON DELETE CASCADE ON UPDATE CASCADE
);";
            command.ExecuteNonQuery();

            // The placeholders follow this column list, so the argument order below puts the
            // policy UUID first and the device UUID second.
            command.CommandText = @"INSERT INTO [OPERATION_BUNDLE] 
  (OB_POLICY_UUID,    OB_DEVICE_UUID,    OB_BUNDLE_UUID,       OB_STARTED    , OB_BUNDLE_SIZE, OB_TYPE)
VALUES
  (?,                 ?,                 ?,                    ?,              ?,              ?       )";

            foreach (var record in records)
            {
                StorageDb.ExecuteNonQuery(command,
                    policyUuids[record.As<long>("OB_PID")],
                    record[("OB_DEVICE_UUID")],
                    record[("OB_BUNDLE_UUID")],
                    record[("OB_STARTED")],
                    record[("OB_BUNDLE_SIZE")],
                    record[("OB_TYPE")]);
            }
        }

        /// <summary>
        /// The rebuilt table assigns new OC_ID values, resets OC_BYTES_TO_SEND and OC_BYTES_SENT to
        /// 0, and leaves OC_PID at 0. OC_BUNDLE_UUID stays nullable.
        /// </summary>
        private void UpgradeScriptTo_5_10_AddCascadeToOperationClient(IDbCommand command, Dictionary<long, string> policyUuids)
        {
            var records = StorageDb.ExecuteQuery("SELECT OC_PID, OC_DEVICE_UUID, OC_EVENT, OC_STARTED, OC_ELAPSED, OC_BUNDLE_UUID, OC_THREAD_ID  FROM OPERATION_CLIENT;");

            command.CommandText = @"DROP TABLE IF EXISTS [OPERATION_CLIENT];";
            command.ExecuteNonQuery();

            command.CommandText = @"
CREATE TABLE [OPERATION_CLIENT] (
  [OC_ID]             INTEGER CONSTRAINT [PK_OPERATION_CLIENT] PRIMARY KEY,
  [OC_DEVICE_UUID]    VARCHAR(38) NOT NULL,
  [OC_POLICY_UUID]    VARCHAR(38) NOT NULL,
  [OC_EVENT]          INTEGER NOT NULL,
  [OC_STARTED]        DATETIME  NOT NULL,
  [OC_ELAPSED]        INTEGER   NOT NULL DEFAULT  0,
  [OC_BYTES_TO_SEND]  BIGINT    NOT NULL DEFAULT  0,
  [OC_BYTES_SENT]     BIGINT    NOT NULL DEFAULT  0,
  [OC_BUNDLE_UUID]    VARCHAR(38),
  [OC_THREAD_ID]      VARCHAR(38) NOT NULL,
  [OC_PID]            INTEGER NOT NULL DEFAULT 0,
  FOREIGN KEY (OC_DEVICE_UUID) REFERENCES DEVICE (C_UUID) ON DELETE CASCADE ON UPDATE CASCADE
);";
            command.ExecuteNonQuery();

            command.CommandText = @"INSERT INTO [OPERATION_CLIENT] 
  (OC_POLICY_UUID,    OC_DEVICE_UUID,    OC_EVENT,       OC_STARTED    , OC_ELAPSED, OC_BUNDLE_UUID, OC_THREAD_ID)
VALUES
  (?,                 ?,                 ?,              ?,              ?,          ?,              ?)";

            foreach (var record in records)
            {
                StorageDb.ExecuteNonQuery(command,
                    policyUuids[record.As<long>("OC_PID")],
                    record[("OC_DEVICE_UUID")],
                    record[("OC_EVENT")],
                    record[("OC_STARTED")],
                    record[("OC_ELAPSED")],
                    record[("OC_BUNDLE_UUID")],
                    record[("OC_THREAD_ID")]);
            }
        }

        /// <summary>
        /// Rebuilding drops the CATALOG column; the other columns are copied, with the policy UUID
        /// for the policy id.
        /// </summary>
        private void UpgradeScriptTo_5_10_RemoveColumnCatalogFromRecoverySnapshot(IDbCommand command, Dictionary<long, string> policyUuids)
        {
            // SNP_POLICY_PID serves only as the lookup key; it is not reinserted, so new rows hold
            // 0 there. Because SNP_UUID and SNP_SNAPSHOT_UUID are UNIQUE, two old rows sharing a
            // non-NULL value would make the insert throw.
            var records = StorageDb.ExecuteQuery("SELECT SNP_POLICY_PID, SNP_UUID, SNP_SNAPSHOT_UUID, SNP_START_TIME, SNP_END_TIME, SNP_BACKUP_SIZE, SNP_BACKUP_COMPLETED FROM RECOVERY_SNAPSHOT;");

            command.CommandText = @"DROP TABLE IF EXISTS [RECOVERY_SNAPSHOT];";
            command.ExecuteNonQuery();

            command.CommandText = @"
CREATE TABLE [RECOVERY_SNAPSHOT] (
  [SNP_ID]                       INTEGER CONSTRAINT [PK_RECOVERY_SNAPSHOT] PRIMARY KEY,
  [SNP_UUID]                     VARCHAR(38)          DEFAULT NULL UNIQUE,
  [SNP_POLICY_UUID]              VARCHAR(38),
  [SNP_POLICY_PID]               INTEGER NOT NULL     DEFAULT 0,
  [SNP_SNAPSHOT_UUID]            VARCHAR              DEFAULT NULL UNIQUE,
  [SNP_START_TIME]               DATETIME             DEFAULT NULL,
  [SNP_END_TIME]                 DATETIME             DEFAULT NULL,
  [SNP_BACKUP_SIZE]              BIGINT               DEFAULT 0 NOT NULL,
  [SNP_BACKUP_COMPLETED]         INTEGER              DEFAULT 0 NOT NULL
);";
            command.ExecuteNonQuery();

            command.CommandText = @"INSERT INTO [RECOVERY_SNAPSHOT] 
  (SNP_POLICY_UUID,    SNP_UUID,    SNP_SNAPSHOT_UUID, SNP_START_TIME, SNP_END_TIME, SNP_BACKUP_SIZE, SNP_BACKUP_COMPLETED)
VALUES
  (?,                  ?,           ?,                 ?,              ?,            ?,               ?)";

            foreach (var record in records)
            {
                StorageDb.ExecuteNonQuery(command,
                    policyUuids[record.As<long>("SNP_POLICY_PID")],
                    record[("SNP_UUID")],
                    record[("SNP_SNAPSHOT_UUID")],
                    record[("SNP_START_TIME")],
                    record[("SNP_END_TIME")],
                    record[("SNP_BACKUP_SIZE")],
                    record[("SNP_BACKUP_COMPLETED")]);
            }
        }

        /// <summary>
        /// Copies every column, including O_PID, which the second rebuild looks up.
        /// </summary>
        private void UpgradeScriptTo_5_10_AddCascadeToOperation(IDbCommand command, Dictionary<long, string> policyUuids)
        {
            // O_ID is not read, so every operation is renumbered by the new table.
            var records = StorageDb.ExecuteQuery("SELECT O_PID, O_DEVICE_UUID, O_SCHEDULE_UUID, O_TYPE, O_STATUS, O_MESSAGE, O_SET_UUID, O_OPERATION_UUID, O_BACKUP_UUID, O_STARTED, O_UPDATED, O_FINISHED, O_DURATION, O_SCHEDULE_TIME, O_BYTES_TRANSFERRED, O_DEST_BLOCK_LEVEL_SIZE, O_OPTIONS, O_APP_CAST_ARCH, O_SEED_REQUEST_COMPLETED FROM OPERATION;");

            command.CommandText = @"DROP TABLE IF EXISTS [OPERATION];";
            command.ExecuteNonQuery();

            command.CommandText = @"
CREATE TABLE [OPERATION] (
  [O_ID]                     INTEGER CONSTRAINT [PK_OPERATION] PRIMARY KEY,
  [O_DEVICE_UUID]            VARCHAR(38)             NOT NULL,
  [O_SCHEDULE_UUID]          VARCHAR(38),
  [O_POLICY_UUID]            VARCHAR(38)             NOT NULL,
  [O_TYPE]                   INTEGER                 NOT NULL,
  [O_STATUS]                 INTEGER                 NOT NULL,
  [O_MESSAGE]                TEXT,
  [O_SET_UUID]               VARCHAR(38)             NOT NULL,
  [O_OPERATION_UUID]         VARCHAR(38)             NOT NULL,
  [O_BACKUP_UUID]            VARCHAR(38)             NOT NULL,
  [O_STARTED]                DATETIME,
  [O_UPDATED]                DATETIME,
  [O_FINISHED]               DATETIME,
  [O_DURATION]               INTEGER,
  [O_SCHEDULE_TIME]          DATETIME,
  [O_BYTES_TRANSFERRED]      BIGINT NOT NULL DEFAULT 0,
  [O_DEST_BLOCK_LEVEL_SIZE]  BIGINT NOT NULL DEFAULT 0,
  [O_OPTIONS]                INTEGER NOT NULL DEFAULT 0,
  [O_APP_CAST_ARCH]          INTEGER DEFAULT 0,
  [O_SEED_REQUEST_COMPLETED] INTEGER DEFAULT 0,
  [O_PID]                    INTEGER NOT NULL DEFAULT 0,
  FOREIGN KEY (O_DEVICE_UUID) REFERENCES DEVICE (C_UUID) ON DELETE CASCADE ON UPDATE CASCADE
);";
            command.ExecuteNonQuery();

            command.CommandText = @"INSERT INTO [OPERATION] 
  (O_POLICY_UUID, O_DEVICE_UUID, O_SCHEDULE_UUID, O_TYPE, O_STATUS, O_MESSAGE, O_SET_UUID, O_OPERATION_UUID, O_BACKUP_UUID, O_STARTED, O_UPDATED, O_FINISHED, O_DURATION, O_SCHEDULE_TIME, O_BYTES_TRANSFERRED, O_DEST_BLOCK_LEVEL_SIZE, O_OPTIONS, O_APP_CAST_ARCH, O_SEED_REQUEST_COMPLETED, O_PID)
VALUES
  (?,             ?,             ?,               ?,      ?,        ?,         ?,          ?,                ?,             ?,         ?,         ?,          ?,          ?,               ?,                   ?,                       ?,         ?,               ?,                        ?)";

            // O_PID is bound twice: once as the key for the policy UUID and once as its own copied
            // value.
            foreach (var record in records)
            {
                StorageDb.ExecuteNonQuery(command,
                    policyUuids[record.As<long>("O_PID")],
                    record[("O_DEVICE_UUID")],
                    record[("O_SCHEDULE_UUID")],
                    record[("O_TYPE")],
                    record[("O_STATUS")],
                    record[("O_MESSAGE")],
                    record[("O_SET_UUID")],
                    record[("O_OPERATION_UUID")],
                    record[("O_BACKUP_UUID")],
                    record[("O_STARTED")],
                    record[("O_UPDATED")],
                    record[("O_FINISHED")],
                    record[("O_DURATION")],
                    record[("O_SCHEDULE_TIME")],
                    record[("O_BYTES_TRANSFERRED")],
                    record[("O_DEST_BLOCK_LEVEL_SIZE")],
                    record[("O_OPTIONS")],
                    record[("O_APP_CAST_ARCH")],
                    record[("O_SEED_REQUEST_COMPLETED")],
                    record[("O_PID")]);
            }
        }

        /// <summary>
        /// Reads O_PID kept by the previous rebuild to look up the policy UUID, then inserts
        /// without O_PID, leaving it at its default of 0.
        /// </summary>
        private void UpgradeScriptTo_5_10_AddColumnsToOperation(IDbCommand command, Dictionary<long, string> policyUuids)
        {
            var records = StorageDb.ExecuteQuery("SELECT O_PID, O_DEVICE_UUID, O_SCHEDULE_UUID, O_TYPE, O_STATUS, O_MESSAGE, O_SET_UUID, O_OPERATION_UUID, O_BACKUP_UUID, O_STARTED, O_UPDATED, O_FINISHED, O_DURATION, O_SCHEDULE_TIME, O_BYTES_TRANSFERRED, O_DEST_BLOCK_LEVEL_SIZE, O_OPTIONS, O_APP_CAST_ARCH, O_SEED_REQUEST_COMPLETED FROM OPERATION;");

            command.CommandText = @"DROP TABLE IF EXISTS [OPERATION];";
            command.ExecuteNonQuery();

            command.CommandText = @"
CREATE TABLE [OPERATION] (
  [O_ID]                     INTEGER CONSTRAINT [PK_OPERATION] PRIMARY KEY,
  [O_DEVICE_UUID]            VARCHAR(38)             NOT NULL,
  [O_SCHEDULE_UUID]          VARCHAR(38),
  [O_POLICY_UUID]            VARCHAR(38)             NOT NULL,
  [O_TYPE]                   INTEGER                 NOT NULL,
  [O_STATUS]                 INTEGER                 NOT NULL,
  [O_MESSAGE]                TEXT,
  [O_SET_UUID]               VARCHAR(38)             NOT NULL,
  [O_OPERATION_UUID]         VARCHAR(38)             NOT NULL,
  [O_BACKUP_UUID]            VARCHAR(38)             NOT NULL,
  [O_STARTED]                DATETIME,
  [O_UPDATED]                DATETIME,
  [O_FINISHED]               DATETIME,
  [O_DURATION]               INTEGER,
  [O_SCHEDULE_TIME]          DATETIME,
  [O_BYTES_TRANSFERRED]      BIGINT NOT NULL DEFAULT 0,
  [O_DEST_BLOCK_LEVEL_SIZE]  BIGINT NOT NULL DEFAULT 0,
  [O_OPTIONS]                INTEGER NOT NULL DEFAULT 0,
  [O_APP_CAST_ARCH]          INTEGER DEFAULT 0,
  [O_SEED_REQUEST_COMPLETED] INTEGER DEFAULT 0,
  [O_PID]                    INTEGER NOT NULL DEFAULT 0,
  FOREIGN KEY (O_DEVICE_UUID) REFERENCES DEVICE (C_UUID) ON DELETE CASCADE ON UPDATE CASCADE
);";
            command.ExecuteNonQuery();

            command.CommandText = @"INSERT INTO [OPERATION] 
  (O_POLICY_UUID, O_DEVICE_UUID, O_SCHEDULE_UUID, O_TYPE, O_STATUS, O_MESSAGE, O_SET_UUID, O_OPERATION_UUID, O_BACKUP_UUID, O_STARTED, O_UPDATED, O_FINISHED, O_DURATION, O_SCHEDULE_TIME, O_BYTES_TRANSFERRED, O_DEST_BLOCK_LEVEL_SIZE, O_OPTIONS, O_APP_CAST_ARCH, O_SEED_REQUEST_COMPLETED)
VALUES
  (?,             ?,             ?,               ?,      ?,        ?,         ?,          ?,                ?,             ?,         ?,         ?,          ?,          ?,               ?,                   ?,                       ?,         ?,               ?)";

            foreach (var record in records)
            {
                StorageDb.ExecuteNonQuery(command,
                    policyUuids[record.As<long>("O_PID")],
                    record[("O_DEVICE_UUID")],
                    record[("O_SCHEDULE_UUID")],
                    record[("O_TYPE")],
                    record[("O_STATUS")],
                    record[("O_MESSAGE")],
                    record[("O_SET_UUID")],
                    record[("O_OPERATION_UUID")],
                    record[("O_BACKUP_UUID")],
                    record[("O_STARTED")],
                    record[("O_UPDATED")],
                    record[("O_FINISHED")],
                    record[("O_DURATION")],
                    record[("O_SCHEDULE_TIME")],
                    record[("O_BYTES_TRANSFERRED")],
                    record[("O_DEST_BLOCK_LEVEL_SIZE")],
                    record[("O_OPTIONS")],
                    record[("O_APP_CAST_ARCH")],
                    record[("O_SEED_REQUEST_COMPLETED")]);
            }
        }

        /// <summary>
        /// Rebuilds BACKUP_POLICY so that P_POLICY_UUID is UNIQUE, keeping one row per UUID. Only
        /// the eight listed columns survive, and P_ID is reassigned.
        /// </summary>
        private void UpgradeScriptTo_5_10_RemoveDuplicatePolicies(IDbCommand command)
        {
            // SELECT * lets the comparison read P_UPDATED. Any other old column not listed in the
            // insert is dropped.
            var records = StorageDb.ExecuteQuery("SELECT * FROM BACKUP_POLICY;");

            command.CommandText = @"DROP TABLE IF EXISTS [BACKUP_POLICY];";
            command.ExecuteNonQuery();

            command.CommandText = @"
CREATE TABLE [BACKUP_POLICY] (
  [P_ID]             INTEGER CONSTRAINT [PK_BACKUP_POLICY] PRIMARY KEY,
  [P_POLICY_UUID]    VARCHAR(38) NOT NULL UNIQUE,
  [P_DEVICE_UUID]    VARCHAR(38) NOT NULL,
  [P_NAME]           TEXT,
  [P_TYPE]           INTEGER NOT NULL DEFAULT 0,
  [P_SCHEDULE]       TEXT,
  [P_PRIORITY]       INTEGER NOT NULL DEFAULT 0,
  [P_OPTIONS]        INTEGER NOT NULL DEFAULT 0,
  [P_UPDATED]        DATETIME
);";
            command.ExecuteNonQuery();

            // The comparison ignores case, so two UUIDs that differ only in letter case count as
            // duplicates.
            var policiesByUuid = new Dictionary<string, DatabaseRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in records)
            {
                var policyUuid = record.As<string>("P_POLICY_UUID");
                DatabaseRow existing;
                if (policiesByUuid.TryGetValue(policyUuid, out existing))
                {
                    Program.Log.Warn("Duplicate backup policy found: " + policyUuid);
                    // A later P_UPDATED replaces the stored row. On a tie, the row seen first
                    // stays.
                    if (record.As<DateTime>("P_UPDATED") > existing.As<DateTime>("P_UPDATED"))
                    {
                        policiesByUuid[policyUuid] = record;
                    }
                }
                else
                {
                    policiesByUuid[policyUuid] = record;
                }
            }

            // The key (the first-seen spelling of the UUID) is written as P_POLICY_UUID.
            // Dictionary enumeration order, and so the new P_ID order, is not defined.
            command.CommandText = @"INSERT INTO [BACKUP_POLICY] 
  (P_POLICY_UUID,    P_DEVICE_UUID,    P_NAME,    P_TYPE,    P_SCHEDULE,    P_PRIORITY,    P_OPTIONS,    P_UPDATED)
VALUES
  (?,                ?,                ?,         ?,         ?,             ?,             ?,            ?)";

            foreach (var pair in policiesByUuid)
            {
                var record = pair.Value;
                StorageDb.ExecuteNonQuery(command,
                    pair.Key,
                    record[("P_DEVICE_UUID")],
                    record[("P_NAME")],
                    record[("P_TYPE")],
                    record[("P_SCHEDULE")],
                    record[("P_PRIORITY")],
                    record[("P_OPTIONS")],
                    record[("P_UPDATED")]);
            }
        }

        /// <summary>
        /// Only the top level of the folder is searched for .db files. Each file is opened with its
        /// own connection and transaction, so a failure in one file leaves earlier files committed.
        /// </summary>
        private void UpgradeScriptTo_5_10_UpgradeDeviceDatabases()
        {
            var databaseFiles = Directory.GetFiles(CommonApplicationDataFolder, "*.db");
            if (databaseFiles == null || databaseFiles.Length == 0)
            {
                Program.Log.Debug(string.Format("No device databases found in {0}", CommonApplicationDataFolder));
            }
            else
            {
                foreach (var databaseFile in databaseFiles)
                {
                    var database = new Database(new SqliteDatabaseAdapter(databaseFile)) { Log = Program.Log };
                    Program.Log.Debug("Upgrading device database", database);
                    using (var connection = database.NewConnection())
                    {
                        using (var command = connection.CreateCommand())
                        {
                            connection.Open();
                            using (var transaction = connection.BeginTransaction())
                            {
                                // Each of the three columns is added only if missing, so a
                                // database that was already patched passes through unchanged.
                                if (!database.ColumnExists("POLICY_IMAGESTREAM", "PID_DEVICE_UUID"))
                                {
                                    command.CommandText = "ALTER TABLE POLICY_IMAGESTREAM ADD COLUMN PID_DEVICE_UUID VARCHAR(38) DEFAULT NULL;";
                                    command.ExecuteNonQuery();
                                }

                                if (!database.ColumnExists("POLICY_IMAGESTREAM", "PID_POLICY_TYPE"))
                                {
                                    command.CommandText = "ALTER TABLE POLICY_IMAGESTREAM ADD COLUMN PID_POLICY_TYPE INTEGER DEFAULT 0 NOT NULL;";
                                    command.ExecuteNonQuery();
                                }

                                if (!database.ColumnExists("POLICY_IMAGESTREAM", "PID_POLICY_OBJECT"))
                                {
                                    command.CommandText = "ALTER TABLE POLICY_IMAGESTREAM ADD COLUMN PID_POLICY_OBJECT INTEGER DEFAULT 0 NOT NULL;";
                                    command.ExecuteNonQuery();
                                }

                                Program.Log.Debug("Resetting imagestream policy types");
                                // Columns just added with NOT NULL DEFAULT 0 hold no NULLs, so
                                // this only affects a PID_POLICY_TYPE column that existed before.
                                command.CommandText = "UPDATE POLICY_IMAGESTREAM SET PID_POLICY_TYPE = 0 WHERE PID_POLICY_TYPE IS NULL;";
                                command.ExecuteNonQuery();

                                transaction.Commit();
                                Program.Log.Debug("done");
                            }
                        }
                    }
                }
            }
        }
    }
}
