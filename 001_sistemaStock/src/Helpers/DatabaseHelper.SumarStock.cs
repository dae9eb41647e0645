/*
 * Adds a quantity to an existing product's stock inside one transaction on the given connection,
 * optionally overwrites its cost and list prices, and returns the stock read back before commit.
 * Sale prices are written to every id that ResolveMismoProductoIdsAsync returns, and the ids other
 * than the product's own are passed to QueueTiendaNubeSyncAsync only when a sale price was
 * written. Any failure rolls the transaction back and rethrows. The file also holds small state
 * classes for period lookups in profit reports, repeatable product-write attempts, and a check
 * that collects labels of tables holding rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Models;
using MySqlConnector;

namespace sistemaStock.Helpers;

public partial class DatabaseHelper : IDatabaseHelper
{
    private sealed partial class SumarStockState
    {
        internal async Task<SumarStockResultado> SumarStockAsync(DbConnection connection)
        {
            await using DbTransaction anchors = await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                var cloudSync = helper.IsTiendaNubeCloudSyncEnabled;
                string articulo = await connection.ExecuteScalarAsync<string>(new CommandDefinition("SELECT Articulo FROM Productos WHERE Id = @Id", new
                {
                    Id = productoId
                }, anchors, cancellationToken: cancellationToken, flags: CommandFlags.Buffered));
                // A missing product stops the method before any write, and the catch block rolls
                // back the transaction.
                if (articulo == null)
                {
                    throw new InvalidOperationException($"No se encontró el producto con Id {productoId} para sumarle stock.");
                }

                await helper.ApplyCatalogStockDeltaAsync(connection, anchors, productoId, articulo, cantidad, cloudSync, cancellationToken);
                int cantidadPreciosAtualizados = 0;
                if (precios != null)
                {
                    // The UpdatedAtUtc timestamp is only touched when cloud sync is enabled.
                    string extra = (cloudSync ? ", UpdatedAtUtc = UTC_TIMESTAMP()" : string.Empty);
                    // Example: PrecioUnitario null and Precio 120 gives 120, so the update runs,
                    // and COALESCE keeps the stored PrecioUnitario while setting Precio to 120.
                    decimal? precioUnitarioOLote = precios!.PrecioUnitario ?? precios!.Precio;
                    if (precioUnitarioOLote.HasValue)
                    {
                        DynamicParameters p = new DynamicParameters();
                        p.Add("Id", productoId, DbType.Int32, null, null, null, null);
                        helper.AddDecimalParameter(p, "PU", precios!.PrecioUnitario, 2, 18);
                        helper.AddDecimalParameter(p, "Lote", precios!.Precio, 2, 18);
                        await connection.ExecuteAsync(new CommandDefinition("UPDATE Productos SET PrecioUnitario = COALESCE(@PU, PrecioUnitario), Precio = COALESCE(@Lote, Precio)" + extra + " WHERE Id = @Id", p, anchors, cancellationToken: cancellationToken, flags: CommandFlags.Buffered));
                    }

                    List<int> mismoProductoIds = await helper.ResolveMismoProductoIdsAsync(connection, anchors, new int[1] { productoId }, cancellationToken);
                    // At most five list prices are read, and index i maps to list column i + 1, so
                    // index 0 writes list 1.
                    for (int i = 0; i < precios!.PreciosVenta.Length && i < 5; i++)
                    {
                        decimal? precioVenta = precios!.PreciosVenta[i];
                        // Null, zero and negative entries are skipped, so they never clear an
                        // existing list price.
                        if (!precioVenta.HasValue || precioVenta.Value <= decimal.Zero)
                        {
                            continue;
                        }

                        DynamicParameters parametros = new DynamicParameters();
                        helper.AddDecimalParameter(parametros, "P", precioVenta!.Value, 2, 18);
                        parametros.Add("Ids", mismoProductoIds, null, null, null, null, null);
                        await connection.ExecuteAsync(new CommandDefinition("UPDATE Productos SET " + PrecioListaHelper.GetColumnName(i + 1) + " = @P" + extra + " WHERE Id IN @Ids", parametros, anchors, cancellationToken: cancellationToken, flags: CommandFlags.Buffered));
                        // This is the number of rows targeted, not a running sum: three positive
                        // prices over four ids still leaves 4.
                        cantidadPreciosAtualizados = mismoProductoIds.Count;
                    }

                    if (cantidadPreciosAtualizados > 0)
                    {
                        foreach (int item in mismoProductoIds.Where((int id) => id != productoId))
                        {
                            await helper.QueueTiendaNubeSyncAsync(connection, anchors, item, "upsert", null, null, cancellationToken);
                        }
                    }
                }

                await helper.QueueTiendaNubeSyncAsync(connection, anchors, productoId, "upsert", null, null, cancellationToken);
                // SQLite reads Cantidad cast to REAL, while other engines read the column as
                // stored.
                string query = (helper._engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "SELECT CAST(Cantidad AS REAL) FROM Productos WHERE Id = @Id" : "SELECT Cantidad FROM Productos WHERE Id = @Id");
                // The stock is read inside the transaction after the delta, so the result includes
                // this call's change.
                decimal stock = await connection.ExecuteScalarAsync<decimal>(new CommandDefinition(query, new
                {
                    Id = productoId
                }, anchors, cancellationToken: cancellationToken, flags: CommandFlags.Buffered));
                await DatabaseOutcomeUnknownException.CommitAsync(anchors, cancellationToken, "SumarStockAProductoExistente");
                return new SumarStockResultado(productoId, stock, cantidadPreciosAtualizados);
            }
            catch (Exception)
            {
                // The original exception is rethrown after the rollback attempt.
                await RollbackQuietlyAsync(anchors, cancellationToken, "SumarStockAProductoExistente");
                throw;
            }
        }
    }

    /// <summary>
    /// Holds the shared state for assigning days to grouped periods in a profit report.
    /// </summary>
    private sealed class GananciaBuckets
    {
        public DateTime desde;

        public GananciaConsulta consulta;

        public Dictionary<DateTime, GananciaAcum> porBucket;

        public List<GananciaCalendario.Rango> rangos;

        internal GananciaAcum BuscarAcumulado(DateTime dia)
        {
            // If the day's bucket start is not a known key, the day falls back to the first range
            // when it lies before desde and to the last range otherwise.
            if (!porBucket.TryGetValue(GananciaCalendario.InicioDeBucket(dia, desde, consulta.Agrupacion), out var value))
            {
                return porBucket[rangos[((dia < desde) ? 0 : (rangos.Count - 1))].Desde];
            }

            return value;
        }

        internal GananciaPeriodo CrearPeriodo(GananciaCalendario.Rango r)
        {
            // porBucket must hold an entry for every range start, or the indexer throws.
            return porBucket[r.Desde].Fill(new GananciaPeriodo
            {
                Desde = r.Desde,
                Hasta = r.Hasta,
                Etiqueta = r.Etiqueta
            });
        }
    }

    /// <summary>
    /// Captures the products of one write, the body to run, and their Id and NumeroSucursal values
    /// from before any run.
    /// </summary>
    private sealed class ProductWriteScope<T>
    {
        public List<(Producto Producto, bool IsExisting)> members;

        public Func<DbConnection, DbTransaction, ProductWriteContext, Task<T>> body;

        public DatabaseHelper helper;

        /// <summary>
        /// Parallel to members by index, as are originalNumeros.
        /// </summary>
        public List<int> originalIds;

        public List<long?> originalNumeros;
    }

    private sealed class ProductWriteAttempt<T>
    {
        public ProductWriteContext ctx;

        public ProductWriteScope<T> scope;

        internal async Task<T> RunAsync(DbConnection connection, DbTransaction transaction)
        {
            for (int i = 0; i < scope.members.Count; i++)
            {
                // Each run first restores the captured Id and NumeroSucursal, so values assigned
                // by an earlier run of the body do not leak into this one.
                scope.members[i].Producto.Id = scope.originalIds[i];
                scope.members[i].Producto.NumeroSucursal = scope.originalNumeros[i];
            }

            // Clearing PriceEvents keeps events from an earlier run from being reported twice.
            ctx.PriceEvents.Clear();
            T value = await scope.body(connection, transaction, ctx);
            // The optional test hook runs after the body on the same connection and transaction.
            if (scope.helper.SaveProductoBeforeCommitForTests != null)
            {
                await scope.helper.SaveProductoBeforeCommitForTests();
            }

            return value;
        }
    }

    /// <summary>
    /// Collects labels of tables that contain at least one row, on MySQL or another engine.
    /// </summary>
    private sealed class BloqueosChecker
    {
        public bool isMySql;

        public DbConnection connection;

        public DbTransaction transaction;

        public CancellationToken cancellationToken;

        public DatabaseHelper helper;

        public string lockSuffix;

        public List<string> blockers;

        internal async Task<bool> TablaExisteAsync(string tableName)
        {
            // With a MySQL connection and an open transaction, the check runs through that
            // transaction; otherwise the engine-generic check is used.
            if (isMySql && connection is MySqlConnection conn && transaction != null)
            {
                return await MySqlTableExistsAsync(conn, tableName, cancellationToken, transaction);
            }

            return await helper.TableExistsForEngineAsync(connection, isMySql, tableName, cancellationToken);
        }

        internal async Task<bool> ColumnaExisteAsync(string tableName, string columnName)
        {
            if (isMySql && connection is MySqlConnection conn && transaction != null)
            {
                return await MySqlColumnExistsAsync(conn, tableName, columnName, cancellationToken, transaction);
            }

            return await helper.ColumnExistsForEngineAsync(connection, isMySql, tableName, columnName, cancellationToken);
        }

        internal async Task AgregarSiTieneFilasAsync(string table, string label)
        {
            if (await TablaExisteAsync(table))
            {
                // lockSuffix is appended to the probe query; a non-null result means at least one
                // row exists, and a missing table adds no label.
                if ((await connection.ExecuteScalarAsync<int?>(new CommandDefinition($"SELECT 1 FROM {table} LIMIT 1{lockSuffix};", null, transaction, cancellationToken: cancellationToken, flags: CommandFlags.Buffered))).HasValue)
                {
                    blockers.Add(label);
                }
            }
        }
    }
}
