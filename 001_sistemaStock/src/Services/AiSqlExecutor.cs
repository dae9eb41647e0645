/*
 * Turns an AI query plan into a read-only SELECT over one table and runs it. TryBuildSql checks
 * the plan against the allowed schema, which settings may narrow. It binds each filter value as a
 * parameter p0, p1 and so on, turning relative date words into dates, and ends the SQL with a
 * clamped LIMIT. ExecutePlanAsync then parses that text again with AntlrSqlValidator. It requires
 * success, a LIMIT and exactly one table before querying through IDatabaseHelper, under an
 * optional timeout. Rejections and timeouts come back as an unsuccessful AiSqlExecutionResult;
 * caller cancellation and other query exceptions propagate.
 */
using System.Globalization;
using System.Text;
using Dapper;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services.SqlParsing;

namespace sistemaStock.Services;

/// <summary>
/// Ejecuta en modo solo lectura los planes de consulta de la IA sobre la base del programa: arma un
/// SELECT con las columnas permitidas de una sola tabla, los valores como parámetros y un LIMIT,
/// lo vuelve a validar con el analizador SafeSql y lo corre por la capa de datos.
/// </summary>
public sealed class AiSqlExecutor : IAiSqlExecutor
{
    // Tablas y columnas que la IA puede leer. Quedan afuera imágenes, claves de sincronización y
    // datos del emisor.
    private static readonly Dictionary<string, string[]> AllowedSchema = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Productos"] = new[] { "Id", "Articulo", "Marca", "CodigoBarra", "Categoria", "Dato", "UnidadMedida", "Talle", "Color", "Cantidad", "StockMinimo", "VentaPorPeso", "AlicuotaIva", "Precio", "PrecioUnitario", "PrecioVenta", "PrecioVenta2", "PrecioVenta3", "PrecioVenta4", "PrecioVenta5", "FechaRegistro", "ProveedorPredeterminadoID" },
        ["Ventas"] = new[] { "Id", "Fecha", "FechaHora", "MetodoPago", "AdministradoraTarjeta", "CantidadPagos", "Descuento", "Subtotal", "Total", "TotalFinal", "TotalNetoGravado", "TotalIva", "NumeroInterno", "TipoComprobante", "TipoComprobanteAfip", "PuntoVentaAfip", "NumeroComprobanteAfip", "MonedaId", "Anulada", "EsPresupuesto", "ClienteId", "VendedorId", "UsuarioNombre", "CajaSesionId" },
        ["VentaItems"] = new[] { "Id", "VentaId", "ProductoId", "Articulo", "CodigoBarra", "Cantidad", "Importe", "PrecioUnitarioVenta", "CostoUnitarioAlVender", "AlicuotaIvaAplicada", "MontoIvaItem", "VentaPorPeso", "UnidadMedida", "Talle", "Color" },
        ["Proveedores"] = new[] { "Id", "Nombre", "Contacto", "Direccion" },
        ["Clientes"] = new[] { "Id", "RazonSocial", "Nombre", "CondicionIVA", "Domicilio", "LimiteCredito" },
        ["CajaSesiones"] = new[] { "Id", "SucursalNombre", "TerminalNombre", "Estado", "FechaApertura", "FechaCierre", "MontoApertura", "MontoEsperadoCierre", "MontoContadoCierre", "DiferenciaCierre" },
        ["CajaMovimientos"] = new[] { "Id", "CajaSesionId", "Tipo", "CategoriaNombre", "Monto", "MonedaId", "Metodo", "Fecha", "Observacion", "CreadoPorUsuarioNombre" },
    };

    /// <summary>
    /// Matched ignoring case, so "like" passes; TryBuildSql writes the operator uppercased.
    /// </summary>
    private static readonly HashSet<string> AllowedOperators = new(StringComparer.OrdinalIgnoreCase)
    {
        "=", "!=", "<>", "<", "<=", ">", ">=", "LIKE"
    };

    /// <summary>
    /// Serves both as the limit when the plan gives none and as the row cap when AiSqlMaxRows is
    /// not positive.
    /// </summary>
    private const int DefaultLimit = 50;

    private readonly IDatabaseHelper _db;
    private readonly GeminiServiceSettings _settings;
    private readonly AntlrSqlValidator _validator = new();

    public AiSqlExecutor(IDatabaseHelper db, GeminiServiceSettings settings)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        // A null settings object falls back to default settings instead of failing.
        _settings = settings ?? new GeminiServiceSettings();
    }

    public async Task<AiSqlExecutionResult> ExecutePlanAsync(AiSqlQueryPlan plan, CancellationToken cancellationToken = default)
    {
        if (!TryBuildSql(plan, out var sql, out var parameters, out var limit, out var error))
        {
            AppLog.Advertencia("Gemini", "AiSqlRechazado", error, "RECHAZADO");
            return new AiSqlExecutionResult(false, error, null, null, 0, true);
        }

        // A second, independent check on the final text: it must parse under the SafeSql grammar
        // and reference exactly one table with a LIMIT.
        var validation = _validator.Parse(sql);
        if (!validation.Success || !validation.HasLimit || validation.Tables.Count != 1)
        {
            var motivo = "La consulta generada no pasó la validación de solo lectura.";
            // The user sees a generic reason; the validator's own error goes only to the log.
            AppLog.Advertencia("Gemini", "AiSqlRechazado", motivo, "RECHAZADO", extra: new Dictionary<string, string> { ["Detalle"] = validation.Error ?? string.Empty });
            return new AiSqlExecutionResult(false, motivo, sql, null, limit, true);
        }

        try
        {
            // Linked so that either the caller's token or the configured timer cancels the query;
            // a timeout of zero or less means no time limit.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (_settings.AiSqlTimeoutSeconds > 0)
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(_settings.AiSqlTimeoutSeconds));

            var rows = await _db.QueryReadAsync<dynamic>(sql, parameters, timeoutCts.Token, nameof(ExecutePlanAsync)).ConfigureAwait(false);
            // Each Dapper row is copied into a case-insensitive dictionary so callers can look up
            // a column whatever case they use.
            var result = rows
                .Select(row => ((IDictionary<string, object?>)row).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase))
                .ToList();
            // An empty result still counts as success, with "Sin resultados." as the message.
            return new AiSqlExecutionResult(true, result.Count == 0 ? "Sin resultados." : "OK", sql, result, limit, true);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter tells a timeout from caller cancellation: if the caller cancelled, the
            // exception propagates; otherwise the timer fired.
            return new AiSqlExecutionResult(false, "La consulta tardó demasiado.", sql, null, limit, true);
        }
    }

    public string DescribeAllowedSchema()
    {
        var sb = new StringBuilder();
        // Writes one "Table: col1, col2" line per table that AllowedTables yields, so a narrowed
        // configuration also narrows this description.
        foreach (var table in AllowedTables())
        {
            sb.Append(table).Append(": ").AppendLine(string.Join(", ", AllowedSchema[table]));
        }
        // TrimEnd removes the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    private IEnumerable<string> AllowedTables()
    {
        // La lista configurada solo puede achicar el esquema, nunca agregarle tablas.
        var configured = _settings.AiSqlAllowedTables;
        // Configured names act only as a filter: ["ventas", "Otra"] yields just Ventas, unknown
        // names are ignored, and a null or empty list allows every table.
        return configured is { Length: > 0 }
            ? AllowedSchema.Keys.Where(t => configured.Contains(t, StringComparer.OrdinalIgnoreCase))
            : AllowedSchema.Keys;
    }

    /// <summary>
    /// A replaceable clock, read once per filter when TryBuildSql resolves values.
    /// </summary>
    internal Func<DateTime> Now { get; set; } = () => DateTime.Now;

    /// <summary>
    /// Las fechas relativas que usa el planificador (today, this_week, end_of_month …) pasan a la
    /// fecha que nombran; "end_of_*" es el último instante de ese día. Otro valor queda igual.
    /// </summary>
    internal static object? ResolveValue(string? value, DateTime now)
    {
        var today = now.Date;
        // Weeks start on Monday: Sunday (0) steps back (0+6)%7 = 6 days and Wednesday (3) steps
        // back 2.
        var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var firstOfMonth = new DateTime(today.Year, today.Month, 1);
        // 23:59:59, added to a midnight to give the last second of that day.
        var endOfDay = TimeSpan.FromDays(1) - TimeSpan.FromSeconds(1);
        // The value is trimmed and lowercased only for matching; a value that matches no word is
        // returned untouched, and null stays null.
        return value?.Trim().ToLowerInvariant() switch
        {
            "today" => today,
            "yesterday" => today.AddDays(-1),
            "this_week" => monday,
            "this_month" => firstOfMonth,
            "this_year" => new DateTime(today.Year, 1, 1),
            "last_week" => monday.AddDays(-7),
            "last_month" => firstOfMonth.AddMonths(-1),
            "last_year" => new DateTime(today.Year - 1, 1, 1),
            "end_of_week" => monday.AddDays(6) + endOfDay,
            "end_of_month" => firstOfMonth.AddMonths(1).AddDays(-1) + endOfDay,
            "end_of_year" => new DateTime(today.Year, 12, 31) + endOfDay,
            _ => value
        };
    }

    /// <summary>
    /// Arma el SELECT del plan. Rechaza tablas o columnas fuera del esquema permitido, operadores
    /// desconocidos y un orden que no sea una columna permitida; los valores van como parámetros.
    /// </summary>
    internal bool TryBuildSql(AiSqlQueryPlan plan, out string sql, out DynamicParameters parameters, out int limit, out string error)
    {
        sql = string.Empty;
        parameters = new DynamicParameters();
        limit = 0;
        error = string.Empty;

        // The null-conditional access makes a null plan find no table, so it gets the same error
        // as an unknown table.
        var table = AllowedTables().FirstOrDefault(t => string.Equals(t, plan?.Table?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (plan is null || table is null)
        {
            error = "La tabla pedida no está disponible para consultas de la IA.";
            return false;
        }

        var allowedColumns = AllowedSchema[table];
        // Returns the schema's own spelling of the column, so the SQL uses schema casing whatever
        // case the plan used; a null or unknown name gives null.
        string? Column(string? name) => allowedColumns.FirstOrDefault(c => string.Equals(c, name?.Trim(), StringComparison.OrdinalIgnoreCase));

        var columns = new List<string>();
        foreach (var requested in plan.Columns ?? Array.Empty<string>())
        {
            var column = Column(requested);
            if (column is null)
            {
                error = $"La columna '{requested}' no está disponible para consultas de la IA.";
                return false;
            }
            // Duplicate columns are dropped, keeping the order of first appearance.
            if (!columns.Contains(column))
                columns.Add(column);
        }
        if (columns.Count == 0)
        {
            error = "El plan no pide ninguna columna.";
            return false;
        }

        // Each entry lists alternative conditions for one filter, and the WHERE clause is the OR
        // of every combination. For Productos, Articulo LIKE @p0 with Precio < @p1 becomes
        // "Articulo LIKE @p0 AND Precio < @p1 OR Marca LIKE @p0 AND Precio < @p1"; two LIKE words
        // give four terms.
        var where = new List<string[]>();
        var index = 0;
        foreach (var filter in plan.Filters ?? Array.Empty<AiSqlFilter>())
        {
            var column = Column(filter?.Column);
            var op = filter?.Operator?.Trim() ?? string.Empty;
            if (column is null || !AllowedOperators.Contains(op))
            {
                error = "El plan tiene un filtro no permitido.";
                return false;
            }
            // Parameter names follow filter order; values are bound here and never placed in the
            // SQL text.
            var name = "p" + index.ToString(CultureInfo.InvariantCulture);
            // filter cannot be null here, because a null filter yields a null column and was
            // rejected above.
            parameters.Add(name, ResolveValue(filter!.Value, Now()));
            // El planificador busca texto de productos con LIKE y cada palabra puede estar en el
            // artículo o en la marca, así que ese filtro mira las dos columnas.
            where.Add(string.Equals(table, "Productos", StringComparison.OrdinalIgnoreCase)
                      && string.Equals(op, "LIKE", StringComparison.OrdinalIgnoreCase)
                      && column is "Articulo" or "Marca"
                ? new[] { $"Articulo LIKE @{name}", $"Marca LIKE @{name}" }
                : new[] { $"{column} {op.ToUpperInvariant()} @{name}" });
            index++;
        }

        string? orderBy = null;
        // A blank OrderBy means no ORDER BY at all, but any non-blank value must be an allowed
        // column.
        if (!string.IsNullOrWhiteSpace(plan.OrderBy))
        {
            orderBy = Column(plan.OrderBy);
            if (orderBy is null)
            {
                error = "El orden pedido no es una columna permitida.";
                return false;
            }
        }

        var maxRows = _settings.AiSqlMaxRows > 0 ? _settings.AiSqlMaxRows : DefaultLimit;
        // With the default cap of 50, a plan limit of 500 becomes 50, a limit of 0 or below
        // becomes 1, and a missing limit becomes 50, or AiSqlMaxRows if that is smaller.
        limit = Math.Clamp(plan.Limit ?? DefaultLimit, 1, maxRows);

        // Table and column names come from the schema arrays, not from the plan's raw strings.
        var sb = new StringBuilder("SELECT ").Append(string.Join(", ", columns)).Append(" FROM ").Append(table);
        // La gramática SafeSql no tiene paréntesis y AND liga más que OR: cada alternativa de
        // artículo o marca se reparte sobre las demás condiciones.
        if (where.Count > 0)
            sb.Append(" WHERE ").Append(string.Join(" OR ", where.Aggregate(
                new[] { string.Empty }.AsEnumerable(),
                (terms, options) => terms.SelectMany(t => options.Select(o => t.Length == 0 ? o : t + " AND " + o)))));
        // The sort direction is always written out, ASC unless the plan asks for descending.
        if (orderBy != null)
            sb.Append(" ORDER BY ").Append(orderBy).Append(plan.OrderDescending ? " DESC" : " ASC");
        // LIMIT is always appended, which the HasLimit check in ExecutePlanAsync depends on.
        sb.Append(" LIMIT ").Append(limit.ToString(CultureInfo.InvariantCulture));
        sql = sb.ToString();
        return true;
    }
}
