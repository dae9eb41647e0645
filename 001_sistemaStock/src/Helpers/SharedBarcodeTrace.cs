/*
 * Logs the earlier values of product rows that a save changed through a shared barcode. A caller
 * marks which kinds of change spread and to which ids, reads the rows before the update with one
 * of the capture methods, then calls Flush to write a single info entry. Flags, ids and snapshots
 * build up across calls on one instance and are never cleared. Capture swallows every error except
 * cancellation, and Flush and WriteLine swallow all errors, so the trace does not stop the save.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;

namespace sistemaStock.Helpers;

/// <summary>
/// Los UPDATE masivos que comparten código de barras cambian filas que el usuario no tocó.
/// Se registra el valor ANTERIOR de cada fila afectada antes del cambio para poder saber
/// de dónde vino cada dato después.
/// </summary>
internal sealed class SharedBarcodeTrace
{
    /// <summary>
    /// Caps how many rows are spelled out in the detail, while FilasAfectadas still reports the
    /// full count: 35 affected rows with 35 snapshots log FilasAfectadas=35 and FilasDetalladas=20.
    /// </summary>
    internal const int MaxDetailRows = 20;
    /// <summary>
    /// Aliases must match SharedRowSnapshot property names for Dapper to map them. ImagenUrl itself
    /// is never read, only reduced to a 1/0 flag, where null or empty gives 0.
    /// </summary>
    internal const string SnapshotColumns = "Id, Articulo, Marca, Categoria, PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5, ImagenPath, CASE WHEN COALESCE(ImagenUrl, '') <> '' THEN 1 ELSE 0 END AS TieneImagenUrl";

    /// <summary>
    /// TryAdd keeps the first snapshot per id, so a second capture in the same trace cannot
    /// overwrite the earlier value with one read after an update.
    /// </summary>
    private readonly Dictionary<int, SharedRowSnapshot> _before = new();
    /// <summary>
    /// Union of marked and captured ids. Ids marked but never captured still count toward
    /// FilasAfectadas, but they have no detail entry.
    /// </summary>
    private readonly HashSet<int> _affected = new();
    private bool _datos;
    private bool _soloPrecios;
    private bool _imagen;
    private bool _imagenQuitada;

    /// <summary>
    /// Gancho de pruebas: se ejecuta dentro del Flush y un lanzamiento cae ADENTRO del catch
    /// del trace, que es el costado que tiene que ser inocuo. Sólo lo toca el código de test.
    /// </summary>
    internal static Action? FaultForTests { get; set; }

    /// <summary>
    /// A price-only change sets its own flag. If a full data change is also marked, Flush reports
    /// only "datos".
    /// </summary>
    internal void MarkDatos(IEnumerable<int> ids, bool soloPrecios)
    {
        foreach (var id in ids) _affected.Add(id);
        if (soloPrecios) _soloPrecios = true;
        else _datos = true;
    }

    internal void MarkImagen(IEnumerable<int> ids, bool quitada)
    {
        foreach (var id in ids) _affected.Add(id);
        if (quitada) _imagenQuitada = true;
        else _imagen = true;
    }

    /// <summary>
    /// The query runs on the caller's connection and transaction, so it must run before the UPDATE
    /// to read prior values, and it must return the SnapshotColumns shape.
    /// </summary>
    internal async Task CaptureBeforeAsync(
        DbConnection connection,
        DbTransaction? transaction,
        string sql,
        object? parameters,
        CancellationToken cancellationToken)
    {
        try
        {
            foreach (var row in await connection.QueryAsync<SharedRowSnapshot>(
                         new CommandDefinition(sql, parameters, transaction, cancellationToken: cancellationToken)))
            {
                _before.TryAdd(row.Id, row);
                _affected.Add(row.Id);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that a cancelled save stops instead of going on with an
            // empty trace.
            throw;
        }
        catch (Exception)
        {
            // La lectura del estado anterior es trace puro: si no se puede, el guardado no
            // se bloquea por el registro.
        }
    }

    internal Task CaptureBeforeByIdsAsync(DbConnection connection, DbTransaction? transaction, IReadOnlyCollection<int> ids, CancellationToken cancellationToken)
    {
        return CaptureBeforeAsync(
            connection,
            transaction,
            "SELECT " + SnapshotColumns + " FROM Productos WHERE Id IN @Ids ORDER BY Id",
            new { Ids = ids.ToList() },
            cancellationToken);
    }

    /// <summary>
    /// Returns with no log when no id is affected or no change kind is marked.
    /// </summary>
    internal void Flush(int productoId, string codigoBarra)
    {
        try
        {
            if (_affected.Count == 0 || (!_datos && !_soloPrecios && !_imagen && !_imagenQuitada))
                return;

            FaultForTests?.Invoke();

            var propagados = new List<string>();
            if (_datos) propagados.Add("datos");
            // Example: with _datos, _soloPrecios and _imagen all set, Propagado is "datos +
            // imagen" and the image fields are included.
            if (_soloPrecios && !_datos) propagados.Add("precios");
            if (_imagen) propagados.Add("imagen");
            if (_imagenQuitada) propagados.Add("imagen quitada");

            // Sorts the detail by ascending id and leaves out affected ids that have no captured
            // snapshot.
            var snapshots = _affected.OrderBy(id => id).Where(id => _before.ContainsKey(id)).Select(id => _before[id]).ToList();
            WriteLine(productoId, codigoBarra, string.Join(" + ", propagados), _affected.Count, snapshots, _imagen || _imagenQuitada);
        }
        catch (Exception)
        {
            // El registro no debe tumbar el guardado del producto.
        }
    }

    /// <summary>
    /// Escribe en el log los valores anteriores de las filas afectadas.
    /// </summary>
    internal static void WriteLine(int productoId, string codigoBarra, string propagated, int totalRows, IReadOnlyList<SharedRowSnapshot> before, bool includeImage)
    {
        try
        {
            var span = productoId.ToString(CultureInfo.InvariantCulture);
            // FilasDetalladas uses the same 20-row cap as the Take in BuildDetail, so the count
            // matches the bracketed entries.
            AppLog.Info("Stock", "PropagacionPorCodigo",
                "Un guardado cambió otros productos que comparten el código de barras; se registran sus valores anteriores.",
                "OK", entidad: "Producto", entidadId: span,
                extra: new Dictionary<string, string>
                {
                    ["ProductoId"] = span,
                    ["CodigoBarra"] = codigoBarra,
                    ["Propagado"] = propagated,
                    ["FilasAfectadas"] = totalRows.ToString(CultureInfo.InvariantCulture),
                    ["FilasDetalladas"] = Math.Min(before.Count, MaxDetailRows).ToString(CultureInfo.InvariantCulture),
                    ["Anteriores"] = BuildDetail(before, includeImage)
                });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Each row becomes one bracketed entry joined by spaces, for example [Id=7 Articulo="Mate" …
    /// PV1=1200.5 …].
    /// </summary>
    internal static string BuildDetail(IReadOnlyList<SharedRowSnapshot> rows, bool includeImage)
    {
        var parts = new List<string>();
        foreach (var row in rows.Take(MaxDetailRows))
        {
            var part = $"[Id={row.Id} Articulo=\"{Clean(row.Articulo)}\" Marca=\"{Clean(row.Marca)}\" Categoria=\"{Clean(row.Categoria)}\" " +
                       $"PV1={Money(row.PrecioVenta)} PV2={Money(row.PrecioVenta2)} PV3={Money(row.PrecioVenta3)} PV4={Money(row.PrecioVenta4)} PV5={Money(row.PrecioVenta5)}";
            if (includeImage)
                part += $" ImagenPath=\"{Clean(row.ImagenPath)}\" ImagenUrl={(row.TieneImagenUrl != 0 ? "si" : "no")}";
            parts.Add(part + "]");
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// "0.####" keeps at most four decimals and drops trailing zeros: 12.50 gives "12.5", 3.000
    /// gives "3", 1.23456 gives "1.2346".
    /// </summary>
    private static string Money(decimal value)
    {
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    private static string Clean(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Quotes, pipes, brackets and control characters are swapped so that no value can
            // close its quoted field or bracketed entry, or split the log line.
            builder.Append(ch == '"' ? '\'' : ch switch
            {
                '|' => '/',
                '[' => '(',
                ']' => ')',
                _ when char.IsControl(ch) => ' ',
                _ => ch
            });
        }

        var text = builder.ToString().Trim();
        // Trimmed text longer than 60 characters is cut to 57 characters plus "...", which makes
        // exactly 60. A 75-character name keeps its first 57 characters.
        return text.Length > 60 ? text[..57] + "..." : text;
    }
}

/// <summary>
/// Dapper fills this by column name from SnapshotColumns. TieneImagenUrl holds the 1/0 result of
/// the CASE expression, not the URL.
/// </summary>
internal sealed class SharedRowSnapshot
{
    public int Id { get; set; }
    public string? Articulo { get; set; }
    public string? Marca { get; set; }
    public string? Categoria { get; set; }
    public decimal PrecioVenta { get; set; }
    public decimal PrecioVenta2 { get; set; }
    public decimal PrecioVenta3 { get; set; }
    public decimal PrecioVenta4 { get; set; }
    public decimal PrecioVenta5 { get; set; }
    public string? ImagenPath { get; set; }
    public int TieneImagenUrl { get; set; }
}
