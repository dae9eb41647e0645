/*
 * Sets up the MySQL tables for syncing products with Tienda Nube, queues product sync work in a
 * deduplicated queue, and marks product maps as unlinked when local products are removed. It also
 * carries a migration step that replaces an index on AfipPendientes.VentaId. The queue and unlink
 * helpers accept any DbConnection with an optional transaction, but act only when cloud sync is
 * enabled and the connection is a MySqlConnection. Queueing checks for a connected store, resolves
 * the product to its root (parent) id and upserts one row per root and action. As a result, all
 * variants of a family collapse into a single pending entry. The index migration drops the foreign
 * keys on VentaId before touching the index and restores them in a finally block.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Dapper;
using System.Data.Common;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Tables are created with CREATE TABLE IF NOT EXISTS, so repeat runs leave existing tables
        /// alone. The Productos columns are ensured first because the VariantSupportEnabled
        /// backfill below references VarianteAtributo1Nombre and VarianteAtributo2Nombre. That
        /// UPDATE would fail on a table without those columns.
        /// </summary>
        private static async Task EnsureTiendaNubeCloudSchemaAsync(MySqlConnection connection, CancellationToken cancellationToken)
        {
            await EnsureMySqlColumnAsync(connection, "Productos", "UpdatedAtUtc", "DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP", cancellationToken);
            await EnsureMySqlColumnAsync(connection, "Productos", "VarianteAtributo1Nombre", "VARCHAR(255) NULL", cancellationToken);
            await EnsureMySqlColumnAsync(connection, "Productos", "VarianteAtributo2Nombre", "VARCHAR(255) NULL", cancellationToken);

            // TenantAlias is UNIQUE, so each alias has at most one connection row.
            // HasActiveTiendaNubeConnectionAsync looks for rows whose Status is 'connected'.
            await connection.ExecuteAsync(new CommandDefinition(@"
                CREATE TABLE IF NOT EXISTS TiendaNubeConnection (
                    Id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    TenantAlias VARCHAR(80) NOT NULL UNIQUE,
                    StoreId BIGINT NOT NULL,
                    StoreName VARCHAR(255) NOT NULL,
                    AccessTokenEnc TEXT NOT NULL,
                    Scope VARCHAR(255) NULL,
                    Status VARCHAR(20) NOT NULL,
                    PriceListId INT NOT NULL DEFAULT 1,
                    SyncImages TINYINT NOT NULL DEFAULT 1,
                    SyncCategories TINYINT NOT NULL DEFAULT 1,
                    ImportNormalPriceListId INT NOT NULL DEFAULT 1,
                    ImportPromotionalPriceListId INT NOT NULL DEFAULT 0,
                    VariantSupportEnabled TINYINT NOT NULL DEFAULT 0,
                    ModoIndumentariaEnabled TINYINT NOT NULL DEFAULT 0,
                    InitialSyncCompleted TINYINT NOT NULL DEFAULT 0,
                    LastInitialSyncMode VARCHAR(20) NULL,
                    LastFullSyncAtUtc DATETIME NULL,
                    LastSyncAtUtc DATETIME NULL,
                    LastError TEXT NULL,
                    CreatedAtUtc DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAtUtc DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;", cancellationToken: cancellationToken));

            // CREATE TABLE IF NOT EXISTS does not alter a table that already exists. These four
            // columns are therefore ensured separately, so such a table still gains them.
            await EnsureMySqlColumnAsync(connection, "TiendaNubeConnection", "ImportNormalPriceListId", "INT NOT NULL DEFAULT 1", cancellationToken);
            await EnsureMySqlColumnAsync(connection, "TiendaNubeConnection", "ImportPromotionalPriceListId", "INT NOT NULL DEFAULT 0", cancellationToken);
            await EnsureMySqlColumnAsync(connection, "TiendaNubeConnection", "VariantSupportEnabled", "TINYINT NOT NULL DEFAULT 0", cancellationToken);
            await EnsureMySqlColumnAsync(connection, "TiendaNubeConnection", "ModoIndumentariaEnabled", "TINYINT NOT NULL DEFAULT 0", cancellationToken);

            // Runs on every call and has no condition on the current flag. It sets
            // VariantSupportEnabled to 1 on all connection rows whenever any product has a nonzero
            // PadreID or a non-empty Talle, Color or attribute name. COALESCE makes NULL count as
            // 0 or empty. For example, one product with Color 'rojo' switches the flag on for
            // every connection row.
            await connection.ExecuteAsync(new CommandDefinition(@"
                UPDATE TiendaNubeConnection
                SET VariantSupportEnabled = 1
                WHERE EXISTS (
                    SELECT 1
                    FROM Productos
                    WHERE COALESCE(PadreID, 0) <> 0
                       OR COALESCE(Talle, '') <> ''
                       OR COALESCE(Color, '') <> ''
                       OR COALESCE(VarianteAtributo1Nombre, '') <> ''
                       OR COALESCE(VarianteAtributo2Nombre, '') <> ''
                );", cancellationToken: cancellationToken));

            // The unique LocalProductId allows each local product only one remote mapping. The
            // unique TiendaNubeVariantId still accepts many rows with NULL, because MySQL unique
            // indexes allow repeated NULLs. This lets non-variant rows coexist.
            await connection.ExecuteAsync(new CommandDefinition(@"
                CREATE TABLE IF NOT EXISTS TiendaNubeProductMap (
                    Id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    LocalProductId INT NOT NULL,
                    LocalParentProductId INT NULL,
                    IsVariant TINYINT NOT NULL DEFAULT 0,
                    TiendaNubeProductId BIGINT NOT NULL,
                    TiendaNubeVariantId BIGINT NULL,
                    LastLocalUpdatedAtUtcSynced DATETIME NULL,
                    LastRemoteUpdatedAtUtcSeen DATETIME NULL,
                    SyncState VARCHAR(30) NOT NULL,
                    LastError TEXT NULL,
                    CreatedAtUtc DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAtUtc DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    UNIQUE KEY uq_tiendanubeproductmap_local (LocalProductId),
                    UNIQUE KEY uq_tiendanubeproductmap_variant (TiendaNubeVariantId),
                    KEY idx_tiendanubeproductmap_product (TiendaNubeProductId)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;", cancellationToken: cancellationToken));

            // The unique DedupeKey is what turns a second insert in QueueTiendaNubeSyncAsync into
            // an update of the existing row. The (Status, AvailableAtUtc) index covers lookups of
            // rows by state and due time.
            await connection.ExecuteAsync(new CommandDefinition(@"
                CREATE TABLE IF NOT EXISTS TiendaNubeSyncQueue (
                    Id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    EntityType VARCHAR(20) NOT NULL,
                    EntityId INT NOT NULL,
                    ActionType VARCHAR(30) NOT NULL,
                    DedupeKey VARCHAR(160) NOT NULL,
                    PayloadJson JSON NULL,
                    Status VARCHAR(20) NOT NULL,
                    Attempts INT NOT NULL DEFAULT 0,
                    AvailableAtUtc DATETIME NOT NULL,
                    LastError TEXT NULL,
                    CreatedAtUtc DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAtUtc DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    UNIQUE KEY uq_tiendanubesyncqueue_dedupe (DedupeKey),
                    KEY idx_tiendanubesyncqueue_status (Status, AvailableAtUtc)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;", cancellationToken: cancellationToken));

            // Has no unique key, so the same event received twice is stored as two separate rows.
            await connection.ExecuteAsync(new CommandDefinition(@"
                CREATE TABLE IF NOT EXISTS TiendaNubeWebhookInbox (
                    Id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    EventName VARCHAR(80) NOT NULL,
                    StoreId BIGINT NOT NULL,
                    ResourceId BIGINT NOT NULL,
                    PayloadJson JSON NOT NULL,
                    Signature VARCHAR(128) NULL,
                    Status VARCHAR(20) NOT NULL,
                    ReceivedAtUtc DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    ProcessedAtUtc DATETIME NULL
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;", cancellationToken: cancellationToken));

            await connection.ExecuteAsync(new CommandDefinition(@"
                CREATE TABLE IF NOT EXISTS TiendaNubeSyncLog (
                    Id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    Direction VARCHAR(20) NOT NULL,
                    EntityType VARCHAR(20) NOT NULL,
                    EntityId INT NULL,
                    ActionType VARCHAR(30) NOT NULL,
                    Result VARCHAR(20) NOT NULL,
                    Message TEXT NULL,
                    CreatedAtUtc DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;", cancellationToken: cancellationToken));

            // DedupeKey is VARCHAR(191): 191 characters at four bytes each in utf8mb4 is 764
            // bytes. That stays within InnoDB's 767-byte key limit for COMPACT row formats.
            await connection.ExecuteAsync(new CommandDefinition(@"
                CREATE TABLE IF NOT EXISTS TiendaNubeReviewQueue (
                    Id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    LocalRootId INT NULL,
                    RemoteProductId BIGINT NULL,
                    SourceDirection VARCHAR(20) NOT NULL,
                    ReasonCode VARCHAR(80) NOT NULL,
                    Status VARCHAR(20) NOT NULL DEFAULT 'pending',
                    DedupeKey VARCHAR(191) NOT NULL,
                    RemoteSnapshotJson JSON NULL,
                    CandidatesJson JSON NULL,
                    ResolutionJson JSON NULL,
                    LastError TEXT NULL,
                    CreatedAtUtc DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAtUtc DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    ResolvedAtUtc DATETIME NULL,
                    UNIQUE KEY uq_tiendanubereviewqueue_dedupe (DedupeKey),
                    KEY idx_tiendanubereviewqueue_status (Status, UpdatedAtUtc),
                    KEY idx_tiendanubereviewqueue_localroot (LocalRootId),
                    KEY idx_tiendanubereviewqueue_remoteproduct (RemoteProductId)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;", cancellationToken: cancellationToken));

            // Runs last, once Productos is known to have the column. It stamps any row still
            // holding NULL in UpdatedAtUtc with the current UTC time.
            await connection.ExecuteAsync(new CommandDefinition(
                "UPDATE Productos SET UpdatedAtUtc = UTC_TIMESTAMP() WHERE UpdatedAtUtc IS NULL;",
                cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns true only when sync is enabled, the connection is MySQL, the table exists and at
        /// least one row is 'connected'. Any connected store counts, whatever its tenant. The table
        /// check sits outside the try, so an exception there reaches the caller.
        /// </summary>
        private async Task<bool> HasActiveTiendaNubeConnectionAsync(DbConnection connection, DbTransaction? transaction, CancellationToken cancellationToken)
        {
            if (!IsTiendaNubeCloudSyncEnabled || connection is not MySqlConnection mySqlConnection)
            {
                return false;
            }

            if (!await MySqlTableExistsAsync(mySqlConnection, "TiendaNubeConnection", cancellationToken, transaction))
            {
                return false;
            }

            try
            {
                return await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT COUNT(*) FROM TiendaNubeConnection WHERE Status = 'connected';",
                    transaction: transaction,
                    cancellationToken: cancellationToken)) > 0;
            }
            catch (Exception ex)
            {
                // A failing count query is logged as a warning and reported as no connection.
                // Callers then skip queueing instead of failing their own work.
                AppLog.Advertencia("TiendaNube", "ConnectionCheck", "No se pudo verificar la conexión activa de Tienda Nube.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["ExceptionType"] = ex.GetType().Name
                    });
                return false;
            }
        }

        /// <summary>
        /// Maps a product to the id that stands for its family in the queue. An explicit parent
        /// above zero wins without a query. Otherwise PadreID is read: product 57 with PadreID 12
        /// yields 12. A NULL, zero or negative PadreID, or a missing row (ExecuteScalarAsync gives
        /// null), yields the product's own id.
        /// </summary>
        private async Task<int> ResolveTiendaNubeRootProductIdAsync(DbConnection connection, DbTransaction? transaction, int productoId, int? explicitParentId, CancellationToken cancellationToken)
        {
            if (explicitParentId.HasValue && explicitParentId.Value > 0)
            {
                return explicitParentId.Value;
            }

            var parentId = await connection.ExecuteScalarAsync<int?>(new CommandDefinition(
                "SELECT PadreID FROM Productos WHERE Id = @Id LIMIT 1;",
                new { Id = productoId },
                transaction: transaction,
                cancellationToken: cancellationToken));

            return parentId.HasValue && parentId.Value > 0 ? parentId.Value : productoId;
        }

        /// <summary>
        /// Does nothing without a connected store. Every other failure is logged and swallowed, so
        /// the caller's transaction and work continue even when queueing fails.
        /// </summary>
        private async Task QueueTiendaNubeSyncAsync(DbConnection connection, DbTransaction? transaction, int productoId, string actionType, int? explicitParentId = null, object? payload = null, CancellationToken cancellationToken = default)
        {
            if (!await HasActiveTiendaNubeConnectionAsync(connection, transaction, cancellationToken))
            {
                return;
            }

            try
            {
                var rootId = await ResolveTiendaNubeRootProductIdAsync(connection, transaction, productoId, explicitParentId, cancellationToken);
                // Only the key folds 'sync_stock' (any casing) to 'stock'; the ActionType column
                // keeps the string as passed. For variant 57 of parent 12, 'sync_stock' gives key
                // product:12:stock and 'upsert' gives product:12:upsert. Different actions for one
                // family therefore occupy different rows.
                var dedupeAction = string.Equals(actionType, "sync_stock", StringComparison.OrdinalIgnoreCase) ? "stock" : actionType;
                var dedupeKey = $"product:{rootId}:{dedupeAction}";
                // A null payload stays SQL NULL. In the duplicate branch below, that keeps
                // whatever payload the existing row already holds.
                var payloadJson = payload == null ? null : global::System.Text.Json.JsonSerializer.Serialize(payload);

                // On a key clash the existing row is made pending and due now, and its error is
                // cleared. ActionType becomes 'upsert' only if the new request is 'upsert'.
                // Attempts, EntityId and CreatedAtUtc are left as they were. EntityId stores the
                // root id, not the product that triggered the call.
                await connection.ExecuteAsync(new CommandDefinition(@"
                    INSERT INTO TiendaNubeSyncQueue
                        (EntityType, EntityId, ActionType, DedupeKey, PayloadJson, Status, Attempts, AvailableAtUtc, LastError, CreatedAtUtc, UpdatedAtUtc)
                    VALUES
                        ('product', @EntityId, @ActionType, @DedupeKey, @PayloadJson, 'pending', 0, UTC_TIMESTAMP(), NULL, UTC_TIMESTAMP(), UTC_TIMESTAMP())
                    ON DUPLICATE KEY UPDATE
                        ActionType = IF(VALUES(ActionType) = 'upsert', 'upsert', ActionType),
                        PayloadJson = COALESCE(VALUES(PayloadJson), PayloadJson),
                        Status = 'pending',
                        AvailableAtUtc = UTC_TIMESTAMP(),
                        UpdatedAtUtc = UTC_TIMESTAMP(),
                        LastError = NULL;",
                    new { EntityId = rootId, ActionType = actionType, DedupeKey = dedupeKey, PayloadJson = payloadJson },
                    transaction: transaction,
                    cancellationToken: cancellationToken));
            }
            catch (Exception ex)
            {
                // The logged ProductoId is the id passed in, which can differ from the root id
                // written to the queue.
                AppLog.Error("TiendaNube", "QueueSync", "No se pudo encolar una sincronización de producto con Tienda Nube.", ex, "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Accion"] = actionType,
                        ["ProductoId"] = productoId.ToString(global::System.Globalization.CultureInfo.InvariantCulture)
                    });
            }
        }

        /// <summary>
        /// The ids are materialized once, so the sequence is enumerated only one time. An empty
        /// list returns before any connection is opened.
        /// </summary>
        public async Task QueueTiendaNubeSyncBatchAsync(IEnumerable<int> productoIds, string actionType, CancellationToken cancellationToken = default)
        {
            var idsList = productoIds.ToList();
            if (!idsList.Any())
            {
                return;
            }

            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);

            // Checked once up front so a store without a connection costs no transactions. Each
            // queued id still repeats the check inside its transaction.
            if (!await HasActiveTiendaNubeConnectionAsync(connection, null, cancellationToken))
            {
                return;
            }

            // i advances by the slice size and the final slice holds whatever remains. For
            // example, 250 ids in slices of 100 run as three transactions of 100, 100 and 50 ids.
            const int batchSize = MaxProductosBajoCostoInforme;
            for (int i = 0; i < idsList.Count; i += batchSize)
            {
                var batch = idsList.Skip(i).Take(batchSize);
                // The transaction is begun outside the try, so a failure to begin leaves the loop
                // and the method. QueueTiendaNubeSyncAsync swallows its own errors, so one bad id
                // does not roll back its slice. The catch here covers failures outside that call,
                // such as Commit.
                using var transaction = connection.BeginTransaction();
                try
                {
                    foreach (var id in batch)
                    {
                        await QueueTiendaNubeSyncAsync(connection, transaction, id, actionType, cancellationToken: cancellationToken);
                    }
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    AppLog.Error("TiendaNube", "QueueSyncBatch", "No se pudo completar un lote de sincronización con Tienda Nube.", ex, "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Accion"] = actionType
                        });
                    // Continua con el siguiente lote en lugar de abortar todo
                }
            }
        }

        /// <summary>
        /// Ids of zero or less are ignored before a connection is opened. Otherwise this always
        /// queues an 'upsert' on its own connection without a transaction.
        /// </summary>
        public async Task EnsureTiendaNubeSyncQueuedAsync(int productoId, CancellationToken cancellationToken = default)
        {
            if (productoId <= 0)
            {
                return;
            }

            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            // The queue step checks the store connection itself and files the product under its
            // parent, so one row stands for the whole family.
            await QueueTiendaNubeSyncAsync(connection, null, productoId, "upsert", cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Rows are kept and only relabelled 'unlinked_local_deleted' with LastError cleared. With
        /// includeChildren, rows whose LocalParentProductId equals the id are caught as well, which
        /// covers the variants of that parent. This is gated only on sync being enabled and the
        /// table existing, not on a connected store.
        /// </summary>
        private async Task MarkTiendaNubeMapsUnlinkedAsync(DbConnection connection, DbTransaction? transaction, int productoId, bool includeChildren, CancellationToken cancellationToken)
        {
            if (!IsTiendaNubeCloudSyncEnabled || connection is not MySqlConnection mySqlConnection)
            {
                return;
            }

            if (!await MySqlTableExistsAsync(mySqlConnection, "TiendaNubeProductMap", cancellationToken, transaction))
            {
                return;
            }

            // The WHERE text is one of two fixed strings, and the id always travels as the @Id
            // parameter.
            var filter = includeChildren
                ? "LocalProductId = @Id OR LocalParentProductId = @Id"
                : "LocalProductId = @Id";

            try
            {
                await connection.ExecuteAsync(new CommandDefinition(
                    $"UPDATE TiendaNubeProductMap SET SyncState = 'unlinked_local_deleted', LastError = NULL, UpdatedAtUtc = UTC_TIMESTAMP() WHERE {filter};",
                    new { Id = productoId },
                    transaction: transaction,
                    cancellationToken: cancellationToken));
            }
            catch (Exception ex)
            {
                // Failures are logged as a warning with the exception type only and not rethrown,
                // so the caller carries on.
                AppLog.Advertencia("TiendaNube", "ProductUnlink", "No se pudo marcar la desvinculación local de un producto en Tienda Nube.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["ProductoId"] = productoId.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
                        ["ExceptionType"] = ex.GetType().Name
                    });
            }
        }

        /// <summary>
        /// Wraps the name in backticks and doubles any backtick inside. For example, ab`c becomes
        /// `ab``c`. A null name becomes an empty quoted identifier.
        /// </summary>
        private static string QuoteMySqlIdentifier(string identifier)
        {
            return "`" + (identifier ?? string.Empty).Replace("`", "``", StringComparison.Ordinal) + "`";
        }

        /// <summary>
        /// MySQL error 1553 is the refusal to drop an index that a foreign key still needs. The
        /// message text is matched as a second test in case the number differs.
        /// </summary>
        private static bool IsMySqlDropIndexNeededByForeignKeyError(MySqlException ex)
        {
            return ex.Number == 1553 ||
                   (ex.Message?.Contains("needed in a foreign key constraint", StringComparison.OrdinalIgnoreCase) ?? false);
        }

        /// <summary>
        /// Reads from INFORMATION_SCHEMA for the current database only. It returns the names of
        /// constraints linking AfipPendientes.VentaId to Ventas.Id, with blank names dropped and
        /// duplicates removed ignoring case.
        /// </summary>
        private async Task<List<string>> GetMySqlAfipPendientesVentaForeignKeysAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            var selectForeignKeysQuery = @"
                SELECT CONSTRAINT_NAME
                FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE
                WHERE TABLE_SCHEMA = DATABASE()
                  AND TABLE_NAME = 'AfipPendientes'
                  AND COLUMN_NAME = 'VentaId'
                  AND REFERENCED_TABLE_NAME = 'Ventas'
                  AND REFERENCED_COLUMN_NAME = 'Id';";

            var names = await connection.QueryAsync<string>(new CommandDefinition(selectForeignKeysQuery, cancellationToken: cancellationToken));
            return names.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Each name is re-added with the same name on VentaId to Ventas.Id, and every one gets ON
        /// DELETE CASCADE. Names are filtered and de-duplicated again so the method is usable with
        /// any list.
        /// </summary>
        private async Task RecreateMySqlAfipPendientesVentaForeignKeysAsync(DbConnection connection, IEnumerable<string> constraintNames, CancellationToken cancellationToken)
        {
            foreach (var constraintName in constraintNames.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var addForeignKeySql = $@"
                    ALTER TABLE {QuoteMySqlIdentifier("AfipPendientes")}
                    ADD CONSTRAINT {QuoteMySqlIdentifier(constraintName)}
                    FOREIGN KEY ({QuoteMySqlIdentifier("VentaId")})
                    REFERENCES {QuoteMySqlIdentifier("Ventas")}({QuoteMySqlIdentifier("Id")})
                    ON DELETE CASCADE;";

                await connection.ExecuteAsync(new CommandDefinition(addForeignKeySql, cancellationToken: cancellationToken));
            }
        }

        /// <summary>
        /// The order matters: foreign keys are read and dropped before the index, then the index is
        /// dropped and idx_AfipPendientes_VentaId created. The keys are recreated in the finally
        /// block. Dropping the keys first avoids error 1553 on the index drop.
        /// </summary>
        private async Task DropMySqlAfipPendientesVentaIndexAsync(DbConnection connection, string indexName, CancellationToken cancellationToken)
        {
            var dropIndexSql = $"ALTER TABLE {QuoteMySqlIdentifier("AfipPendientes")} DROP INDEX {QuoteMySqlIdentifier(indexName)};";
            // Read before any change so the finally block knows exactly which constraints to
            // restore.
            var foreignKeys = await GetMySqlAfipPendientesVentaForeignKeysAsync(connection, cancellationToken);

            if (foreignKeys.Count > 0)
            {
                AppLog.Advertencia("DatabaseHelper", "AfipPendientesVentaIndexFkMigration", "Se recrea temporalmente la foreign key de AfipPendientes para reemplazar un índice único legacy sobre VentaId.", "RECUPERANDO",
                    extra: new Dictionary<string, string>
                    {
                        ["IndexName"] = indexName,
                        ["ForeignKeys"] = string.Join(",", foreignKeys)
                    });

                foreach (var constraintName in foreignKeys)
                {
                    var dropForeignKeySql = $"ALTER TABLE {QuoteMySqlIdentifier("AfipPendientes")} DROP FOREIGN KEY {QuoteMySqlIdentifier(constraintName)};";
                    await connection.ExecuteAsync(new CommandDefinition(dropForeignKeySql, cancellationToken: cancellationToken));
                }
            }

            try
            {
                await connection.ExecuteAsync(new CommandDefinition(dropIndexSql, cancellationToken: cancellationToken));
                // Reached only after the old index is gone, so the new index on VentaId is in
                // place before the foreign keys come back.
                await CreateIndexSafeAsync(connection, true, "idx_AfipPendientes_VentaId", "AfipPendientes", "VentaId", false, cancellationToken);
            }
            catch (MySqlException ex) when (IsMySqlDropIndexNeededByForeignKeyError(ex))
            {
                // Only the 'needed in a foreign key' error is absorbed. Any other MySqlException
                // propagates, but only after the finally block has tried to restore the keys.
                AppLog.Advertencia("DatabaseHelper", "AfipPendientesVentaIndexFkMigrationSkipped", "MySQL no permitió reemplazar el índice único legacy de AfipPendientes.VentaId. Se continúa sin interrumpir la operación. Error: " + ex.Message, "OMITIDO",
                    extra: new Dictionary<string, string>
                    {
                        ["IndexName"] = indexName
                    });
            }
            finally
            {
                // Runs on success and on failure. If recreating a key fails here, that exception
                // replaces any earlier one.
                if (foreignKeys.Count > 0)
                {
                    await RecreateMySqlAfipPendientesVentaForeignKeysAsync(connection, foreignKeys, cancellationToken);
                }
            }
        }
    }
}
