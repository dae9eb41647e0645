/*
 * Declares the shared types and state of the static SQLite-to-MySQL migrator. It holds the current
 * migration context (stage, table, row id, column) and a fixed list of twelve branch-scoped table
 * names. It also declares the scope options a caller passes in, the mutable state that collects
 * ids while scoping by branch and history, and the shapes for MySQL column metadata and the
 * regional profile. A helper checks a column's exact decimal type, and a connection wrapper ties
 * every command it creates to one open transaction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using sistemaStock.Models;
using MySqlConnector;
using System.Security.Cryptography;

namespace sistemaStock.Helpers
{
    // ========================================================================
    // CLASE PRINCIPAL - Migrador de Base de Datos SQLite → MySQL
    // ========================================================================

    public static partial class DatabaseMigrator
    {
        private static readonly object _contextLock = new object();
        /// <summary>
        /// Starts at stage INIT with no table, row or column. The record is immutable, so each
        /// change of context replaces the whole value.
        /// </summary>
        private static MigrationContext _migrationContext = new MigrationContext("INIT", null, null, null);

        private sealed record PlanLimitInfo(int? MaxProducts, int? MaxImages);
        private sealed record MigrationContext(string Stage, string Table, string RowId, string Column);

        private static readonly string[] BranchScopedTablesWithId =
        {
            "Proveedores",
            "Clientes",
            "Productos",
            "CajaSesiones",
            "Ventas",
            "VentaItems",
            "NotasAfip",
            "NotaItems",
            "CajaMovimientos",
            "MovimientosCuentaCorriente",
            "NotaComprobantesAsociados",
            "AfipPendientes"
        };

        /// <summary>
        /// HistoryDays is optional and defaults to null.
        /// </summary>
        public sealed record MigrationScopeOptions(
            bool ScopeBySucursal,
            int SucursalId,
            int? HistoryDays = null)
        {
            /// <summary>Toda la base, sin filtro de sucursal ni de historial.</summary>
            public static MigrationScopeOptions Complete() => new(false, SucursalContextHelper.DefaultSucursalId);
        }

        /// <summary>
        /// Estado interno del filtrado por sucursal/historial durante la migración.
        /// </summary>
        private sealed class MigrationScopeState
        {
            /// <summary>
            /// Defaults to 1 when no value is set at construction.
            /// </summary>
            public int SucursalId { get; init; } = 1;
            public bool ScopeBySucursal { get; init; }
            public int? HistoryDays { get; init; }
            public DateTime? HistoryCutoffUtc { get; init; }
            /// <summary>
            /// These id sets are get-only and start empty, so they are filled in place. Adding an
            /// id twice leaves a single entry.
            /// </summary>
            public HashSet<int> ClienteIds { get; } = new();
            public HashSet<int> ProductoIds { get; } = new();
            public HashSet<int> TransferenciaIds { get; } = new();
            public HashSet<int> CajaSesionIds { get; } = new();
            public HashSet<int> CajaMovimientoIds { get; } = new();
            public HashSet<int> VentaIds { get; } = new();
            public HashSet<int> NotaIds { get; } = new();
        }

        /// <summary>
        /// Transport record para región fiscal.
        /// </summary>
        private readonly record struct RegionalProfileTransport(string CountryCode, bool Confirmed);

        private sealed class RegionalProfileRow
        {
            public string? CountryCode { get; set; }
            public bool Confirmed { get; set; }
        }

        private sealed class MySqlColumnInfo
        {
            public string TableName { get; set; } = string.Empty;
            public string ColumnName { get; set; } = string.Empty;
            public string DataType { get; set; } = string.Empty;
            public int? NumericPrecision { get; set; }
            public int? NumericScale { get; set; }
        }

        private sealed class MySqlMoneyColumnInfo
        {
            public string TableName { get; set; } = string.Empty;
            public string ColumnName { get; set; } = string.Empty;
            /// <summary>
            /// Nullability is kept as text rather than a bool, and defaults to "YES".
            /// </summary>
            public string IsNullable { get; set; } = "YES";
            public string? ColumnDefault { get; set; }
            public int? NumericPrecision { get; set; }
            public int? NumericScale { get; set; }
        }
        /// <summary>
        /// Takes the first column whose name matches, ignoring case. It returns true only if that
        /// column's type is "decimal" in any case and both precision and scale match exactly. A
        /// column reported as decimal with 18 and 2 passes a check for (18, 2) but fails one for
        /// (10, 2). A missing column, or a null precision or scale, gives false.
        /// </summary>
        private static bool IsDecimalColumn(IReadOnlyCollection<MySqlColumnInfo> cols, string name, int precision, int scale)
        {
            var c = cols.FirstOrDefault(c => string.Equals(c.ColumnName, name, StringComparison.OrdinalIgnoreCase));
            return c != null &&
                   string.Equals(c.DataType, "decimal", StringComparison.OrdinalIgnoreCase) &&
                   c.NumericPrecision == precision &&
                   c.NumericScale == scale;
        }


        /// <summary>
        /// Lets code that expects an IDbConnection run inside a transaction that is already open,
        /// without managing that transaction itself.
        /// </summary>
        private sealed class TransactionBoundConnection : IDbConnection
        {
            private readonly System.Data.Common.DbConnection connection;
            private readonly System.Data.Common.DbTransaction transaction;

            public TransactionBoundConnection(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction)
            {
                this.connection = connection;
                this.transaction = transaction;
            }

            public string ConnectionString
            {
                get => connection.ConnectionString;
                // A null assignment is stored as an empty string.
                [param: System.Diagnostics.CodeAnalysis.AllowNull]
                set => connection.ConnectionString = value ?? string.Empty;
            }

            public int ConnectionTimeout => connection.ConnectionTimeout;
            public string Database => connection.Database;
            public ConnectionState State => connection.State;

            /// <summary>
            /// Both overloads throw, so callers cannot start a second transaction through this
            /// wrapper.
            /// </summary>
            public IDbTransaction BeginTransaction() =>
                throw new NotSupportedException("La transacción de migración ya está activa.");

            public IDbTransaction BeginTransaction(IsolationLevel il) =>
                throw new NotSupportedException("La transacción de migración ya está activa.");

            public void ChangeDatabase(string databaseName) => connection.ChangeDatabase(databaseName);

            public void Close() => connection.Close();

            public IDbCommand CreateCommand()
            {
                var command = connection.CreateCommand();
                // Each command is bound to the held transaction before it is returned.
                command.Transaction = transaction;
                return command;
            }

            public void Open() => connection.Open();
            /// <summary>
            /// Deliberately empty: disposing the wrapper leaves the underlying connection and
            /// transaction open for their owner.
            /// </summary>
            public void Dispose()
            {
            }
        }


    }
}
