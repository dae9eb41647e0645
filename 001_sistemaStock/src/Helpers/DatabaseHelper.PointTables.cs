/*
 * Computes sales and profit per product over a period, daily totals for credit notes and sales,
 * and the storage behind Point checkouts. The report methods read through shared helpers on this
 * partial class and use the `_engine` string to choose MySQL or SQLite SQL. The Point section
 * creates and migrates the PointDataset and PointCobros tables, keeps a single dataset identifier,
 * and inserts checkout rows so that repeating the same OperationId is reported rather than
 * duplicated. The public Point methods call EnsureDatabaseSetupAsync before they open a
 * connection, so the tables exist before any row is read or written.
 */
using System.Data;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

public partial class DatabaseHelper : IDatabaseHelper
{
    /// <summary>
    /// Returns one (Ventas, Ganancia) pair per requested product, in input order. The period report
    /// and the catalog lookup are loaded once, and then every product is matched against all
    /// grouped rows, so the database work does not grow with the length of the list.
    /// </summary>
    public async Task<List<(decimal Ventas, decimal Ganancia)>> GetGananciasProductosAsync(
        IReadOnlyList<(string Nombre, string? Marca)> productos,
        DateTime desde,
        DateTime hasta,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(productos);
        // The result lines up with productos index by index. An empty input returns an empty list
        // without querying.
        var resultado = new List<(decimal Ventas, decimal Ganancia)>(productos.Count);
        if (productos.Count == 0)
            return resultado;

        var consulta    = CrearConsultaGananciaPeriodo(desde, hasta, incluirRankings: true);
        var reporte     = await GetGananciaReporteAsync(consulta, cancellationToken);
        // Maps each product id in the report to its catalog entry, so rows with an id are matched
        // on the catalog's Articulo and Marca, not on the report's own name.
        var catalogoPorId = await GetGananciaProductosArticuloMarcaAsync(reporte.PorProducto, cancellationToken);

        foreach (var (nombreDisplay, marcaImpresaEtiqueta) in productos)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A null name becomes an empty key. A blank or whitespace brand means no brand filter,
            // not a match on an empty brand.
            var nKeyBusqueda   = (nombreDisplay            ?? string.Empty).Trim();
            var mKeyBusqueda   = string.IsNullOrWhiteSpace(marcaImpresaEtiqueta) ? (string?)null : marcaImpresaEtiqueta.Trim();
            var totalVentas    = 0m;
            var totalGanancia  = 0m;

            foreach (var grupo in reporte.PorProducto)
            {
                bool esFila;
                // A row whose id is missing from the catalog never matches, even if its report
                // name equals the key.
                if (grupo.ProductoId is { } productoIdFila)
                {
                    if (!catalogoPorId.TryGetValue(productoIdFila, out var productoCatalogo))
                    {
                        esFila = false;
                    }
                    else
                    {
                        var nomIgual = string.Equals((productoCatalogo.Articulo ?? string.Empty).Trim(), nKeyBusqueda, StringComparison.OrdinalIgnoreCase);
                        if (!nomIgual)
                        {
                            esFila = false;
                        }
                        else
                        {
                            // With no brand key, any brand matches. For example, ("Yerba", null)
                            // adds every row whose catalog article trims to "yerba", whatever its
                            // Marca.
                            esFila = mKeyBusqueda is null
                                || string.Equals((productoCatalogo.Marca ?? string.Empty).Trim(), mKeyBusqueda, StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
                else
                {
                    // Rows without a product id carry only a name, so they count only when no
                    // brand was requested.
                    esFila = mKeyBusqueda is null
                        && string.Equals(grupo.Nombre.Trim(), nKeyBusqueda, StringComparison.OrdinalIgnoreCase);
                }

                if (!esFila)
                    continue;

                totalVentas   += grupo.Ventas;
                totalGanancia += grupo.Ganancia;
            }

            // Rounding happens after summing, to 2 places away from zero, so 10.005 becomes 10.01.
            // A product that matches nothing yields (0, 0).
            resultado.Add((
                decimal.Round(totalVentas, 2, MidpointRounding.AwayFromZero),
                decimal.Round(totalGanancia, 2, MidpointRounding.AwayFromZero)));
        }

        return resultado;
    }


    public async Task<List<NotasDiaResumen>> GetNotasPorDiaAsync(
        DateTime desde,
        DateTime hasta,
        int? vendedorId = null,
        CancellationToken cancellationToken = default)
    {
        // Credit-note headers are limited to the range, the optional vendor and the operational
        // branch id.
        var cabeceras = await GetNotasCabecerasFinancierasAsync(
            desde,
            hasta,
            vendedorId,
            null,
            GetOperationalSucursalIdForNotas(),
            cancellationToken,
            false);

        // Days are Argentina local calendar days taken from CreatedUtc. With an offset of -180
        // minutes, a note at 02:00 UTC falls on the previous day. Each day is the
        // RoundCaja-rounded sum of net credit in ARS, in ascending date order.
        return cabeceras
            .GroupBy(n => ArgentinaTimeHelper.ToArgentinaTime(n.CreatedUtc).Date)
            .Select(g => new NotasDiaResumen
            {
                Fecha = g.Key,
                ImporteArs = RoundCaja(g.Sum(GetNotaCreditoNetoArs))
            })
            .OrderBy(r => r.Fecha)
            .ToList();
    }

    public async Task<List<VentasDiaResumen>> GetVentasPorDiaAsync(
        DateTime desde,
        DateTime hasta,
        int? vendedorId = null,
        CancellationToken cancellationToken = default)
    {
        // The offset is measured once, at the current instant, and the same minute count is
        // applied to every sale in the range.
        var utcCalibraOffset = DateTime.UtcNow;
        var offsetMinutes = (int)Math.Round((ArgentinaTimeHelper.ToArgentinaTime(utcCalibraOffset) - utcCalibraOffset).TotalMinutes);
        // Both expressions yield a yyyy-MM-dd text key. The same expression is used in SELECT and
        // GROUP BY, so each group matches its key. With -180, MySQL uses TIMESTAMPADD(MINUTE,
        // -180, ...) and SQLite uses the modifier "-180 minutes".
        var dateFieldSql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
            ? "DATE_FORMAT(TIMESTAMPADD(MINUTE, @OffsetMinutes, v.FechaHora), '%Y-%m-%d')"
            : "DATE(v.FechaHora, @OffsetSqlite)";

        // Totals come from the VentasNormalizadas rows joined back to Ventas for the date and
        // client. Clientes counts distinct positive ClienteId values only, so sales with ClienteId
        // 0 or less add to Cantidad but not to Clientes.
        var sql = BuildVentasNormalizadasCte($"""
            SELECT {dateFieldSql} AS FechaClave, COUNT(*) AS Cantidad,
                   COUNT(DISTINCT CASE WHEN v.ClienteId > 0 THEN v.ClienteId END) AS Clientes,
                   SUM(vn.TotalFinalArs) AS TotalArs
            FROM VentasNormalizadas vn JOIN Ventas v ON v.Id = vn.Id
            GROUP BY {dateFieldSql} ORDER BY FechaClave;
            """, @"@VendedorId IS NULL OR VendedorId = @VendedorId");

        // The caller's range is normalized into the form the FechaHora column is compared against.
        var (desdeDb, hastaDb) = NormalizeFechaHoraRangeUtc(desde, hasta);
        var rows = await QueryReadAsync<VentasDiaResumen>(sql, new
        {
            Desde = desdeDb,
            Hasta = hastaDb,
            VendedorId = vendedorId,
            OffsetMinutes = offsetMinutes,
            OffsetSqlite = offsetMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " minutes",
            GeneraCreditoFiscal = EmisorGeneraCreditoFiscal(GetCondicionIvaEmisorFallback()) ? 1 : 0
        }, cancellationToken, "GetVentasPorDiaAsync");

        return rows;
    }

    /// <summary>
    /// Only these two states count, compared case-insensitively. A null state is false.
    /// </summary>
    private static bool PointEstadoAprobadoParaAsociar(string? estado) =>
        string.Equals(estado, "Approved", StringComparison.OrdinalIgnoreCase)
        || string.Equals(estado, "ApprovedPendingPersistence", StringComparison.OrdinalIgnoreCase);

    /// <summary>Monto canónico en almacenamiento: decimal invariante para columnas TEXT/LongText.</summary>
    private static string PointAmountToStorage(decimal amount)
        => amount.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Parsea monto almacenado en formato invariante.</summary>
    private static decimal ParsePointAmount(string? value)
    {
        // Parses with the invariant culture to match PointAmountToStorage. Null, empty or
        // unparseable text returns 0.
        if (!decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d))
            return 0m;
        return d;
    }

    /// <summary>
    /// The checks run in order. A message naming PointCobros.OperationId is a duplicate operation.
    /// Any other message mentioning PaymentId is not, so a payment clash is not taken for an
    /// operation clash. Otherwise it is a duplicate only for MySQL error number 1062 whose message
    /// names OperationId or PRIMARY.
    /// </summary>
    private static bool IsPointCheckoutOperationIdDuplicate(System.Data.Common.DbException ex)
    {
        var msg = ex.Message ?? string.Empty;
        if (msg.Contains("PointCobros.OperationId", StringComparison.OrdinalIgnoreCase))
            return true;
        if (msg.Contains("PaymentId", StringComparison.OrdinalIgnoreCase))
            return false;
        // For example, a MySQL error 1062 reading "Duplicate entry 'x' for key 'PRIMARY'" returns
        // true, because OperationId is the table's primary key.
        return ex is MySqlConnector.MySqlException { Number: 1062 } && (
            msg.Contains("OperationId", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("PRIMARY", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Recognizes the SQLite "no such table" text, or MySQL error number 1146 when the message
    /// names PointCobros.
    /// </summary>
    private static bool IsPointTableMissing(System.Data.Common.DbException ex)
    {
        var msg = ex.Message ?? string.Empty;
        if (msg.Contains("no such table: PointCobros", StringComparison.OrdinalIgnoreCase))
            return true;
        return ex is MySqlConnector.MySqlException { Number: 1146 }
            && msg.Contains("PointCobros", StringComparison.OrdinalIgnoreCase);
    }

    private async Task EnsurePointTablesAsync(System.Data.Common.DbConnection connection, bool isMySql, CancellationToken cancellationToken)
    {
        // 191 characters of up to 4 utf8mb4 bytes is 764 bytes, which keeps indexed MySQL columns
        // within a 767-byte key. SQLite uses TEXT throughout.
        var varcharIdx = isMySql ? "VARCHAR(191)" : "TEXT";
        var varcharEstado = isMySql ? "VARCHAR(48)" : "TEXT";
        var varcharCurrency = isMySql ? "VARCHAR(8)" : "TEXT";
        var varcharPayout = isMySql ? "VARCHAR(64)" : "TEXT";
        var longInt = isMySql ? "BIGINT" : "INTEGER";
        var dateType = isMySql ? "DATETIME" : "TEXT";
        var longText = isMySql ? "LONGTEXT" : "TEXT";
        var tableOpts = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;

        // PointDataset is created or migrated first and separately from PointCobros.
        await EnsurePointDatasetTableAsync(connection, isMySql, varcharPayout, dateType, tableOpts, cancellationToken);

        // Amount is TEXT on both engines, and values are written with the invariant decimal
        // string, so amounts round-trip exactly.
        await connection.ExecuteAsync(new CommandDefinition($"""
            CREATE TABLE IF NOT EXISTS PointCobros (
                    OperationId {varcharIdx} NOT NULL PRIMARY KEY,
                    OriginId {varcharIdx} NULL,
                    Estado {varcharEstado} NOT NULL,
                    AttemptSequence INT NOT NULL DEFAULT 1,
                    Amount TEXT NOT NULL,
                    Currency {varcharCurrency} NULL,
                    TerminalId {varcharIdx} NULL,
                    DraftHash {varcharIdx} NULL,
                    DraftHashEconomico {varcharIdx} NULL,
                    OrderId {varcharIdx} NULL,
                    PaymentId {varcharIdx} NULL,
                    PaymentNumber {varcharIdx} NULL,
                    AuthorizationCode {varcharIdx} NULL,
                    StatusDetail {longText} NULL,
                    VentaId {longInt} NULL,
                    SaleDraftJson {longText} NULL,
                    AckPending INT NOT NULL DEFAULT 0,
                    CreatedAtUtc {dateType} NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAtUtc {dateType} NOT NULL DEFAULT CURRENT_TIMESTAMP
                ){tableOpts};
            """, cancellationToken: cancellationToken));

        // CREATE TABLE IF NOT EXISTS leaves an existing older table untouched, so missing columns
        // are added here. Indexes are created afterwards so every indexed column already exists.
        await EnsurePointCobrosColumnSelfHealAsync(connection, isMySql, cancellationToken);
        await CreateIndexSafeAsync(connection, isMySql, "idx_PointCobros_Estado", "PointCobros", "Estado", false, cancellationToken);
        await CreateIndexSafeAsync(connection, isMySql, "idx_PointCobros_OriginId", "PointCobros", "OriginId", false, cancellationToken);
        await CreateIndexSafeAsync(connection, isMySql, "idx_PointCobros_VentaId", "PointCobros", "VentaId", false, cancellationToken);
        // The unique index lets many rows share a NULL PaymentId, because both engines treat NULLs
        // as distinct in unique indexes.
        await CreateIndexSafeAsync(connection, isMySql, "uq_PointCobros_PaymentId", "PointCobros", "PaymentId", true, cancellationToken);
    }

    /// <summary>
    /// Handles three cases: no table, where it is created; a table already in the SingletonId
    /// layout, which is left alone; and an older layout, which is renamed aside and replaced.
    /// </summary>
    private async Task EnsurePointDatasetTableAsync(
        System.Data.Common.DbConnection connection,
        bool isMySql,
        string varcharDataset,
        string dateType,
        string tableOpts,
        CancellationToken cancellationToken)
    {
        var createSql = $"""
            CREATE TABLE IF NOT EXISTS PointDataset (
                SingletonId INT NOT NULL PRIMARY KEY,
                DatasetId {varcharDataset} NOT NULL,
                CreatedAtUtc {dateType} NOT NULL DEFAULT CURRENT_TIMESTAMP
            ){tableOpts};
            """;

        if (!await TableExistsForEngineAsync(connection, isMySql, "PointDataset", cancellationToken))
        {
            await connection.ExecuteAsync(new CommandDefinition(createSql, cancellationToken: cancellationToken));
            return;
        }

        var columnas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (isMySql && connection is MySqlConnector.MySqlConnection mySqlProbe)
        {
            columnas.UnionWith(await mySqlProbe.QueryAsync<string>(new CommandDefinition(
                "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'PointDataset';",
                cancellationToken: cancellationToken)));
        }
        else
        {
            columnas.UnionWith(await connection.QueryAsync<string>(new CommandDefinition(
                "SELECT name FROM pragma_table_info('PointDataset');",
                cancellationToken: cancellationToken)));
        }

        // SingletonId marks the current layout, so no migration is needed.
        if (columnas.Contains("SingletonId"))
            return;

        // The oldest DatasetId is read before the rename, with ties broken by DatasetId, so the
        // dataset keeps its identity in the new table.
        var adoptado = await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT DatasetId FROM PointDataset ORDER BY CreatedAtUtc, DatasetId LIMIT 1;",
            cancellationToken: cancellationToken));

        // Renaming keeps the old rows rather than dropping them. The two engines need different
        // syntax.
        await connection.ExecuteAsync(new CommandDefinition(isMySql
            ? "RENAME TABLE PointDataset TO PointDataset_Legacy_20261006;"
            : "ALTER TABLE PointDataset RENAME TO PointDataset_Legacy_20261006;", cancellationToken: cancellationToken));
        await connection.ExecuteAsync(new CommandDefinition(createSql, cancellationToken: cancellationToken));

        // If the old table had no usable id, the new table is left empty and
        // GetPointDatasetIdAsync fills it with a new one.
        if (!string.IsNullOrWhiteSpace(adoptado))
        {
            await connection.ExecuteAsync(new CommandDefinition(
                "INSERT INTO PointDataset (SingletonId, DatasetId, CreatedAtUtc) VALUES (1, @DatasetId, CURRENT_TIMESTAMP);",
                new { DatasetId = adoptado },
                cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// Only adds missing columns or widens them, never removes anything. On SQLite, three columns
    /// are added as TEXT. The LONGTEXT step runs on MySQL only, since SQLite TEXT has no such
    /// limit.
    /// </summary>
    private async Task EnsurePointCobrosColumnSelfHealAsync(
        System.Data.Common.DbConnection connection,
        bool isMySql,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsForEngineAsync(connection, isMySql, "PointCobros", cancellationToken))
            return;

        if (isMySql && connection is MySqlConnector.MySqlConnection mySql)
        {
            await EnsureMySqlColumnAsync(mySql, "PointCobros", "DraftHashEconomico", "VARCHAR(191) NULL", cancellationToken);
            await EnsureMySqlColumnAsync(mySql, "PointCobros", "PaymentNumber", "VARCHAR(191) NULL", cancellationToken);
            await EnsureMySqlColumnAsync(mySql, "PointCobros", "AuthorizationCode", "VARCHAR(191) NULL", cancellationToken);
            await EnsureMySqlPointLongTextColumnAsync(mySql, "SaleDraftJson", cancellationToken);
            await EnsureMySqlPointLongTextColumnAsync(mySql, "StatusDetail", cancellationToken);
            return;
        }

        // A connection that is neither MySQL nor SQLite is left unchanged.
        if (!IsSqliteConnection(connection))
            return;

        var columnas = (await connection.QueryAsync<string>(new CommandDefinition(
            "SELECT name FROM pragma_table_info('PointCobros');",
            cancellationToken: cancellationToken))).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var col in new[] { "DraftHashEconomico", "PaymentNumber", "AuthorizationCode" })
        {
            if (!columnas.Contains(col))
            {
                await connection.ExecuteAsync(new CommandDefinition(
                    "ALTER TABLE PointCobros ADD COLUMN " + col + " TEXT NULL;",
                    cancellationToken: cancellationToken));
            }
        }
    }

    /// <summary>
    /// A missing column (null DATA_TYPE) or one already LONGTEXT is skipped, so the ALTER runs at
    /// most once per column. The column name is concatenated into the SQL, so only the fixed names
    /// above are passed.
    /// </summary>
    private static async Task EnsureMySqlPointLongTextColumnAsync(MySqlConnector.MySqlConnection mySql, string columnName, CancellationToken cancellationToken)
    {
        var type = await mySql.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
                SELECT DATA_TYPE FROM information_schema.COLUMNS
                  WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'PointCobros' AND COLUMN_NAME = @Column LIMIT 1;
                """,
            new { Column = columnName },
            cancellationToken: cancellationToken));
        if (string.IsNullOrWhiteSpace(type) || type.Equals("longtext", StringComparison.OrdinalIgnoreCase))
            return;
        await mySql.ExecuteAsync(new CommandDefinition(
            "ALTER TABLE PointCobros MODIFY " + columnName + " LONGTEXT NULL;",
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Inserts row SingletonId 1 only if it is absent, then reads back whatever row is stored.
    /// Concurrent first calls therefore settle on one stored id, and later calls return it
    /// unchanged.
    /// </summary>
    public async Task<string> GetPointDatasetIdAsync(CancellationToken cancellationToken = default)
    {
        await EnsureDatabaseSetupAsync(cancellationToken);
        await using var connection = GetConnection();
        await OpenConnectionAsync(connection, cancellationToken);

        var candidate = Guid.NewGuid().ToString("N");
        // MySQL turns the key clash into a no-op update, and SQLite ignores it. Either way an
        // existing DatasetId is never overwritten.
        var sqlInsert = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
            ? "INSERT INTO PointDataset (SingletonId, DatasetId, CreatedAtUtc) VALUES (1, @DatasetId, CURRENT_TIMESTAMP) ON DUPLICATE KEY UPDATE SingletonId = SingletonId;"
            : "INSERT OR IGNORE INTO PointDataset (SingletonId, DatasetId, CreatedAtUtc) VALUES (1, @DatasetId, CURRENT_TIMESTAMP);";
        await connection.ExecuteAsync(new CommandDefinition(sqlInsert, new { DatasetId = candidate }, cancellationToken: cancellationToken));

        var datasetId = await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT DatasetId FROM PointDataset WHERE SingletonId = 1 LIMIT 1;",
            cancellationToken: cancellationToken));
        // The fresh candidate is returned only if the stored value reads back blank.
        return string.IsNullOrWhiteSpace(datasetId) ? candidate : datasetId;
    }

    /// <summary>
    /// Returns true when the row is inserted and false when its OperationId already exists. Any
    /// other conflict, including a PaymentId already used by a different operation, is rethrown.
    /// </summary>
    public async Task<bool> TryInsertPointCheckoutAsync(PointCheckoutDbRow row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (string.IsNullOrWhiteSpace(row.OperationId))
            throw new ArgumentException("El cobro Point requiere OperationId.", nameof(row));

        await EnsureDatabaseSetupAsync(cancellationToken);
        await using var connection = GetConnection();
        await OpenConnectionAsync(connection, cancellationToken);

        var p = new DynamicParameters();
        // The id is trimmed here and in the existence check below, so both compare the same key.
        p.Add("OperationId", row.OperationId.Trim(), DbType.String);
        p.Add("OriginId", row.OriginId, DbType.String);
        // Blank Estado is stored as "Prepared", and an AttemptSequence of 0 or less is stored as
        // 1.
        p.Add("Estado", string.IsNullOrWhiteSpace(row.Estado) ? "Prepared" : row.Estado, DbType.String);
        p.Add("AttemptSequence", row.AttemptSequence > 0 ? row.AttemptSequence : 1, DbType.Int32);
        // Stored as invariant text, so 1500.50m becomes "1500.50" and ParsePointAmount reads it
        // back exactly.
        p.Add("Amount", PointAmountToStorage(row.Amount), DbType.String);
        p.Add("Currency", row.Currency, DbType.String);
        p.Add("TerminalId", row.TerminalId, DbType.String);
        p.Add("DraftHash", row.DraftHash, DbType.String);
        p.Add("DraftHashEconomico", row.DraftHashEconomico, DbType.String);
        p.Add("OrderId", row.OrderId, DbType.String);
        p.Add("PaymentId", row.PaymentId, DbType.String);
        p.Add("PaymentNumber", row.PaymentNumber, DbType.String);
        p.Add("AuthorizationCode", row.AuthorizationCode, DbType.String);
        p.Add("StatusDetail", row.StatusDetail, DbType.String);
        p.Add("VentaId", row.VentaId, DbType.Int64);
        p.Add("SaleDraftJson", row.SaleDraftJson, DbType.String);
        p.Add("AckPending", row.AckPending ? 1 : 0, DbType.Int32);
        try
        {
            var rows = await connection.ExecuteAsync(new CommandDefinition("""
                INSERT INTO PointCobros (OperationId, OriginId, Estado, AttemptSequence, Amount, Currency, TerminalId, DraftHash, DraftHashEconomico, OrderId, PaymentId, PaymentNumber, AuthorizationCode, StatusDetail, VentaId, SaleDraftJson, AckPending, CreatedAtUtc, UpdatedAtUtc)
                VALUES (@OperationId, @OriginId, @Estado, @AttemptSequence, @Amount, @Currency, @TerminalId, @DraftHash, @DraftHashEconomico, @OrderId, @PaymentId, @PaymentNumber, @AuthorizationCode, @StatusDetail, @VentaId, @SaleDraftJson, @AckPending, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);
                """, p, cancellationToken: cancellationToken));
            return rows > 0;
        }
        catch (System.Data.Common.DbException ex) when (
            IsPointCheckoutOperationIdDuplicate(ex)
            || ex.Message.Contains("PointCobros.PaymentId", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("uq_PointCobros_PaymentId", StringComparison.OrdinalIgnoreCase))
        {
            // Only duplicate-looking errors reach this point. A stored row with the same
            // OperationId means the insert was a repeat, so the method returns false. Otherwise
            // the clash came from another operation's PaymentId, and the original exception
            // propagates.
            var exists = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(1) FROM PointCobros WHERE OperationId = @OperationId;",
                new { OperationId = row.OperationId.Trim() },
                cancellationToken: cancellationToken));
            if (exists > 0)
                return false;
            throw;
        }
    }
}
