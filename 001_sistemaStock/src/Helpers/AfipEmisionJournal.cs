using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers;

/// <summary>
/// Bitácora durable de cada CAE que ARCA ya autorizó (P-02).
///
/// Cierra la única ventana con riesgo de duplicación de la emisión: si
/// <c>InformarComprobante</c> responde aprobado y después, antes de confirmar en la base, la
/// aplicación se cierra —corte de luz, reinicio de Windows, cierre forzado—, el comprobante queda
/// emitido en ARCA pero PRIRATO no guarda nada. El número reservado se perdería y, al reintentar,
/// se emitiría un segundo comprobante para la misma venta: demostrablemente en doble.
///
/// Por eso el CAE se registra acá, en un archivo propio, apenas ARCA lo confirma —antes de tocar la
/// base— y se borra recién cuando la persistencia está hecha.
/// Si la base falla, el archivo queda y <see cref="ReconciliarAsync"/> lo revisa en el próximo
/// ciclo de fondo sin tener que volver a emitir nada.
///
/// Un archivo por comprobante, con nombre determinístico (ambiente, CUIT, tipo, punto de venta y
/// número): dos registros del mismo número no se duplican. La escritura es atómica (archivo
/// temporal + <c>File.Move</c> con reemplazo), así una caída en medio de la escritura no deja un
/// archivo parcial: queda el anterior o ninguno. Un archivo que igual no se pueda leer se omite
/// dejándolo en disco: jamás se reclama a ARCA un número por un archivo ilegible.
///
/// La reconciliación busca el comprobante en la base por tipo, punto de venta y número, no por un
/// identificador de fila.
/// </summary>
internal sealed class AfipEmisionJournal
{
    /// <summary>
    /// Margen en el que NO se toca un registro: puede ser un CAE acabado de obtener que la propia
    /// emisión está por guardar en la base y borrar a mitad de camino. Recién pasado este margen se
    /// puede afirmar que no hubo proceso vivo cerrándolo.
    /// </summary>
    internal static readonly TimeSpan Gracia = TimeSpan.FromMinutes(2);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    private static readonly Lazy<AfipEmisionJournal> DefaultInstance = new(
        () => new AfipEmisionJournal(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalraFen", "PRIRATO", "afip-autorizados")));

    private readonly string _directory;

    internal AfipEmisionJournal(string directory)
    {
        _directory = directory;
    }

    internal static AfipEmisionJournal Default => DefaultInstance.Value;

    private string RutaDe(long cuit, bool produccion, int tipo, int pto, long numero)
        => Path.Combine(_directory, $"{(produccion ? "prod" : "homo")}-{cuit}-{tipo}-{pto}-{numero}.json");

    /// <summary>
    /// Registra el CAE antes de que nada mire la base. Devuelve <c>false</c> si no pudo escribir:
    /// el llamador NO debe seguir, porque emitir sin bitácora reabre la ventana de duplicación.
    /// </summary>
    internal bool TryRegistrar(AfipEmisionJournalEntry entry)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            var destino = RutaDe(entry.Cuit, entry.Produccion, entry.TipoCbte, entry.PuntoVenta, entry.Numero);
            // A unique temporary name per write means two concurrent registrations of the same
            // number never write into the same temporary file.
            var temporal = destino + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporal, JsonSerializer.Serialize(entry, JsonOptions));
            // The move with overwrite replaces any earlier file for the same voucher in one step.
            // Registering the same number twice leaves a single file.
            File.Move(temporal, destino, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("AFIP", "JournalRegistrar",
                "No se pudo registrar el CAE autorizado antes de guardar el comprobante.",
                "FALLA", extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
            // Any failure, including creating the directory, ends up here. The caller must treat
            // false as "do not continue".
            return false;
        }
    }

    /// <summary>
    /// El comprobante quedó guardado: el registro ya no se necesita. Un borrado que falla no es
    /// grave —la reconciliación lo vuelve a encontrar en la base y lo cierra sola—, así que solo
    /// queda registrado.
    /// </summary>
    internal void MarcarPersistida(long cuit, bool produccion, int tipo, int pto, long numero)
    {
        try
        {
            var ruta = RutaDe(cuit, produccion, tipo, pto, numero);
            // A missing file is not an error, so closing an already closed entry does nothing.
            if (File.Exists(ruta))
                File.Delete(ruta);
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("AFIP", "JournalCerrar",
                "No se pudo cerrar el registro de un CAE ya guardado.",
                "FALLA", extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
        }
    }

    /// <summary>
    /// Todos los CAE de este CUIT y ambiente que siguen sin cerrarse, del más viejo al más nuevo.
    /// Un archivo que no se pueda leer se omite, pero no se borra: jamás se reclama a ARCA un
    /// número por un archivo que nadie pudo interpretar.
    /// </summary>
    internal IReadOnlyList<AfipEmisionJournalEntry> Listar(long cuit, bool produccion)
    {
        var entradas = new List<AfipEmisionJournalEntry>();
        try
        {
            if (!Directory.Exists(_directory))
                return entradas;
            // The prefix includes the trailing dash so that one CUIT does not match another CUIT
            // that starts with the same digits.
            var prefijo = (produccion ? "prod" : "homo") + "-" + cuit + "-";
            foreach (var archivo in Directory.EnumerateFiles(_directory, prefijo + "*.json"))
            {
                try
                {
                    var entrada = JsonSerializer.Deserialize<AfipEmisionJournalEntry>(File.ReadAllText(archivo), JsonOptions);
                    // The CUIT and environment are checked again against the file contents, so a
                    // renamed or misplaced file is not attributed to this issuer.
                    if (entrada is not null && entrada.Cuit == cuit && entrada.Produccion == produccion)
                        entradas.Add(entrada);
                }
                catch (Exception ex) when (ex is JsonException or IOException)
                {
                    AppLog.Advertencia("AFIP", "JournalLeer",
                        "Un registro de CAE autorizado no se pudo leer; se conserva el archivo.",
                        "FALLA", extra: new Dictionary<string, string> { ["Archivo"] = Path.GetFileName(archivo) });
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("AFIP", "JournalListar",
                "No se pudo listar el registro de CAE autorizados.",
                "FALLA", extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
        }
        // When the listing fails partway, the entries read so far are still returned, ordered
        // oldest first.
        return entradas.OrderBy(e => e.RegistradoUtc).ToList();
    }

    /// <summary>
    /// Revisa cada CAE pendiente de este CUIT y ambiente: el que ya está en la base se cierra y el
    /// que no, se devuelve como sin registrar para avisar al operador. No toca el registro reciente
    /// (<see cref="Gracia"/>), y si la base no responde lo deja para el próximo ciclo.
    /// </summary>
    internal async Task<AfipEmisionJournalReconciliacion> ReconciliarAsync(
        IDatabaseHelper db, long cuit, bool produccion, DateTime ahoraUtc,
        CancellationToken ct = default)
    {
        var cerradas = new List<AfipEmisionJournalEntry>();
        var sinRegistrar = new List<AfipEmisionJournalEntry>();
        foreach (var entry in Listar(cuit, produccion))
        {
            if (ct.IsCancellationRequested)
                break;
            // Entries younger than Gracia are skipped, not closed: the emission that wrote them
            // may still be saving and deleting them. Example: registered at 10:00:00 and checked
            // at 10:01:30, the entry is left for a later cycle.
            if (ahoraUtc - entry.RegistradoUtc < Gracia)
                continue;
            bool existe;
            try
            {
                existe = await ExisteEnBaseAsync(db, entry, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller instead of being logged as a database
                // failure, so the background cycle stops rather than moving on to the next entry.
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AFIP", "JournalReconciliar",
                    "No se pudo comprobar en la base un CAE autorizado; se reintenta en el próximo ciclo.",
                    "OMITIDO", extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                // A database error leaves the file on disk and moves to the next entry. It is
                // never reported as unregistered, because that would tell the operator to look for
                // a voucher that may already be saved.
                continue;
            }
            if (existe)
            {
                // Closing reuses MarcarPersistida, so a failed delete here is only logged and the
                // entry reappears next cycle, where it is found in the base again.
                MarcarPersistida(entry.Cuit, entry.Produccion, entry.TipoCbte, entry.PuntoVenta, entry.Numero);
                cerradas.Add(entry);
            }
            else
            {
                // Entries past the grace period that the base does not have are returned but kept
                // on disk, so every later cycle reports them again until a row appears.
                sinRegistrar.Add(entry);
            }
        }
        return new AfipEmisionJournalReconciliacion(cerradas, sinRegistrar);
    }

    private static async Task<bool> ExisteEnBaseAsync(IDatabaseHelper db, AfipEmisionJournalEntry entry, CancellationToken ct)
    {
        // Entries whose Origen is "Nota" (compared case-insensitively) are looked up in NotasAfip.
        // Every other origin, including null, is looked up as a sale.
        if (string.Equals(entry.Origen, "Nota", StringComparison.OrdinalIgnoreCase))
        {
            var notas = await db.QueryAsync<long>(
                "SELECT Id FROM NotasAfip WHERE TipoCbte=@Tipo AND PuntoVenta=@Pto AND NumeroComprobante=@Nro LIMIT 1;",
                new { Tipo = entry.TipoCbte, Pto = entry.PuntoVenta, Nro = entry.Numero }, ct);
            return notas.Count > 0;
        }
        var venta = await db.GetVentaIdPorAfipAsync(entry.TipoCbte, entry.PuntoVenta, entry.Numero, ct);
        return venta.HasValue;
    }

    /// <summary>
    /// Texto breve para avisar al operador: nombra los primeros comprobantes —si no, no hay cómo
    /// buscarlos en ARCA— y recuerda que esas ventas no se facturan de nuevo sin revisarlas, porque
    /// eso es la doble factura.
    /// </summary>
    internal static string ConstruirAvisoSinRegistrar(IReadOnlyList<AfipEmisionJournalEntry> entradas)
    {
        // Only the first three are named. Example: 5 entries give three descriptions and " (y 2
        // más)".
        var detalle = string.Join(" | ", entradas.Take(3).Select(e => e.DescripcionCorta));
        var resto = entradas.Count > 3 ? $" (y {entradas.Count - 3} más)" : string.Empty;
        return $"ARCA autorizó {entradas.Count} comprobante(s) que no quedaron registrados en PRIRATO: {detalle}{resto}. " +
               "No vuelvas a facturar esas ventas sin revisarlas: buscá el comprobante en ARCA y registrá la venta.";
    }
}
