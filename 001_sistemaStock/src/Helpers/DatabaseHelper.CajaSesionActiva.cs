using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
{
    /// <summary>
    /// Returns the most recently opened cash session in state "Abierta" that also passes
    /// IsCashSessionOpenNow at the current UTC time, or null when there is none. Branch and
    /// terminal are optional filters.
    /// </summary>
    public async Task<CajaSesion?> GetCajaSesionActivaAsync(
    int usuarioId,
    int? sucursalId = null,
    string? terminalId = null,
    CancellationToken cancellationToken = default)
{
    // A non-positive user id returns null before any database setup or query runs.
    if (usuarioId <= 0)
        return null;

    // One stopwatch runs for the whole call, so setupMs, schemaMs and queryMs are cumulative
    // snapshots. The slow log subtracts them into phases, e.g. 40, 55 and 300 become SetupMs 40,
    // SchemaMs 15 and QueryMs 245.
    var swTotal = System.Diagnostics.Stopwatch.StartNew();

    await EnsureDatabaseSetupAsync(cancellationToken);

    var setupMs = swTotal.ElapsedMilliseconds;

    await EnsureCajaSchemaAsync(cancellationToken);

    var schemaMs = swTotal.ElapsedMilliseconds;

    var sql = @"
                SELECT cs.Id, cs.UsuarioId, COALESCE(u.Username, '') AS UsuarioNombre, cs.SucursalId,
                       COALESCE(cs.SucursalNombre, '') AS SucursalNombre, COALESCE(cs.TerminalId, '') AS TerminalId,
                       COALESCE(cs.TerminalNombre, '') AS TerminalNombre, cs.Estado, cs.FechaApertura, cs.FechaCierre,
                       cs.MontoApertura, cs.MontoEsperadoCierre, cs.MontoContadoCierre, cs.DiferenciaCierre,
                       cs.ObservacionApertura, cs.ObservacionCierre
                 FROM CajaSesiones cs
                 LEFT JOIN Usuarios u ON u.Id = cs.UsuarioId
                 WHERE cs.Estado = @Estado";

    // Filter clauses are appended only when their values are present, so a null SucursalId or
    // TerminalId in the parameter object is simply unused.
    if (sucursalId.HasValue)
    {
        sql += " AND cs.SucursalId = @SucursalId";
    }

    // A blank or whitespace terminal means no terminal filter. Otherwise the trimmed value is both
    // the filter and the logged value, so " T1 " matches "T1".
    var terminalIdNormalizado = string.IsNullOrWhiteSpace(terminalId) ? null : terminalId.Trim();

    if (terminalIdNormalizado is not null)
    {
        sql += " AND cs.TerminalId = @TerminalId";
    }

    // Newest first, so FirstOrDefault below picks the latest opening that passes the open check.
    sql += " ORDER BY cs.FechaApertura DESC;";

    var sesiones = await QueryReadAsync<CajaSesion>(
            sql,
            new
            {
                UsuarioId = usuarioId,
                SucursalId = sucursalId,
                TerminalId = terminalIdNormalizado,
                Estado = "Abierta"
            },
            cancellationToken,
            nameof(GetCajaSesionActivaAsync));

    var queryMs = swTotal.ElapsedMilliseconds;

    // Dates are normalized before the open check, which receives each session with these adjusted
    // values.
    foreach (var s in sesiones)
    {
        s.FechaApertura = NormalizeCajaDateForDisplay(s.FechaApertura);
        s.FechaCierre = NormalizeCajaDateForDisplay(s.FechaCierre);
    }

    var ahoraUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow);
    // The state column alone is not decisive: each row must also pass IsCashSessionOpenNow, and if
    // every row fails the result is null.
    var sesionActiva = sesiones.FirstOrDefault(s => IsCashSessionOpenNow(s, ahoraUtc));

    // The slow-call warning is written only for the MySql engine when total time reaches the
    // threshold. The entity id is null when no session was found.
    if (_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase) &&
        swTotal.ElapsedMilliseconds >= SlowDbFileLogThresholdMs)
    {
        AppLog.Advertencia(
            nameof(DatabaseHelper),
            "GetCajaSesionActivaSlow",
            "Chequeo de sesion activa de caja lento en MySQL.",
            "LENTO",
            entidad: "CajaSesion",
            entidadId: sesionActiva?.Id.ToString(CultureInfo.InvariantCulture),
            duracionMs: swTotal.ElapsedMilliseconds,
            extra: new Dictionary<string, string?>
            {
                ["Target"] = GetDatabaseTargetLabel(),
                ["SetupMs"] = setupMs.ToString(CultureInfo.InvariantCulture),
                ["SchemaMs"] = (schemaMs - setupMs).ToString(CultureInfo.InvariantCulture),
                ["QueryMs"] = (queryMs - schemaMs).ToString(CultureInfo.InvariantCulture),
                ["UsuarioId"] = usuarioId.ToString(CultureInfo.InvariantCulture),
                ["SucursalId"] = sucursalId?.ToString(CultureInfo.InvariantCulture),
                ["TerminalId"] = terminalIdNormalizado,
                ["SesionEncontrada"] = sesionActiva is not null ? "SI" : "NO"
            });
    }

    return sesionActiva;
}
}
}
