/*
 * Builds snapshots of a note's printable data and stores them as indented JSON at a path derived
 * from the PDF path by NotaPdfFileHelper. CreateFiscalSnapshot fills the AFIP fields from the
 * request and response. CreateNoFiscalSnapshot leaves the comprobante number and CAE null.
 * SaveSnapshotAsync writes to the current location and then removes any legacy copy.
 * TryLoadSnapshot searches the current, legacy and compatible isolated locations in that order,
 * and moves a snapshot found elsewhere to the current path. Except for SerializeSnapshot on null
 * input, file and JSON failures are logged and reported as false or null instead of thrown.
 */
using System.Linq;
using System.Text.Json;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

public static class NotaPdfStorageHelper
{
    /// <summary>
    /// Shared by every read and write here, so saved and loaded files agree on format;
    /// case-insensitive property matching lets stored files bind even if property casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Unlike the other members, this throws on a null snapshot instead of logging and returning.
    /// </summary>
    public static string SerializeSnapshot(NotaPdfSnapshot snapshot)
    {
        if (snapshot is null)
            throw new ArgumentNullException(nameof(snapshot));

        return JsonSerializer.Serialize(snapshot, JsonOptions);
    }

    /// <summary>
    /// Returns null for null or blank text, for the JSON literal null, and for any parse failure;
    /// only the exception type name is logged, not the text.
    /// </summary>
    public static NotaPdfSnapshot? DeserializeSnapshot(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            return JsonSerializer.Deserialize<NotaPdfSnapshot>(json!, JsonOptions);
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Notas", "SnapshotDeserialize", "No se pudo deserializar el snapshot de una nota.", "FALLA", extra: new Dictionary<string, string>
            {
                ["ExceptionType"] = ex.GetType().Name
            });
            return null;
        }
    }

    /// <summary>
    /// Fiscal variant: it needs the AFIP response because the comprobante number, CAE, CAE expiry
    /// and result come from it.
    /// </summary>
    public static NotaPdfSnapshot CreateFiscalSnapshot(
        IEnumerable<VentaItem> items,
        NotaPdfMetadata metadata,
        AfipFacturaRequest request,
        AfipFacturaResponse respuesta,
        string numeroInterno,
        string nombreReceptor,
        int? docTipo,
        long? docNro,
        int? condicionIva,
        string domicilioReceptor,
        DateTime fechaEmision,
        decimal total,
        bool importesEnMonedaDestino,
        string? metodoPago = null,
        decimal descuentoGlobal = 0,
        decimal recargoGlobal = 0,
        IConfirmarVentaData? datosEmisor = null)
    {
        // Letra falls back to the letter derived from the AFIP code when metadata has none. A
        // non-positive rate such as 0 or -5 becomes 1. VtoCae is formatted as yyyyMMdd, or left
        // null when absent. A blank Resultado becomes "Emitida".
        var context = new NotaPdfSnapshotContext(
            EsFiscal: true,
            TipoComprobanteAfip: request.TipoComprobanteAfip,
            PuntoVenta: request.PuntoVenta,
            NumeroComprobante: respuesta.NumeroCbteGenerado,
            NumeroInterno: numeroInterno,
            Letra: string.IsNullOrWhiteSpace(metadata.Letra)
                ? AfipNotaHelper.ObtenerLetraDesdeCodigo(request.TipoComprobanteAfip)
                : metadata.Letra,
            TipoNota: metadata.TipoNota,
            Total: total,
            MonedaId: NormalizarMoneda(request.MonedaId),
            Cotizacion: request.CotizacionMoneda <= 0 ? 1m : request.CotizacionMoneda,
            ImportesEnMonedaDestino: importesEnMonedaDestino,
            FechaEmision: fechaEmision,
            Cae: respuesta.Cae,
            VencimientoCae: respuesta.VtoCae?.ToString("yyyyMMdd"),
            Estado: string.IsNullOrWhiteSpace(respuesta.Resultado) ? "Emitida" : respuesta.Resultado,
            DocTipoReceptor: docTipo,
            DocNroReceptor: docNro,
            NombreReceptor: nombreReceptor,
            CondicionIvaReceptor: condicionIva,
            DomicilioReceptor: domicilioReceptor,
            MetodoPago: metodoPago,
            DescuentoGlobal: descuentoGlobal,
            RecargoGlobal: recargoGlobal,
            EmisorRazonSocial: datosEmisor?.EmisorRazonSocial,
            EmisorDomicilio: datosEmisor?.EmisorDomicilio,
            EmisorCondicionIva: datosEmisor?.EmisorCondicionIva,
            EmisorBusinessName: datosEmisor?.EmisorBusinessName,
            EmisorBusinessAddress: datosEmisor?.EmisorBusinessAddress,
            EmisorIngresosBrutos: datosEmisor?.EmisorIngresosBrutos,
            EmisorProvincia: datosEmisor?.EmisorProvincia,
            EmisorCuit: datosEmisor?.EmisorCuit,
            EmisorFechaInicioActividades: datosEmisor?.EmisorFechaInicioActividades ?? (DateTime?)null);

        return NotaPdfSnapshot.Create(context, ConvertToSnapshotItems(items), metadata);
    }

    /// <summary>
    /// Non-fiscal variant: there is no AFIP response, so comprobante number, CAE and expiry stay
    /// null and Estado is always "Emitida". Letra is taken from metadata as is, even when blank,
    /// with no fallback from the AFIP code.
    /// </summary>
    public static NotaPdfSnapshot CreateNoFiscalSnapshot(
        IEnumerable<VentaItem> items,
        NotaPdfMetadata metadata,
        AfipFacturaRequest request,
        string numeroInterno,
        string nombreReceptor,
        int? docTipo,
        long? docNro,
        int? condicionIva,
        string domicilioReceptor,
        DateTime fechaEmision,
        decimal total,
        bool importesEnMonedaDestino,
        string? metodoPago = null,
        decimal descuentoGlobal = 0,
        decimal recargoGlobal = 0,
        IConfirmarVentaData? datosEmisor = null)
    {
        // The request is still read for comprobante type, point of sale, currency and rate. Those
        // are normalised the same way as in the fiscal variant.
        var context = new NotaPdfSnapshotContext(
            EsFiscal: false,
            TipoComprobanteAfip: request.TipoComprobanteAfip,
            PuntoVenta: request.PuntoVenta,
            NumeroComprobante: null,
            NumeroInterno: numeroInterno,
            Letra: metadata.Letra,
            TipoNota: metadata.TipoNota,
            Total: total,
            MonedaId: NormalizarMoneda(request.MonedaId),
            Cotizacion: request.CotizacionMoneda <= 0 ? 1m : request.CotizacionMoneda,
            ImportesEnMonedaDestino: importesEnMonedaDestino,
            FechaEmision: fechaEmision,
            Cae: null,
            VencimientoCae: null,
            Estado: "Emitida",
            DocTipoReceptor: docTipo,
            DocNroReceptor: docNro,
            NombreReceptor: nombreReceptor,
            CondicionIvaReceptor: condicionIva,
            DomicilioReceptor: domicilioReceptor,
            MetodoPago: metodoPago,
            DescuentoGlobal: descuentoGlobal,
            RecargoGlobal: recargoGlobal,
            EmisorRazonSocial: datosEmisor?.EmisorRazonSocial,
            EmisorDomicilio: datosEmisor?.EmisorDomicilio,
            EmisorCondicionIva: datosEmisor?.EmisorCondicionIva,
            EmisorBusinessName: datosEmisor?.EmisorBusinessName,
            EmisorBusinessAddress: datosEmisor?.EmisorBusinessAddress,
            EmisorIngresosBrutos: datosEmisor?.EmisorIngresosBrutos,
            EmisorProvincia: datosEmisor?.EmisorProvincia,
            EmisorCuit: datosEmisor?.EmisorCuit,
            EmisorFechaInicioActividades: datosEmisor?.EmisorFechaInicioActividades);

        return NotaPdfSnapshot.Create(context, ConvertToSnapshotItems(items), metadata);
    }

    /// <summary>
    /// Errors, including cancellation, are logged and swallowed, so callers cannot tell whether the
    /// snapshot was written.
    /// </summary>
    public static async Task SaveSnapshotAsync(string pdfPath, NotaPdfSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        try
        {
            var parts = NotaPdfFileHelper.Parse(pdfPath);
            var targetSnapshotPath = NotaPdfFileHelper.GetSnapshotPath(parts);
            var directory = Path.GetDirectoryName(targetSnapshotPath);

            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // FileMode.Create truncates an existing snapshot. FileShare.Read lets TryLoadSnapshot
            // open the file during the write, in which case it may see partial JSON and report
            // false.
            await using (var stream = new FileStream(targetSnapshotPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                await JsonSerializer.SerializeAsync(stream, snapshot, JsonOptions, cancellationToken);
            }

            // The legacy copy is only deleted after the new file has been written and closed. A
            // failed write jumps to the catch first, so the legacy copy survives.
            var legacySnapshotPath = NotaPdfFileHelper.GetLegacySnapshotPath(parts);
            // The case-insensitive comparison stops the freshly written file from being deleted
            // when both paths name it with different casing.
            if (!string.Equals(targetSnapshotPath, legacySnapshotPath, StringComparison.OrdinalIgnoreCase) && File.Exists(legacySnapshotPath))
                TryDeleteLegacySnapshot(legacySnapshotPath);
        }
        catch (Exception ex)
        {
            AppLog.Error("Notas", "SnapshotSave", "No se pudo guardar el snapshot de una nota.", ex);
        }
    }

    /// <summary>
    /// The first readable snapshot wins. One found at the legacy or an isolated location is copied
    /// to the current path, and the source is deleted. A failed migration does not change the
    /// result.
    /// </summary>
    public static bool TryLoadSnapshot(string pdfPath, out NotaPdfSnapshot? snapshot)
    {
        snapshot = null;

        try
        {
            var parts = NotaPdfFileHelper.Parse(pdfPath);
            var snapshotPath = NotaPdfFileHelper.GetSnapshotPath(parts);

            if (TryDeserializeSnapshot(snapshotPath, out snapshot))
                return true;

            var legacySnapshotPath = NotaPdfFileHelper.GetLegacySnapshotPath(parts);
            // Skipped when the legacy path equals the current one, since that file was just tried.
            if (!string.Equals(snapshotPath, legacySnapshotPath, StringComparison.OrdinalIgnoreCase) &&
                TryDeserializeSnapshot(legacySnapshotPath, out snapshot))
            {
                TryMigrateSnapshot(legacySnapshotPath, snapshotPath);
                return true;
            }

            // Candidates are tried in enumeration order. Missing or unreadable ones are skipped
            // after TryDeserializeSnapshot logs them.
            foreach (var candidatePath in NotaPdfFileHelper.EnumerateCompatibleIsolatedSnapshots(parts))
            {
                if (!TryDeserializeSnapshot(candidatePath, out snapshot))
                    continue;

                // A candidate that is already the current path is not migrated, because copying it
                // onto itself and then deleting it would remove the only copy.
                if (!string.Equals(candidatePath, snapshotPath, StringComparison.OrdinalIgnoreCase))
                    TryMigrateSnapshot(candidatePath, snapshotPath);

                return true;
            }

            snapshot = null;
            return false;
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Notas", "SnapshotLoad", "No se pudo cargar el snapshot de una nota.", "FALLA", extra: new Dictionary<string, string>
            {
                ["ExceptionType"] = ex.GetType().Name
            });
            snapshot = null;
            return false;
        }
    }

    /// <summary>
    /// Returns false for a blank path, a missing file, the JSON literal null, or any read or parse
    /// error. FileShare.ReadWrite lets the file be opened while a save holds it for writing.
    /// </summary>
    private static bool TryDeserializeSnapshot(string? path, out NotaPdfSnapshot? snapshot)
    {
        snapshot = null;

        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            snapshot = JsonSerializer.Deserialize<NotaPdfSnapshot>(stream, JsonOptions);
            return snapshot is not null;
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Notas", "SnapshotDeserialize", "No se pudo leer un snapshot de nota almacenado.", "FALLA", extra: new Dictionary<string, string>
            {
                ["ExceptionType"] = ex.GetType().Name
            });
            snapshot = null;
            return false;
        }
    }

    /// <summary>
    /// The copy overwrites any existing target. The source is deleted only if the copy succeeded.
    /// If the delete fails, both files remain, and later loads still find the current path first.
    /// </summary>
    private static void TryMigrateSnapshot(string legacyPath, string newPath)
    {
        try
        {
            var directory = Path.GetDirectoryName(newPath);
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            File.Copy(legacyPath, newPath, overwrite: true);

            TryDeleteLegacySnapshot(legacyPath);
        }
        catch (Exception ex)
        {
            // Si no se puede migrar, seguimos usando el legacy sin romper la abertura de la nota.
            AppLog.Advertencia("Notas", "SnapshotMigration", "No se pudo migrar un snapshot de nota al formato actual.", "FALLA", extra: new Dictionary<string, string>
            {
                ["ExceptionType"] = ex.GetType().Name
            });
        }
    }

    /// <summary>
    /// Failure here is logged with status "PENDIENTE" rather than "FALLA": the snapshot itself is
    /// already saved, and only the old file is left behind.
    /// </summary>
    private static void TryDeleteLegacySnapshot(string legacyPath)
    {
        try
        {
            if (File.Exists(legacyPath))
                File.Delete(legacyPath);
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Notas", "SnapshotLegacyCleanup", "No se pudo eliminar un snapshot legacy de nota.", "PENDIENTE", extra: new Dictionary<string, string>
            {
                ["ExceptionType"] = ex.GetType().Name
            });
        }
    }

    /// <summary>
    /// Reverse mapping used when rebuilding a note from a snapshot. The description lands in
    /// Articulo, and VentaItem members not set here keep their defaults.
    /// </summary>
    public static IReadOnlyList<VentaItem> ConvertToVentaItems(NotaPdfSnapshot snapshot)
    {
        var list = new List<VentaItem>(snapshot.Items.Count);
        foreach (var item in snapshot.Items)
        {
            list.Add(new VentaItem
            {
                Articulo = item.Descripcion,
                PrecioVenta = item.PrecioUnitario,
                Cantidad = item.Cantidad,
                AlicuotaIva = item.AlicuotaIva
            });
        }

        return list;
    }

    /// <summary>
    /// Articulo is preferred and Descripcion is used when it is blank. Together with
    /// ConvertToVentaItems, a round trip always ends with the text in Articulo.
    /// </summary>
    private static IReadOnlyList<NotaPdfSnapshotItem> ConvertToSnapshotItems(IEnumerable<VentaItem> items)
    {
        var list = new List<NotaPdfSnapshotItem>();

        foreach (var item in items)
        {
            var descripcion = string.IsNullOrWhiteSpace(item.Articulo) ? item.Descripcion : item.Articulo;
            list.Add(new NotaPdfSnapshotItem(descripcion, item.Cantidad, item.PrecioVenta, item.AlicuotaIva));
        }

        return list;
    }

    /// <summary>
    /// Blank or null becomes "PES"; otherwise the code is trimmed and upper-cased, for example "
    /// dol " becomes "DOL".
    /// </summary>
    private static string NormalizarMoneda(string? moneda)
    {
        return string.IsNullOrWhiteSpace(moneda) ? "PES" : moneda!.Trim().ToUpperInvariant();
    }
}
