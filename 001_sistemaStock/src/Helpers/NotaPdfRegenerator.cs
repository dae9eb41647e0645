/*
 * Produces a PDF for a stored note in the requested ticket format, reusing an existing file when
 * one is already on disk and otherwise rendering it again. EnsurePdfAsync picks a target path,
 * either from the note's stored PdfPath or from a name built from the note's numbers, and
 * serializes work on that path with a per-path semaphore. It then takes item data from the first
 * usable source, in this order: the note's items in the database, a snapshot stored beside the
 * PDF, a snapshot row in the database, a rebuild from the originating sale, or a single-line
 * fallback made from the note itself. Snapshots from disk or from the database are used only after
 * identity, total and line-by-line checks pass. After rendering, the chosen snapshot is written
 * beside the PDF and to the database so later regenerations can reuse it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;
using PdfHelper = sistemaStock.Helpers.PdfHelper;

namespace sistemaStock.Helpers;

/// <summary>
/// Regenera el PDF de una nota a partir de sus datos persistidos.
/// </summary>
public static class NotaPdfRegenerator
{
    /// <summary>
    /// Holds one semaphore per destination path, with keys compared case-insensitively. Two
    /// concurrent requests for the same file wait on each other, while requests for different files
    /// proceed in parallel. Entries are created on first use by GetGenerationLock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> PdfGenerationLocks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns either a success result carrying the path of a usable PDF, with generated false when
    /// an existing file was reused, or a failure result with a Spanish message. When
    /// forceRegenerate is set, reuse is skipped and output goes to a fresh, uniquely named
    /// temporary file, so earlier copies are left alone. A null database is resolved from the
    /// application's service provider. If none is found, every database-backed step is skipped and
    /// the note's own fields are used.
    /// </summary>
    public static async Task<NotaPdfEnsureResult> EnsurePdfAsync(
        NotaAfip nota,
        PdfHelper.TicketFormato formato,
        bool forceRegenerate = false,
        IDatabaseHelper? database = null,
        CancellationToken cancellationToken = default)
    {
        // A null note fails at once, before any database or file access.
        if (nota == null)
        {
            return NotaPdfEnsureResult.Failure("No se encontró la nota en la base de datos.");
        }

        database = TryResolveDatabaseHelper(database);

        // This runs before any metadata is built, so that ReconstruirMontosAsociados later sees
        // the amounts and currencies filled in from the database for the associated vouchers.
        await CompletarImportesAsociadosAsync(nota, database, cancellationToken).ConfigureAwait(false);

        // Besides choosing the target path, this flag also decides whether the snapshot stored
        // beside the PDF is looked up later.
        var hasPdfPath = !string.IsNullOrWhiteSpace(nota.PdfPath);
        var pdfPathValido = false;
        NotaPdfFileParts parts;

        if (hasPdfPath)
        {
            try
            {
                // Only a PdfPath that parses is trusted to yield a per-format target path. When
                // parsing fails, the parts are rebuilt from the note's numbers, with no directory,
                // and the target stays null.
                parts = NotaPdfFileHelper.Parse(nota.PdfPath!);
                pdfPathValido = true;
            }
            catch (Exception)
            {
                parts = CreatePartsFallback(nota);
            }
        }
        else
        {
            // La nota no tiene PdfPath, partimos del nombre base más limpio posible.
            parts = CreatePartsFallback(nota);
        }

        // A parsed path can still lack a base name. In that case one is built from the note, so
        // every temporary path derived from these parts has a base name.
        parts = EnsurePartsHaveBase(parts, nota);

        string? objetivo = null;
        // The target is computed only for a parsed path. Otherwise it stays null, which later
        // forces a temporary destination.
        if (pdfPathValido)
        {
            try
            {
                objetivo = NotaPdfFileHelper.GetPathForFormat(parts, formato);
            }
            catch (Exception)
            {
                objetivo = null;
            }
        }

        // This is a fast path taken without the lock. A file already present in the requested
        // format is returned as is, unless regeneration is forced.
        if (!forceRegenerate && !string.IsNullOrWhiteSpace(objetivo) && File.Exists(objetivo))
        {
            return NotaPdfEnsureResult.CreateSuccess(objetivo, generated: false);
        }

        string destino;
        bool forceDeleteDestination;
        bool allowTemporaryFallback;

        // With a valid target and no force, the file is written to the target itself; it was just
        // seen to be missing, and a temporary fallback stays allowed. Otherwise the file goes to a
        // temporary path: a unique one when forced, or the standard one for these parts and this
        // format.
        if (!forceRegenerate && !string.IsNullOrWhiteSpace(objetivo))
        {
            destino = objetivo!;
            forceDeleteDestination = false;
            allowTemporaryFallback = true;
        }
        else
        {
            destino = forceRegenerate
                ? GetUniqueTemporaryPath(parts, formato)
                : NotaPdfFileHelper.GetTemporaryPath(parts, formato);
            // This flag marks the standard temporary path. It chooses which fallback is tried
            // below if preparing the destination fails.
            forceDeleteDestination = !forceRegenerate;
            allowTemporaryFallback = false;
        }

        // The lock is keyed on the destination chosen here. A fallback path picked later inside
        // the lock is still covered by this same semaphore.
        var generationLock = GetGenerationLock(destino);
        await generationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checks again while holding the lock, because another caller on the same path may
            // have produced the file while this one waited. For example, two non-forced requests
            // for the same missing temporary file: the second one finds the first one's output
            // here and returns it instead of generating it a second time.
            if (!forceRegenerate && File.Exists(destino))
            {
                return NotaPdfEnsureResult.CreateSuccess(destino, generated: false);
            }

            // Preparation creates the missing directories, and deletes an existing file when
            // asked. Its failures go through a fallback ladder instead of ending the request at
            // once.
            if (!TryPrepareDestination(destino, forceDeleteDestination, out var prepareError))
            {
                if (!allowTemporaryFallback)
                {
                    // A forced, unique destination that cannot be prepared ends the request; there
                    // is no further fallback.
                    if (!forceDeleteDestination)
                    {
                        return NotaPdfEnsureResult.Failure("No se pudo preparar la ruta del PDF: " + prepareError);
                    }

                    // The standard temporary path could not be prepared, so one retry is made with
                    // a unique name in the same directory.
                    destino = GetUniqueTemporaryPath(parts, formato);
                    if (!TryPrepareDestination(destino, forceDelete: false, out prepareError))
                    {
                        return NotaPdfEnsureResult.Failure("No se pudo preparar la ruta del PDF: " + prepareError);
                    }
                }
                else
                {
                    // The target path could not be prepared. The code falls back to the standard
                    // temporary path, clearing any stale file there, and then to a unique
                    // temporary path as a last step.
                    destino = NotaPdfFileHelper.GetTemporaryPath(parts, formato);
                    forceDeleteDestination = true;

                    if (!TryPrepareDestination(destino, forceDeleteDestination, out prepareError))
                    {
                        destino = GetUniqueTemporaryPath(parts, formato);
                        if (!TryPrepareDestination(destino, forceDelete: false, out prepareError))
                        {
                            return NotaPdfEnsureResult.Failure("No se pudo preparar la ruta del PDF: " + prepareError);
                        }
                    }
                }
            }

            // The note's items are loaded once. They serve both as the preferred data source and
            // as the reference that other snapshots are checked against. The list is null when
            // there is no database, when the note has no positive Id, or when loading fails.
            List<NotaItemDetalle>? notaItems = database != null && nota.Id > 0
                ? await TryLoadNotaItemsAsync(database, nota.Id, cancellationToken).ConfigureAwait(false)
                : null;

            NotaPdfSnapshot? snapshot = null;
            bool snapshotDesdeDisco = false;
            var snapshotSource = "SinSnapshot";

            // Non-empty note items take priority over every stored snapshot, because they are read
            // fresh from the database.
            if (notaItems is { Count: > 0 })
            {
                snapshot = TryBuildSnapshotFromNotaItems(nota, notaItems);
                if (snapshot != null)
                {
                    snapshotSource = "NotaItems";
                }
            }

            // The snapshot stored beside the PDF is tried only if the note has a PdfPath. It is
            // accepted only when it matches the note and its items.
            if (snapshot == null && hasPdfPath && NotaPdfStorageHelper.TryLoadSnapshot(nota.PdfPath, out var snapshotDisco))
            {
                if (SnapshotMatchesNotaItems(snapshotDisco, notaItems, nota, out var rechazoSnapshotDisco))
                {
                    snapshot = snapshotDisco;
                    // Records that the disk copy is already current, so it is not written back
                    // after rendering.
                    snapshotDesdeDisco = snapshot != null;
                    snapshotSource = "SnapshotDisco";
                }
                else
                {
                    LogSnapshotRejected("SnapshotDisco", nota, snapshotDisco, rechazoSnapshotDisco, notaItems, nota.PdfPath);
                }
            }

            // The database snapshot needs a positive note Id and must pass the same checks as the
            // disk snapshot.
            if (snapshot == null && database != null && nota.Id > 0)
            {
                var snapshotDb = await TryLoadSnapshotFromDatabaseAsync(database, nota.Id, cancellationToken).ConfigureAwait(false);
                if (SnapshotMatchesNotaItems(snapshotDb, notaItems, nota, out var rechazoSnapshotDb))
                {
                    snapshot = snapshotDb;
                    snapshotSource = "SnapshotDb";
                }
                else if (snapshotDb != null)
                {
                    LogSnapshotRejected("SnapshotDb", nota, snapshotDb, rechazoSnapshotDb, notaItems, null);
                }
            }

            // Rebuilds from the note's items plus the sale header. The rebuild returns null when
            // the note has no items, including when the Id is not positive.
            if (snapshot == null && database != null)
            {
                snapshot = await TryRebuildSnapshotFromVentaAsync(database, nota, cancellationToken).ConfigureAwait(false);
                if (snapshot != null)
                {
                    snapshotSource = "NotaItemsDb";
                }
            }

            // This last resort turns the note itself into a single line priced at its total.
            if (snapshot == null)
            {
                snapshot = CrearSnapshotFallback(nota);
                if (snapshot != null)
                {
                    snapshotSource = "Fallback";
                }
            }

            if (snapshot == null)
            {
                return NotaPdfEnsureResult.Failure("No se pudo reconstruir la información necesaria de la nota.");
            }

            // The snapshot lines are converted into the item type the PDF renderers expect.
            var items = NotaPdfStorageHelper.ConvertToVentaItems(snapshot).ToList();
            if (items.Count == 0)
            {
                // Garantizamos que al menos exista un ítem para evitar PDFs vacíos.
                items.Add(new VentaItem
                {
                    Articulo = string.IsNullOrWhiteSpace(nota.Motivo) ? "Nota" : nota.Motivo,
                    PrecioVenta = nota.Total,
                    Cantidad = 1,
                    AlicuotaIva = 0m
                });
            }

            // Snapshot metadata wins field by field, and the note fills any gaps.
            var metadata = ConstruirMetadata(snapshot.Metadata, nota);

            string? creadorRol = null;
            // The role of the user who created the note decides whether the seller's name is
            // printed. A failed or missing lookup leaves the role null.
            if (database != null && !string.IsNullOrWhiteSpace(nota.CreadaPorUsuario))
            {
                try
                {
                    var creador = await database.GetUserByUsernameAsync(nota.CreadaPorUsuario.Trim(), cancellationToken).ConfigureAwait(false);
                    creadorRol = creador?.Role;
                }
                catch (Exception)
                {
                    creadorRol = null;
                }
            }

            try
            {
                // Rendering errors are logged with the note Id and returned as a failure carrying
                // the exception message. In that case no snapshot is saved.
                await GenerarPdfAsync(snapshot, nota, metadata, items, formato, destino, cancellationToken, creadorRol).ConfigureAwait(false);
                LogSnapshotSelected(snapshotSource, nota, snapshot, notaItems, destino, formato);
            }
            catch (Exception ex)
            {
                AppLog.Error("Notas", "RegenerarPdf", "No se pudo generar el PDF de una nota.", ex, "FALLA", extra: new Dictionary<string, string>
                {
                    ["NotaId"] = nota.Id.ToString(CultureInfo.InvariantCulture)
                });
                return NotaPdfEnsureResult.Failure("No se pudo regenerar el PDF: " + ex.Message);
            }

            // The snapshot is saved next to the note's stored PdfPath when it has one, otherwise
            // next to the file just written, so a later call can load it through TryLoadSnapshot.
            // This save is not wrapped, so its exceptions propagate to the caller.
            if (!snapshotDesdeDisco)
            {
                var rutaCompañera = !string.IsNullOrWhiteSpace(nota.PdfPath) ? nota.PdfPath! : destino;
                await NotaPdfStorageHelper.SaveSnapshotAsync(rutaCompañera, snapshot, cancellationToken).ConfigureAwait(false);
            }

            // Failing to store the snapshot in the database only logs a warning. The PDF has
            // already been written, so the call still succeeds.
            if (database != null && nota.Id > 0)
            {
                try
                {
                    await database.SaveNotaSnapshotAsync(nota.Id, snapshot, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia("Notas", "GuardarSnapshot",
                        "No se pudo guardar el snapshot local de una nota.",
                        "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["NotaId"] = nota.Id.ToString(CultureInfo.InvariantCulture),
                            ["ExceptionType"] = ex.GetType().Name
                        });
                }
            }

            return NotaPdfEnsureResult.CreateSuccess(destino, generated: true);
        }
        finally
        {
            // The semaphore is released on every exit path, including early returns and
            // exceptions, so later callers for the same path are never blocked.
            generationLock.Release();
        }
    }

    /// <summary>
    /// Normalizes to a full path so that relative and absolute spellings of the same file share one
    /// lock. If the path cannot be normalized, the raw string is used as the key.
    /// </summary>
    private static SemaphoreSlim GetGenerationLock(string path)
    {
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(path);
        }
        catch
        {
            fullPath = path;
        }

        // Under contention GetOrAdd may build an extra semaphore, but only one instance is stored
        // and returned to every caller for that key.
        return PdfGenerationLocks.GetOrAdd(fullPath, _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// Inserts a GUID, formatted as 32 hex digits, before the extension of the standard temporary
    /// path. For example, a temporary file name.pdf becomes name-&lt;32 hex digits&gt;.pdf in the
    /// same directory, or in the system temporary folder when the path has no directory.
    /// </summary>
    private static string GetUniqueTemporaryPath(NotaPdfFileParts parts, PdfHelper.TicketFormato formato)
    {
        var temporaryPath = NotaPdfFileHelper.GetTemporaryPath(parts, formato);
        var directory = Path.GetDirectoryName(temporaryPath) ?? Path.GetTempPath();
        var fileName = Path.GetFileNameWithoutExtension(temporaryPath);
        var extension = Path.GetExtension(temporaryPath);
        return Path.Combine(directory, $"{fileName}-{Guid.NewGuid():N}{extension}");
    }

    /// <summary>
    /// A caller-supplied helper is always used first. Otherwise the helper is taken from the
    /// service provider, and any failure there yields null, which turns off every database step.
    /// </summary>
    private static IDatabaseHelper? TryResolveDatabaseHelper(IDatabaseHelper? provided)
    {
        if (provided != null)
        {
            return provided;
        }

        try
        {
            return App.ServiceProvider?.GetService(typeof(IDatabaseHelper)) as IDatabaseHelper;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the parsed parts when they already have a base name. Otherwise it keeps their
    /// directory and extension and swaps in the name from BuildBaseName.
    /// </summary>
    private static NotaPdfFileParts EnsurePartsHaveBase(NotaPdfFileParts parts, NotaAfip nota)
    {
        if (!string.IsNullOrWhiteSpace(parts.BaseName))
        {
            return parts;
        }

        var baseName = BuildBaseName(nota);
        return new NotaPdfFileParts(parts.Directory, baseName, parts.Extension);
    }

    /// <summary>
    /// These parts have no directory and a .pdf extension. They are used when the note has no
    /// PdfPath or when that path does not parse.
    /// </summary>
    private static NotaPdfFileParts CreatePartsFallback(NotaAfip nota)
    {
        var baseName = BuildBaseName(nota);
        return new NotaPdfFileParts(null, baseName, ".pdf");
    }

    /// <summary>
    /// Fills each associated voucher's Importe, and its MonedaId when missing, from a single
    /// batched lookup keyed by voucher type, point of sale and number. A missing database, an empty
    /// list, a failed lookup or an empty result all leave the note unchanged. References without a
    /// valid amount in the result are skipped.
    /// </summary>
    private static async Task CompletarImportesAsociadosAsync(NotaAfip nota, IDatabaseHelper? database, CancellationToken cancellationToken)
    {
        if (nota?.ComprobantesAsociados == null || nota.ComprobantesAsociados.Count == 0)
        {
            return;
        }

        if (database == null)
        {
            return;
        }

        var referencias = nota.ComprobantesAsociados
            .Where(c => c != null)
            .Select(c => (c.TipoCbte, c.PuntoVenta, c.NumeroComprobante))
            .ToList();

        if (referencias.Count == 0)
        {
            return;
        }

        Dictionary<(int TipoCbte, int PuntoVenta, long NumeroComprobante), ComprobanteImporteInfo> importes;
        try
        {
            importes = await database.GetComprobantesImportesAsync(referencias, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return;
        }
        if (importes.Count == 0)
        {
            return;
        }

        foreach (var referencia in nota.ComprobantesAsociados)
        {
            if (referencia == null)
            {
                continue;
            }

            var clave = (referencia.TipoCbte, referencia.PuntoVenta, referencia.NumeroComprobante);
            if (!importes.TryGetValue(clave, out var info))
            {
                continue;
            }

            if (!info.TieneImporteValido)
            {
                continue;
            }

            // Amounts are stored unsigned and rounded to two decimals away from zero. For example,
            // -1234.565 becomes 1234.57. This overwrites any Importe the reference already had.
            var importeRedondeado = Math.Round(Math.Abs(info.ImporteTotal!.Value), 2, MidpointRounding.AwayFromZero);
            referencia.Importe = importeRedondeado;

            // An existing currency on the reference is kept. The looked-up currency only fills a
            // blank one.
            if (string.IsNullOrWhiteSpace(referencia.MonedaId) && !string.IsNullOrWhiteSpace(info.MonedaId))
            {
                referencia.MonedaId = info.MonedaId;
            }
        }
    }

    /// <summary>
    /// Picks the first non-blank candidate in order: the internal number, then the point of sale
    /// and number padded as PPPP-NNNNNNNN, then nota-&lt;Id&gt;. For example, point of sale 3 and
    /// number 125 give 0003-00000125. When the note has none of these, the name is nota.
    /// </summary>
    private static string BuildBaseName(NotaAfip nota)
    {
        var candidatos = new List<string?>
        {
            nota.NumeroInterno,
            nota.NumeroComprobante.HasValue && nota.NumeroComprobante.Value > 0
                ? $"{nota.PuntoVenta:D4}-{nota.NumeroComprobante.Value:D8}"
                : null,
            nota.Id > 0 ? $"nota-{nota.Id}" : null
        };

        foreach (var candidato in candidatos)
        {
            if (!string.IsNullOrWhiteSpace(candidato))
            {
                return SanitizeFileComponent(candidato);
            }
        }

        return "nota";
    }

    /// <summary>
    /// Replaces each character that is not allowed in a file name with a dash, then trims dashes
    /// from both ends. For example, /12/ becomes 12. A value that ends up empty becomes nota.
    /// </summary>
    private static string SanitizeFileComponent(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(value.Length);

        foreach (var ch in value)
        {
            sb.Append(invalid.Contains(ch) ? '-' : ch);
        }

        var sanitized = sb.ToString().Trim('-');
        return string.IsNullOrWhiteSpace(sanitized) ? "nota" : sanitized;
    }

    /// <summary>
    /// Creates any missing parent directories, and deletes an existing file only when forceDelete
    /// is set. Any exception is reported through error with a false return instead of being thrown,
    /// so callers can move on to a fallback path.
    /// </summary>
    private static bool TryPrepareDestination(string path, bool forceDelete, out string? error)
    {
        error = null;

        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (forceDelete && File.Exists(path))
            {
                File.Delete(path);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Any exception becomes null, which the caller treats the same as having no stored snapshot.
    /// </summary>
    private static async Task<NotaPdfSnapshot?> TryLoadSnapshotFromDatabaseAsync(IDatabaseHelper database, long notaId, CancellationToken cancellationToken)
    {
        try
        {
            return await database.GetNotaSnapshotAsync(notaId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Any exception becomes null, so note items are neither used as a source nor used to check
    /// snapshots.
    /// </summary>
    private static async Task<List<NotaItemDetalle>?> TryLoadNotaItemsAsync(IDatabaseHelper database, long notaId, CancellationToken cancellationToken)
    {
        try
        {
            return await database.GetNotaItemsByNotaIdAsync(notaId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool SnapshotMatchesNotaItems(NotaPdfSnapshot? snapshot, IReadOnlyList<NotaItemDetalle>? notaItems, NotaAfip nota)
        => SnapshotMatchesNotaItems(snapshot, notaItems, nota, out _);

    /// <summary>
    /// Checks are applied in order: snapshot present, identity against the note, internal totals,
    /// then comparison with the note items when there are any. The first failure sets reason to a
    /// short code, with values when useful, that is written to the log when the snapshot is
    /// rejected. OK means the snapshot is accepted.
    /// </summary>
    private static bool SnapshotMatchesNotaItems(
        NotaPdfSnapshot? snapshot,
        IReadOnlyList<NotaItemDetalle>? notaItems,
        NotaAfip nota,
        out string reason)
    {
        if (snapshot == null)
        {
            reason = "SnapshotNull";
            return false;
        }

        if (!SnapshotMatchesNotaIdentity(snapshot, nota, out reason))
        {
            return false;
        }

        if (!SnapshotHasConsistentTotals(snapshot, out reason))
        {
            return false;
        }

        // Without note items to compare against, matching identity and consistent internal totals
        // are enough to accept the snapshot.
        if (notaItems == null || notaItems.Count == 0)
        {
            reason = "OK";
            return true;
        }

        // The item counts must match exactly before any line comparison, which also keeps the
        // pairwise loop below in bounds.
        if (snapshot.Items.Count != notaItems.Count)
        {
            reason = $"ItemCountMismatch Snapshot={snapshot.Items.Count} NotaItems={notaItems.Count}";
            return false;
        }

        // The note-item side uses the stored Importe when it is non-zero. For example, an item of
        // 3 × 2.50 with Importe 0 counts as 7.50.
        var snapshotTotal = RoundMoney(snapshot.Items.Sum(i => i.Cantidad * i.PrecioUnitario));
        var notaItemsTotal = RoundMoney(notaItems.Sum(GetNotaItemImporte));
        var notaTotal = RoundMoney(Math.Abs(nota.Total));

        // Compares the signed snapshot total with the unsigned note total, allowing 0.02. This is
        // skipped when the note total is zero.
        if (notaTotal > 0m && Math.Abs(RoundMoney(snapshot.Context.Total) - notaTotal) > 0.02m)
        {
            reason = $"TotalMismatch Snapshot={RoundMoney(snapshot.Context.Total)} Nota={notaTotal}";
            return false;
        }

        if (Math.Abs(snapshotTotal - notaItemsTotal) > 0.02m)
        {
            reason = $"ItemsTotalMismatch Snapshot={snapshotTotal} NotaItems={notaItemsTotal}";
            return false;
        }

        // Payment methods are compared, trimmed and case-insensitively, only when both sides have
        // one.
        if (!string.IsNullOrWhiteSpace(nota.MetodoPago) &&
            !string.IsNullOrWhiteSpace(snapshot.Context.MetodoPago) &&
            !string.Equals(nota.MetodoPago.Trim(), snapshot.Context.MetodoPago.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            reason = "MetodoPagoMismatch";
            return false;
        }

        // Both sides are normalized and sorted by description, quantity and price, so the original
        // line order does not matter. The note side uses the effective unit price derived from
        // Importe.
        var snapshotLinea = snapshot.Items
            .Select(NormalizeSnapshotLine)
            .OrderBy(i => i.Descripcion, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.Cantidad)
            .ThenBy(i => i.PrecioUnitario)
            .ToList();

        var notaLinea = notaItems
            .Select(NormalizeNotaLine)
            .OrderBy(i => i.Descripcion, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.Cantidad)
            .ThenBy(i => i.PrecioUnitario)
            .ToList();

        // Lines are compared pairwise after sorting. Quantities may differ by 0.001 and prices by
        // 0.02. For example, snapshot (Tornillo, 2, 10.00) against note item (Tornillo followed by
        // a space, 2, 9.99) passes, while a price of 9.90 fails with ItemLineMismatch Index=0.
        for (int i = 0; i < snapshotLinea.Count; i++)
        {
            var left = snapshotLinea[i];
            var right = notaLinea[i];

            if (!string.Equals(left.Descripcion, right.Descripcion, StringComparison.OrdinalIgnoreCase) ||
                Math.Abs(left.Cantidad - right.Cantidad) > 0.001m ||
                Math.Abs(left.PrecioUnitario - right.PrecioUnitario) > 0.02m)
            {
                reason = $"ItemLineMismatch Index={i}";
                return false;
            }
        }

        reason = "OK";
        return true;
    }

    /// <summary>
    /// Checks that the unsigned item sum, minus the discount and plus the surcharge, floored at
    /// zero, matches the stored total within 0.02. For example, items 100, discount 10 and
    /// surcharge 5 give 95: a stored 95.01 passes, 96 fails. A snapshot with no items, or with a
    /// zero stored total, passes.
    /// </summary>
    private static bool SnapshotHasConsistentTotals(NotaPdfSnapshot snapshot, out string reason)
    {
        if (snapshot.Items.Count == 0)
        {
            reason = "OK";
            return true;
        }

        var totalItems = RoundMoney(Math.Abs(snapshot.Items.Sum(i => i.Cantidad * i.PrecioUnitario)));
        var descuento = RoundMoney(Math.Abs(snapshot.Context.DescuentoGlobal));
        var recargo = RoundMoney(Math.Abs(snapshot.Context.RecargoGlobal));
        var totalEsperado = RoundMoney(Math.Max(0m, totalItems - descuento + recargo));
        var totalConsultado = RoundMoney(Math.Abs(snapshot.Context.Total));

        if (totalConsultado > 0m && Math.Abs(totalEsperado - totalConsultado) > 0.02m)
        {
            reason = $"SnapshotTotalInconsistente Items={totalItems} Descuento={descuento} Recargo={recargo} Total={totalConsultado}";
            return false;
        }

        reason = "OK";
        return true;
    }

    /// <summary>
    /// EsFiscal must always match. Every other field is compared only when both sides carry a
    /// meaningful value: a positive number or a non-blank string. Totals are compared unsigned,
    /// within 0.02.
    /// </summary>
    private static bool SnapshotMatchesNotaIdentity(
        NotaPdfSnapshot snapshot,
        NotaAfip nota,
        out string reason)
    {
        var context = snapshot.Context;

        if (context.EsFiscal != nota.EsFiscal)
        {
            reason = $"FiscalMismatch Snapshot={context.EsFiscal} Nota={nota.EsFiscal}";
            return false;
        }

        if (nota.TipoCbte > 0 && context.TipoComprobanteAfip > 0 && context.TipoComprobanteAfip != nota.TipoCbte)
        {
            reason = $"TipoCbteMismatch Snapshot={context.TipoComprobanteAfip} Nota={nota.TipoCbte}";
            return false;
        }

        if (nota.PuntoVenta > 0 && context.PuntoVenta > 0 && context.PuntoVenta != nota.PuntoVenta)
        {
            reason = $"PuntoVentaMismatch Snapshot={context.PuntoVenta} Nota={nota.PuntoVenta}";
            return false;
        }

        if (HasPositiveNumber(nota.NumeroComprobante) && HasPositiveNumber(context.NumeroComprobante))
        {
            if (context.NumeroComprobante!.Value != nota.NumeroComprobante!.Value)
            {
                reason = $"NumeroComprobanteMismatch Snapshot={context.NumeroComprobante} Nota={nota.NumeroComprobante}";
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(nota.NumeroInterno) &&
            !string.IsNullOrWhiteSpace(context.NumeroInterno) &&
            !string.Equals(context.NumeroInterno!.Trim(), nota.NumeroInterno.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            reason = "NumeroInternoMismatch Snapshot=" + context.NumeroInterno + " Nota=" + nota.NumeroInterno;
            return false;
        }

        if (HasPositiveNumber(nota.Cae) && HasPositiveNumber(context.Cae))
        {
            if (context.Cae!.Value != nota.Cae!.Value)
            {
                reason = $"CaeMismatch Snapshot={context.Cae} Nota={nota.Cae}";
                return false;
            }
        }

        var notaTotal = RoundMoney(Math.Abs(nota.Total));
        var snapshotTotal = RoundMoney(Math.Abs(context.Total));
        if (snapshotTotal > 0m && notaTotal > 0m && Math.Abs(snapshotTotal - notaTotal) > 0.02m)
        {
            reason = $"TotalMismatch Snapshot={snapshotTotal} Nota={notaTotal}";
            return false;
        }

        // A credit note that has no payment method of its own accepts a snapshot payment method
        // only when it is the Nota label, so a payment method carried over from the sale is
        // rejected.
        if (IsCreditNote(nota) &&
            string.IsNullOrWhiteSpace(nota.MetodoPago) &&
            !string.IsNullOrWhiteSpace(context.MetodoPago) &&
            !IsNotaPaymentLabel(context.MetodoPago))
        {
            reason = "MetodoPagoCreditoMismatch Snapshot=" + context.MetodoPago;
            return false;
        }

        reason = "OK";
        return true;
    }

    /// <summary>
    /// Builds a snapshot straight from the note's fields and the given items. Currency defaults to
    /// PES and a non-positive exchange rate to 1, while global discount and surcharge are zero. Any
    /// exception yields null, so the caller moves on to the next source.
    /// </summary>
    private static NotaPdfSnapshot? TryBuildSnapshotFromNotaItems(NotaAfip nota, IReadOnlyList<NotaItemDetalle> notaItems)
    {
        if (notaItems.Count == 0)
        {
            return null;
        }

        try
        {
            var metadata = ConstruirMetadata(null, nota);
            var context = new NotaPdfSnapshotContext(
                nota.EsFiscal,
                nota.TipoCbte,
                nota.PuntoVenta,
                nota.NumeroComprobante,
                nota.NumeroInterno,
                metadata.Letra,
                metadata.TipoNota,
                nota.Total,
                string.IsNullOrWhiteSpace(nota.MonedaId) ? "PES" : nota.MonedaId,
                nota.MonedaCotizacion <= 0m ? 1m : nota.MonedaCotizacion,
                false,
                ParseFecha(nota.FechaEmision),
                nota.Cae,
                nota.VencimientoCae,
                nota.Estado,
                nota.DocTipoReceptor,
                nota.DocNroReceptor,
                nota.NombreReceptor,
                nota.CondicionIvaReceptor,
                nota.DomicilioReceptor,
                nota.MetodoPago,
                0m,
                0m);

            var items = ConvertNotaItemsToSnapshotItems(notaItems);

            return NotaPdfSnapshot.Create(context, items, metadata);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The stored Importe wins when it is non-zero. Otherwise the amount is quantity times unit
    /// price.
    /// </summary>
    private static decimal GetNotaItemImporte(NotaItemDetalle item)
        => item.Importe != 0m ? item.Importe : item.Cantidad * item.PrecioUnitario;

    private static (string Descripcion, decimal Cantidad, decimal PrecioUnitario) NormalizeSnapshotLine(NotaPdfSnapshotItem item)
        => (NormalizeItemDescription(item.Descripcion), RoundQuantity(item.Cantidad), RoundMoney(item.PrecioUnitario));

    private static (string Descripcion, decimal Cantidad, decimal PrecioUnitario) NormalizeNotaLine(NotaItemDetalle item)
    {
        var precioUnitarioEfectivo = GetEffectiveNotaItemPrecioUnitario(item);
        return (NormalizeItemDescription(item.Articulo), RoundQuantity(item.Cantidad), RoundMoney(precioUnitarioEfectivo));
    }

    /// <summary>
    /// Trims the text and collapses runs of spaces, tabs and line breaks into single spaces. For
    /// example, two spaces, Caja, a line break, spaces, grande becomes Caja grande. Null becomes an
    /// empty string.
    /// </summary>
    private static string NormalizeItemDescription(string? value)
        => string.Join(" ", (value ?? string.Empty).Trim().Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries));

    private static decimal RoundMoney(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private static decimal RoundQuantity(decimal value)
        => Math.Round(value, 3, MidpointRounding.AwayFromZero);

    private static bool HasPositiveNumber(long? value)
        => value.HasValue && value.Value > 0L;

    /// <summary>
    /// A note counts as a credit note when TipoNota is Credito, in any casing, or when its voucher
    /// type code is one of the listed values.
    /// </summary>
    private static bool IsCreditNote(NotaAfip nota)
        => string.Equals(nota.TipoNota, "Credito", StringComparison.OrdinalIgnoreCase)
            ? true
            : nota.TipoCbte is 3 or 8 or 13 or 53 or 203 or 208 or 213;

    /// <summary>
    /// Matches the plain label Nota, or the label inside JSON-style text written with or without a
    /// space after the colon.
    /// </summary>
    private static bool IsNotaPaymentLabel(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        return trimmed.Equals("Nota", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("\"Metodo\":\"Nota\"", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("\"Metodo\": \"Nota\"", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the stored unit price unless it is not positive or cannot reproduce Importe within
    /// 0.02. In those cases it uses Importe divided by quantity, rounded to 6 decimals. For
    /// example, quantity 2, price 5 and Importe 12 give 10 against 12, so the result is 6. Quantity
    /// 3, price 0 and Importe 10 give 3.333333. A zero quantity or a zero Importe keeps the stored
    /// price.
    /// </summary>
    private static decimal GetEffectiveNotaItemPrecioUnitario(NotaItemDetalle item)
    {
        var precioStored = item.PrecioUnitario;
        if (item.Cantidad == 0m || item.Importe == 0m)
        {
            return precioStored;
        }

        var precioCalculado = item.Importe / item.Cantidad;
        var totalConStored = RoundMoney(item.Cantidad * precioStored);
        var totalEsperado = RoundMoney(item.Importe);

        if (precioStored <= 0m || Math.Abs(totalConStored - totalEsperado) > 0.02m)
        {
            return Math.Round(precioCalculado, 6, MidpointRounding.AwayFromZero);
        }

        return precioStored;
    }

    /// <summary>
    /// Logging is wrapped so that a failure in the logger never affects PDF generation.
    /// </summary>
    private static void LogSnapshotRejected(
        string source,
        NotaAfip nota,
        NotaPdfSnapshot? snapshot,
        string reason,
        IReadOnlyList<NotaItemDetalle>? notaItems,
        string? path)
    {
        try
        {
            AppLog.Advertencia(
                "Notas",
                "RegenerarPdfNota",
                "Snapshot de nota rechazado por no coincidir con la nota seleccionada.",
                "SNAPSHOT_RECHAZADO",
                extra: BuildSnapshotLogExtra(source, nota, snapshot, notaItems, path, reason));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Records which source produced the PDF, together with the format and the output path.
    /// </summary>
    private static void LogSnapshotSelected(
        string source,
        NotaAfip nota,
        NotaPdfSnapshot snapshot,
        IReadOnlyList<NotaItemDetalle>? notaItems,
        string path,
        PdfHelper.TicketFormato formato)
    {
        try
        {
            AppLog.Info(
                "Notas",
                "RegenerarPdfNota",
                "PDF de nota regenerado desde fuente consistente.",
                "OK",
                extra: BuildSnapshotLogExtra(source, nota, snapshot, notaItems, path, null, formato.ToString()));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Formats numbers with the invariant culture. A missing snapshot, non-positive points of sale
    /// and absent optional values appear as null entries.
    /// </summary>
    private static Dictionary<string, string?> BuildSnapshotLogExtra(
        string source,
        NotaAfip nota,
        NotaPdfSnapshot? snapshot,
        IReadOnlyList<NotaItemDetalle>? notaItems,
        string? path,
        string? reason,
        string? formato = null)
    {
        var snapshotTotal = snapshot is null ? 0m : RoundMoney(Math.Abs(snapshot.Context.Total));
        var notaTotal = RoundMoney(Math.Abs(nota.Total));

        return new Dictionary<string, string?>
        {
            ["Source"] = source,
            ["NotaId"] = nota.Id.ToString(CultureInfo.InvariantCulture),
            ["VentaId"] = nota.VentaId?.ToString(CultureInfo.InvariantCulture),
            ["NotaNumeroInterno"] = nota.NumeroInterno,
            ["NotaPuntoVenta"] = nota.PuntoVenta > 0 ? nota.PuntoVenta.ToString(CultureInfo.InvariantCulture) : null,
            ["NotaNumeroComprobante"] = nota.NumeroComprobante?.ToString(CultureInfo.InvariantCulture),
            ["NotaCae"] = nota.Cae?.ToString(CultureInfo.InvariantCulture),
            ["NotaTotal"] = notaTotal.ToString(CultureInfo.InvariantCulture),
            ["SnapshotNumeroInterno"] = snapshot?.Context.NumeroInterno,
            ["SnapshotPuntoVenta"] = snapshot != null && snapshot.Context.PuntoVenta > 0 ? snapshot.Context.PuntoVenta.ToString(CultureInfo.InvariantCulture) : null,
            ["SnapshotNumeroComprobante"] = snapshot?.Context.NumeroComprobante?.ToString(CultureInfo.InvariantCulture),
            ["SnapshotCae"] = snapshot?.Context.Cae?.ToString(CultureInfo.InvariantCulture),
            ["SnapshotTotal"] = snapshot != null ? snapshotTotal.ToString(CultureInfo.InvariantCulture) : null,
            ["SnapshotItems"] = snapshot?.Items.Count.ToString(CultureInfo.InvariantCulture),
            ["NotaItems"] = notaItems?.Count.ToString(CultureInfo.InvariantCulture),
            ["Reason"] = reason,
            ["Formato"] = formato,
            ["Path"] = path
        };
    }

    /// <summary>
    /// Requires the note to have items. The sale header is found through VentaId, or by looking up
    /// the voucher type, point of sale and number. Note fields take precedence and the sale fills
    /// the blanks, but issuer data comes only from the sale. Any exception yields null.
    /// </summary>
    private static async Task<NotaPdfSnapshot?> TryRebuildSnapshotFromVentaAsync(IDatabaseHelper database, NotaAfip nota, CancellationToken cancellationToken)
    {
        try
        {
            var originalItems = nota.Id > 0
                ? await database.GetNotaItemsByNotaIdAsync(nota.Id, cancellationToken).ConfigureAwait(false)
                : new List<NotaItemDetalle>();
            if (originalItems == null || originalItems.Count == 0)
            {
                return null;
            }

            Venta? venta = null;
            long? ventaId = nota.VentaId;
            // The AFIP lookup is used only when the note has no VentaId and a positive voucher
            // number.
            if (ventaId == null && nota.NumeroComprobante is { } numero && numero > 0)
            {
                ventaId = await database.GetVentaIdPorAfipAsync(nota.TipoCbte, nota.PuntoVenta, numero, cancellationToken).ConfigureAwait(false);
            }

            if (ventaId != null)
            {
                venta = await database.GetVentaCabeceraAsync(ventaId.Value, cancellationToken).ConfigureAwait(false);
            }

            var metadata = ConstruirMetadata(null, nota);

            var context = new NotaPdfSnapshotContext(
                nota.EsFiscal,
                nota.TipoCbte,
                nota.PuntoVenta,
                nota.NumeroComprobante,
                !string.IsNullOrWhiteSpace(nota.NumeroInterno) ? nota.NumeroInterno : venta?.NumeroInterno,
                metadata.Letra,
                metadata.TipoNota,
                nota.Total != 0m ? nota.Total : (venta?.TotalFinal ?? 0m),
                ResolveMoneda(nota.MonedaId, venta?.MonedaId),
                ResolveCotizacion(nota.MonedaCotizacion, venta?.MonedaCotizacion ?? 0m),
                false,
                ParseFecha(nota.FechaEmision) ?? venta?.FechaHora,
                nota.Cae,
                nota.VencimientoCae,
                nota.Estado,
                nota.DocTipoReceptor ?? venta?.TipoDocReceptor,
                nota.DocNroReceptor ?? venta?.NroDocReceptor,
                !string.IsNullOrWhiteSpace(nota.NombreReceptor) ? nota.NombreReceptor : venta?.RazonSocialReceptor,
                nota.CondicionIvaReceptor ?? TryParseCondicionIva(venta?.CondicionIvaReceptor),
                !string.IsNullOrWhiteSpace(nota.DomicilioReceptor) ? nota.DomicilioReceptor : venta?.DomicilioReceptor,
                !string.IsNullOrWhiteSpace(nota.MetodoPago) ? nota.MetodoPago : (IsCreditNote(nota) ? null : venta?.MetodoPago),
                0m,
                0m,
                venta?.EmisorRazonSocial,
                venta?.EmisorDomicilio,
                venta?.EmisorCondicionIva,
                venta?.EmisorBusinessName,
                venta?.EmisorBusinessAddress,
                venta?.EmisorIngresosBrutos,
                venta?.EmisorProvincia,
                venta?.EmisorCuit,
                ParseFecha(venta?.EmisorInicioActividades));

            var items = ConvertNotaItemsToSnapshotItems(originalItems);

            return NotaPdfSnapshot.Create(context, items, metadata);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Precedence is the note's currency, then the sale's, then PES when both are blank.
    /// </summary>
    private static string ResolveMoneda(string? notaMoneda, string? ventaMoneda)
    {
        if (!string.IsNullOrWhiteSpace(notaMoneda))
        {
            return notaMoneda!;
        }

        if (!string.IsNullOrWhiteSpace(ventaMoneda))
        {
            return ventaMoneda!;
        }

        return "PES";
    }

    /// <summary>
    /// A positive note rate wins, then a positive sale rate, then 1. For example, 0 and 350.5 give
    /// 350.5, and 0 and 0 give 1.
    /// </summary>
    private static decimal ResolveCotizacion(decimal notaCotizacion, decimal ventaCotizacion)
    {
        if (notaCotizacion > 0m)
        {
            return notaCotizacion;
        }

        return ventaCotizacion > 0m ? ventaCotizacion : 1m;
    }

    /// <summary>
    /// Uses Articulo as the description when it is not blank, otherwise Descripcion, and keeps the
    /// quantity, sale price and VAT rate unchanged.
    /// </summary>
    private static IReadOnlyList<NotaPdfSnapshotItem> ConvertVentaItemsToSnapshotItems(IEnumerable<VentaItem> items)
    {
        var resultado = new List<NotaPdfSnapshotItem>();

        foreach (var item in items)
        {
            var descripcion = string.IsNullOrWhiteSpace(item.Articulo) ? item.Descripcion : item.Articulo;
            resultado.Add(new NotaPdfSnapshotItem(
                descripcion,
                item.Cantidad,
                item.PrecioVenta,
                item.AlicuotaIva));
        }

        return resultado;
    }

    /// <summary>
    /// A blank article becomes Item de nota. The price comes from
    /// GetEffectiveNotaItemPrecioUnitario, so it agrees with Importe.
    /// </summary>
    private static IReadOnlyList<NotaPdfSnapshotItem> ConvertNotaItemsToSnapshotItems(IEnumerable<NotaItemDetalle> items)
    {
        var resultado = new List<NotaPdfSnapshotItem>();

        foreach (var item in items)
        {
            var descripcion = string.IsNullOrWhiteSpace(item.Articulo) ? "Item de nota" : item.Articulo;
            var precioUnitario = GetEffectiveNotaItemPrecioUnitario(item);
            resultado.Add(new NotaPdfSnapshotItem(
                descripcion,
                item.Cantidad,
                precioUnitario,
                item.AlicuotaIva));
        }

        return resultado;
    }

    /// <summary>
    /// Accepts only an integer code in the invariant culture. Blank or non-numeric text yields
    /// null.
    /// </summary>
    private static int? TryParseCondicionIva(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return null;
        }

        return int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var codigo)
            ? codigo
            : null;
    }

    /// <summary>
    /// Produces one line described by the note's Motivo, or by Nota when that is blank, with
    /// quantity 1 and the note total as price. It returns null only for a null note.
    /// </summary>
    private static NotaPdfSnapshot? CrearSnapshotFallback(NotaAfip? nota)
    {
        if (nota == null)
        {
            return null;
        }

        var metadata = ConstruirMetadata(null, nota);

        var context = new NotaPdfSnapshotContext(
            nota.EsFiscal,
            nota.TipoCbte,
            nota.PuntoVenta,
            nota.NumeroComprobante,
            nota.NumeroInterno,
            metadata.Letra,
            metadata.TipoNota,
            nota.Total,
            string.IsNullOrWhiteSpace(nota.MonedaId) ? "PES" : nota.MonedaId,
            nota.MonedaCotizacion <= 0m ? 1m : nota.MonedaCotizacion,
            false,
            ParseFecha(nota.FechaEmision),
            nota.Cae,
            nota.VencimientoCae,
            nota.Estado,
            nota.DocTipoReceptor,
            nota.DocNroReceptor,
            nota.NombreReceptor,
            nota.CondicionIvaReceptor,
            nota.DomicilioReceptor,
            nota.MetodoPago,
            0m,
            0m);

        var item = new NotaPdfSnapshotItem(
            string.IsNullOrWhiteSpace(nota.Motivo) ? "Nota" : nota.Motivo,
            1m,
            nota.Total,
            0m);

        return NotaPdfSnapshot.Create(context, new[] { item }, metadata);
    }

    /// <summary>
    /// Snapshot metadata fields win when present, and note fields fill the rest. A default TipoNota
    /// counts as absent and is inferred from the note. References and associated amounts come from
    /// the snapshot only when its lists are non-empty. The custom legend comes only from the
    /// snapshot.
    /// </summary>
    private static NotaPdfMetadata ConstruirMetadata(NotaPdfMetadata? origen, NotaAfip nota)
    {
        if (nota == null)
        {
            throw new ArgumentNullException(nameof(nota));
        }

        var tipoNota = origen != null && origen.TipoNota != default ? origen.TipoNota : InferirTipoNota(nota);
        var letra = !string.IsNullOrWhiteSpace(origen?.Letra) ? origen!.Letra : nota.Letra;
        var motivo = !string.IsNullOrWhiteSpace(origen?.Motivo) ? origen!.Motivo : nota.Motivo;
        var observaciones = !string.IsNullOrWhiteSpace(origen?.Observaciones) ? origen!.Observaciones : nota.Observaciones;
        var numeroInterno = !string.IsNullOrWhiteSpace(origen?.NumeroInterno) ? origen!.NumeroInterno : nota.NumeroInterno;
        var leyenda = origen?.LeyendaPersonalizada;

        var referencias = origen?.ComprobantesAsociadosLista;
        if (referencias is null || referencias.Count == 0)
        {
            referencias = nota.ComprobantesAsociados is null
                ? null
                : nota.ComprobantesAsociados
                    .Select(ToReferencia)
                    .Where(r => r is not null)
                    .Cast<NotaPdfComprobanteReferencia>()
                    .ToList();
        }

        var montosAsociados = origen?.ComprobantesAsociadosMontosLista;
        if (montosAsociados is null || montosAsociados.Count == 0)
        {
            montosAsociados = ReconstruirMontosAsociados(nota);
        }

        var monedaId = NormalizarMoneda(origen?.MonedaId, nota);

        return new NotaPdfMetadata(
            tipoNota,
            letra,
            referencias,
            motivo,
            observaciones,
            numeroInterno,
            leyenda,
            montosAsociados,
            monedaId);
    }

    /// <summary>
    /// Parses the voucher date with the invariant general format first, then the compact
    /// eight-digit year, month, day form. If both fail, the date stays null.
    /// </summary>
    private static NotaPdfComprobanteReferencia? ToReferencia(NotaComprobanteAsociado? asociado)
    {
        if (asociado is null)
        {
            return null;
        }

        DateTime? fecha = null;
        if (!string.IsNullOrWhiteSpace(asociado.FechaComprobante))
        {
            if (DateTime.TryParse(asociado.FechaComprobante, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
            {
                fecha = parsed;
            }
            else if (DateTime.TryParseExact(asociado.FechaComprobante, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                fecha = parsed;
            }
        }

        var tipoDescripcion = AfipNotaHelper.ObtenerDescripcionComprobante(asociado.TipoCbte);

        return new NotaPdfComprobanteReferencia(
            asociado.TipoCbte,
            tipoDescripcion,
            asociado.PuntoVenta,
            asociado.NumeroComprobante,
            fecha,
            asociado.CuitContraparte);
    }

    /// <summary>
    /// Builds the list of associated amounts, unsigned and rounded to 2 decimals, skipping
    /// references without a positive amount. A reference whose point of sale and number match
    /// FacturaOrigenNumero is marked principal, and when its own amount is missing it takes the
    /// note total. For example, origin 0002-00000345 with a total of -150.456 gives reference (2,
    /// 345) the amount 150.46.
    /// </summary>
    private static IReadOnlyList<NotaImporteAsociado> ReconstruirMontosAsociados(NotaAfip nota)
    {
        if (nota.ComprobantesAsociados == null || nota.ComprobantesAsociados.Count == 0)
        {
            return Array.Empty<NotaImporteAsociado>();
        }

        var total = Math.Round(Math.Abs(nota.Total), 2, MidpointRounding.AwayFromZero);
        var origen = TryParseFacturaOrigen(nota.FacturaOrigenNumero);

        var resultado = new List<NotaImporteAsociado>(nota.ComprobantesAsociados.Count);
        foreach (var referencia in nota.ComprobantesAsociados)
        {
            if (referencia is null)
            {
                continue;
            }

            var esPrincipal = origen is { } datos && referencia.PuntoVenta == datos.PuntoVenta && referencia.NumeroComprobante == datos.NumeroComprobante;
            var importe = referencia.Importe;
            if (!importe.HasValue && esPrincipal && total > 0m)
            {
                importe = total;
            }

            if (!importe.HasValue)
            {
                continue;
            }

            var redondeado = Math.Round(Math.Abs(importe.Value), 2, MidpointRounding.AwayFromZero);
            if (redondeado <= 0m)
            {
                continue;
            }

            resultado.Add(new NotaImporteAsociado(
                referencia.TipoCbte,
                referencia.PuntoVenta,
                referencia.NumeroComprobante,
                redondeado,
                esPrincipal));
        }

        // When no reference produced an amount, the first one gets the whole note total. It is
        // principal when it matches the origin, or when no origin could be parsed.
        if (resultado.Count == 0 && total > 0m)
        {
            var referencia = nota.ComprobantesAsociados[0];
            if (referencia != null)
            {
                var esPrincipal = origen is { } datos
                    ? referencia.PuntoVenta == datos.PuntoVenta && referencia.NumeroComprobante == datos.NumeroComprobante
                    : true;

                resultado.Add(new NotaImporteAsociado(
                    referencia.TipoCbte,
                    referencia.PuntoVenta,
                    referencia.NumeroComprobante,
                    total,
                    esPrincipal));
            }
        }

        return resultado;
    }

    /// <summary>
    /// Expects exactly two dash-separated integer parts. For example, 0002-00000345 gives (2, 345),
    /// while 12, 1-2-3 or a non-numeric part give null.
    /// </summary>
    private static (int PuntoVenta, long NumeroComprobante)? TryParseFacturaOrigen(string? facturaOrigenNumero)
    {
        if (string.IsNullOrWhiteSpace(facturaOrigenNumero))
        {
            return null;
        }

        var partes = facturaOrigenNumero.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (partes.Length != 2)
        {
            return null;
        }

        if (!int.TryParse(partes[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var punto))
        {
            return null;
        }

        if (!long.TryParse(partes[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var numero))
        {
            return null;
        }

        return (punto, numero);
    }

    /// <summary>
    /// Precedence is the snapshot metadata's currency, then the note's, then PES.
    /// </summary>
    private static string NormalizarMoneda(string? origenMonedaId, NotaAfip nota)
    {
        if (!string.IsNullOrWhiteSpace(origenMonedaId))
        {
            return origenMonedaId!;
        }

        if (!string.IsNullOrWhiteSpace(nota.MonedaId))
        {
            return nota.MonedaId!;
        }

        return "PES";
    }

    /// <summary>
    /// Resolves currency, rate, total and issue date, each falling back to the note or a default,
    /// and infers a global adjustment when none is stored. It then builds the sale stub and
    /// dispatches to one of four renderers: fiscal or non-fiscal, crossed with A4 or ticket
    /// formats.
    /// </summary>
    private static async Task GenerarPdfAsync(
        NotaPdfSnapshot snapshot,
        NotaAfip nota,
        NotaPdfMetadata metadata,
        IReadOnlyList<VentaItem> items,
        PdfHelper.TicketFormato formato,
        string destino,
        CancellationToken cancellationToken,
        string? creadorRol)
    {
        var moneda = string.IsNullOrWhiteSpace(snapshot.Context.MonedaId) ? "PES" : snapshot.Context.MonedaId;
        var cotizacion = snapshot.Context.Cotizacion <= 0m ? 1m : snapshot.Context.Cotizacion;
        var total = snapshot.Context.Total != 0m ? snapshot.Context.Total : nota.Total;
        // The issue date comes from the snapshot, then the note, then the current local time.
        var fechaEmision = snapshot.Context.FechaEmision ?? ParseFecha(nota.FechaEmision) ?? DateTime.Now;
        var itemsEnMonedaDestino = snapshot.Context.ImportesEnMonedaDestino;

        var descuento = snapshot.Context.DescuentoGlobal;
        var recargo = snapshot.Context.RecargoGlobal;

        // Only when no adjustment is stored, the difference between the rounded item sum and the
        // total becomes a discount or a surcharge. For example, items 110.00 against a total of
        // 100.00 give a discount of 10.00, and items 95 against 100 give a surcharge of 5.
        // Differences within ±0.01 are ignored.
        if (descuento <= 0m && recargo <= 0m)
        {
            var totalItems = Math.Round(items?.Where(it => it != null).Sum(it => Math.Round(it.Total, 2, MidpointRounding.AwayFromZero)) ?? 0m, 2, MidpointRounding.AwayFromZero);
            var diferencia = Math.Round(totalItems - total, 2, MidpointRounding.AwayFromZero);

            if (diferencia > 0.01m)
            {
                descuento = diferencia;
            }
            else if (diferencia < -0.01m)
            {
                recargo = Math.Abs(diferencia);
            }
        }

        var venta = CrearStub(snapshot, nota, creadorRol);

        // Fiscal notes are rendered from an AFIP response rebuilt from stored data and marked as
        // issued, so the printout carries the stored number, CAE and due date without contacting
        // AFIP.
        if (snapshot.Context.EsFiscal)
        {
            var emitida = true;
            var numeroAfip = snapshot.Context.NumeroComprobante.HasValue
                ? snapshot.Context.NumeroComprobante.Value
                : nota.NumeroComprobante ?? 0L;
            var cae = snapshot.Context.Cae ?? nota.Cae;
            var vencAfip = ParseFechaCae(snapshot.Context.VencimientoCae) ?? ParseFechaCae(nota.VencimientoCae);
            var estado = nota.Estado;
            var observacionesSecundarias = false;
            var tipoNotaResp = metadata.TipoNota;
            var observaciones = ConstruirObservaciones(nota.Observaciones);
            var totalRespuesta = (decimal?)total;
            // A CUIT that does not parse as an integer leaves the issuer CUIT in the response
            // null.
            var emisorCuit = long.TryParse(snapshot.Context.EmisorCuit, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cuit) ? (long?)cuit : null;
            var emisorPunto = snapshot.Context.PuntoVenta > 0 ? (int?)snapshot.Context.PuntoVenta : null;
            DateTime? autorizadoHasta = null;

            var respuesta = new AfipFacturaResponse(
                emitida,
                null,
                numeroAfip,
                cae,
                vencAfip,
                estado,
                observacionesSecundarias,
                tipoNotaResp,
                observaciones,
                totalRespuesta,
                emisorCuit,
                emisorPunto,
                autorizadoHasta,
                false);

            // A4 output goes through the asynchronous HTML renderer, while every other format uses
            // the synchronous PdfHelper generator on the current thread.
            if (formato == PdfHelper.TicketFormato.A4)
            {
                await HtmlInvoiceHelper.GenerarFiscalA4PdfAsync(
                    items,
                    respuesta,
                    venta,
                    total,
                    destino,
                    descuentoGlobal: descuento,
                    recargoGlobal: recargo,
                    moneda: moneda,
                    tasa: cotizacion,
                    fechaEmision: fechaEmision,
                    tipoCbte: (PdfHelper.TipoCbte)snapshot.Context.TipoComprobanteAfip,
                    notaMetadata: metadata,
                    copias: 1,
                    itemsEnMonedaDestino: itemsEnMonedaDestino).ConfigureAwait(false);
            }
            else
            {
                PdfHelper.GenerarFiscal(
                    items,
                    respuesta,
                    venta,
                    total,
                    destino,
                    formato,
                    (PdfHelper.TipoCbte)snapshot.Context.TipoComprobanteAfip,
                    moneda: moneda,
                    tasa: cotizacion,
                    descuentoGlobal: descuento,
                    recargoGlobal: recargo,
                    copias: 1,
                    fechaEmision: fechaEmision,
                    notaMetadata: metadata,
                    itemsEnMonedaDestino: itemsEnMonedaDestino);
            }
        }
        else
        {
            // The ticket number comes from the snapshot, then the note, then the stub built by
            // CrearStub.
            var numeroInterno = snapshot.Context.NumeroInterno ?? nota.NumeroInterno ?? venta.NumeroInterno;

            if (formato == PdfHelper.TicketFormato.A4)
            {
                // The synchronous A4 generator runs on the thread pool. The token only stops it if
                // it is cancelled before the work starts.
                await Task.Run(() => HtmlInvoiceHelper.GenerarNoFiscalA4Pdf(
                    items,
                    venta,
                    total,
                    destino,
                    descuentoGlobal: descuento,
                    recargoGlobal: recargo,
                    moneda: moneda,
                    tasa: cotizacion,
                    fechaEmision: fechaEmision,
                    ticketId: numeroInterno,
                    copias: 1,
                    notaMetadata: metadata,
                    itemsEnMonedaDestino: itemsEnMonedaDestino), cancellationToken).ConfigureAwait(false);
            }
            else
            {
                PdfHelper.GenerarNoFiscal(
                    items,
                    venta,
                    total,
                    destino,
                    formato,
                    numeroInterno,
                    moneda,
                    cotizacion,
                    descuento,
                    recargo,
                    copias: 1,
                    fechaEmision: fechaEmision,
                    notaMetadata: metadata,
                    itemsEnMonedaDestino: itemsEnMonedaDestino);
            }
        }
    }

    /// <summary>
    /// Fills the sale stub the renderers need, taking snapshot values first, then note values, then
    /// defaults. The letter falls back to one derived from the voucher code, the payment method to
    /// Nota, and the seller to the note's creator or else the current user. The creator's role
    /// decides whether the seller's name is shown.
    /// </summary>
    private static MappingExtensions.ConfirmarVentaStub CrearStub(NotaPdfSnapshot snapshot, NotaAfip nota, string? creadorRol)
    {
        var letra = !string.IsNullOrWhiteSpace(snapshot.Context.Letra)
            ? snapshot.Context.Letra!
            : !string.IsNullOrWhiteSpace(nota.Letra)
                ? nota.Letra!
                : AfipNotaHelper.ObtenerLetraDesdeCodigo(snapshot.Context.TipoComprobanteAfip);

        var tipoDoc = MapearTipoDoc(snapshot.Context.DocTipoReceptor ?? nota.DocTipoReceptor);
        var condicionIva = MapearCondicionIva(snapshot.Context.CondicionIvaReceptor ?? nota.CondicionIvaReceptor);
        // A missing document number becomes 0 and is passed to the stub as the text 0.
        var docNumero = snapshot.Context.DocNroReceptor ?? nota.DocNroReceptor ?? 0L;
        var domicilio = snapshot.Context.DomicilioReceptor ?? nota.DomicilioReceptor ?? string.Empty;
        var metodoPago = !string.IsNullOrWhiteSpace(snapshot.Context.MetodoPago)
            ? snapshot.Context.MetodoPago!
            : !string.IsNullOrWhiteSpace(nota.MetodoPago)
                ? nota.MetodoPago!
                : "Nota";

        var stub = new MappingExtensions.ConfirmarVentaStub(
            letra,
            snapshot.Context.TipoComprobanteAfip,
            snapshot.Context.NombreReceptor ?? nota.NombreReceptor,
            tipoDoc,
            docNumero.ToString(),
            metodoPago,
            domicilio,
            condicionIva)
        {
            PuntoVentaAfip = snapshot.Context.PuntoVenta
        };

        // When neither the snapshot nor the note has an internal number, the padded fiscal number
        // is used, or a dash when there is no number.
        stub.NumeroInterno = snapshot.Context.NumeroInterno ?? nota.NumeroInterno ?? FormatearNumeroFiscal(nota);

        // Issuer fields come only from the snapshot, and blank ones become empty strings so the
        // stub never holds null for them.
        stub.EmisorRazonSocial = snapshot.Context.EmisorRazonSocial ?? string.Empty;
        stub.EmisorDomicilio = snapshot.Context.EmisorDomicilio ?? string.Empty;
        stub.EmisorCondicionIva = snapshot.Context.EmisorCondicionIva ?? string.Empty;
        stub.EmisorBusinessName = snapshot.Context.EmisorBusinessName ?? string.Empty;
        stub.EmisorBusinessAddress = snapshot.Context.EmisorBusinessAddress ?? string.Empty;
        stub.EmisorIngresosBrutos = snapshot.Context.EmisorIngresosBrutos ?? string.Empty;
        stub.EmisorProvincia = snapshot.Context.EmisorProvincia ?? string.Empty;
        stub.EmisorCuit = snapshot.Context.EmisorCuit ?? string.Empty;
        stub.EmisorFechaInicioActividades = snapshot.Context.EmisorFechaInicioActividades;
        stub.VendedorNombre = string.IsNullOrWhiteSpace(nota.CreadaPorUsuario)
            ? App.CurrentUser?.Username?.Trim() ?? string.Empty
            : nota.CreadaPorUsuario.Trim();
        stub.MostrarVendedorEnComprobante = UserRoleHelper.DebeMostrarVendedorEnComprobante(creadorRol);

        return stub;
    }

    /// <summary>
    /// A TipoNota text that names an enum member, in any casing, wins. Otherwise the type is
    /// inferred from the voucher type code.
    /// </summary>
    private static AfipNotaTipo InferirTipoNota(NotaAfip nota)
    {
        if (!string.IsNullOrWhiteSpace(nota.TipoNota) && Enum.TryParse<AfipNotaTipo>(nota.TipoNota, true, out var parsed))
        {
            return parsed;
        }

        return AfipNotaHelper.InferirTipoNota(nota.TipoCbte);
    }

    /// <summary>
    /// For example, point of sale 5 and number 77 give 0005-00000077, and a note without a number
    /// gives a dash.
    /// </summary>
    private static string FormatearNumeroFiscal(NotaAfip nota)
    {
        return nota.NumeroComprobante.HasValue
            ? $"{nota.PuntoVenta:D4}-{nota.NumeroComprobante.Value:D8}"
            : "—";
    }

    /// <summary>
    /// Any code not listed, including null, maps to the generic label Documento.
    /// </summary>
    private static string MapearTipoDoc(int? codigo)
        => codigo switch
        {
            80 => "CUIT",
            86 => "CUIL",
            96 => "DNI",
            99 => "Cons. Final",
            _ => "Documento"
        };

    /// <summary>
    /// Any code not listed, including null, maps to Consumidor Final.
    /// </summary>
    private static string MapearCondicionIva(int? codigo)
        => codigo switch
        {
            1 => "IVA Responsable Inscripto",
            4 => "IVA Sujeto Exento",
            5 => "Consumidor Final",
            6 => "Monotributo",
            7 => "Cliente del Exterior",
            8 => "Proveedor del exterior",
            9 => "Cliente del exterior",
            10 => "IVA liberado- Ley N°19.640",
            _ => "Consumidor Final"
        };

    /// <summary>
    /// Tries a general invariant-culture parse, assuming local time, then the ISO form with
    /// seconds, then the compact eight-digit form. Blank or unparseable text gives null.
    /// </summary>
    private static DateTime? ParseFecha(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return null;
        }

        if (DateTime.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
        {
            return parsed;
        }

        if (DateTime.TryParseExact(valor, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed))
        {
            return parsed;
        }

        if (DateTime.TryParseExact(valor, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Tries the compact eight-digit form first, then a general invariant-culture parse. Blank or
    /// unparseable text gives null.
    /// </summary>
    private static DateTime? ParseFechaCae(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return null;
        }

        if (DateTime.TryParseExact(valor, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return date;
        }

        if (DateTime.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Splits the text on the | character, trimming each part and dropping empty ones. For example,
    /// Obs A, then an empty segment, then Obs B gives two entries. Text that is blank or only
    /// separators gives null.
    /// </summary>
    private static IReadOnlyList<string>? ConstruirObservaciones(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return null;
        }

        var partes = texto
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();

        return partes.Count == 0 ? null : partes;
    }
}
