/*
 * Keeps a crash-recovery journal of checkout attempts. Each operation id gets its own
 * DPAPI-protected JSON file, named by the SHA-256 of that id. CreateAsync writes a Prepared
 * attempt only when no readable entry exists, and SaveAsync replaces an entry wholesale. GetAsync
 * and ListAsync read entries back and treat any unreadable or id-less file as absent. One
 * semaphore serializes all file access on an instance, and every write lands in a sibling .tmp
 * file first, which is then moved over the final name.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Journal file-based per-op que protege los attempts de cobro en curso
/// ante un cierre inesperado del proceso. Cada operacion activa vive en
/// su propio archivo protegido con DPAPI (<c>CurrentUser</c>) y se escribe por
/// replace atomico (temp + File.Move con overwrite). Los updates de operaciones
/// distintas ocurren en archivos separados.
/// </summary>
public sealed class PointJournalStore : IPointJournalStore
{
    /// <summary>
    /// Marks journal files: ListAsync only reads names ending in .entry, so leftover ".entry.tmp"
    /// files are never picked up as entries.
    /// </summary>
    private const string EntryExtension = ".entry";
    private const string TempExtension = ".tmp";

    /// <summary>
    /// Get-only properties stay out of the JSON, so only settable state round-trips; the same
    /// options are used for both writing and reading.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        IgnoreReadOnlyProperties = true
    };

    private readonly string _directory;
    /// <summary>
    /// A single-slot semaphore that serializes every read and write made through this instance; it
    /// does not coordinate with other instances or processes sharing the same directory.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PointJournalStore(string? directoryOverride = null)
    {
        // A null, empty or whitespace override falls back to a fixed journal folder under the
        // current user's local application data.
        _directory = string.IsNullOrWhiteSpace(directoryOverride)
            ? Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "JalraFen", "PRIRATO", "Point", "journal")
            : directoryOverride;
    }

    /// <summary>
    /// Returns null both when no entry file exists and when the file cannot be decoded, so callers
    /// cannot tell the two cases apart.
    /// </summary>
    public async Task<PointCheckoutAttempt?> GetAsync(string operationId, CancellationToken ct = default)
    {
        ValidateOperationId(operationId, nameof(operationId));
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var path = EntryPath(operationId);
            if (!File.Exists(path))
            {
                return null;
            }
            return await TryReadEntryAsync(path, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns an empty list when the directory does not exist; otherwise decodes every .entry file
    /// and silently skips the ones that cannot be read.
    /// </summary>
    public async Task<IReadOnlyList<PointCheckoutAttempt>> ListAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!Directory.Exists(_directory))
            {
                return System.Array.Empty<PointCheckoutAttempt>();
            }

            var entries = new List<(string Path, PointCheckoutAttempt Attempt)>();
            foreach (var path in Directory.EnumerateFiles(_directory))
            {
                ct.ThrowIfCancellationRequested();
                if (!path.EndsWith(EntryExtension, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var attempt = await TryReadEntryAsync(path, ct).ConfigureAwait(false);
                if (attempt != null)
                {
                    entries.Add((path, attempt));
                }
            }

            // Oldest UpdatedUtc comes first; the file path breaks ties, so attempts stamped at the
            // same instant keep a stable order across calls.
            return entries
                .OrderBy(e => e.Attempt.UpdatedUtc)
                .ThenBy(e => e.Path, System.StringComparer.OrdinalIgnoreCase)
                .Select(e => e.Attempt)
                .ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Replaces the whole entry for attempt.OperationId without looking at what was stored before,
    /// unlike CreateAsync.
    /// </summary>
    public async Task SaveAsync(PointCheckoutAttempt attempt, CancellationToken ct = default)
    {
        if (attempt == null)
        {
            throw new System.ArgumentNullException(nameof(attempt));
        }
        // A blank OperationId is rejected up front, since TryReadEntryAsync would discard such an
        // entry on every read anyway.
        ValidateOperationId(attempt.OperationId, nameof(attempt));

        // A default UpdatedUtc is stamped with the current time on a copy; any other value is
        // stored as given, so callers who set it decide the ListAsync order.
        var stored = attempt.UpdatedUtc == default
            ? CopyWithUpdatedUtc(attempt, System.DateTimeOffset.UtcNow)
            : attempt;

        // JSON encoding and DPAPI protection run before the gate is taken, which keeps the locked
        // section down to file I/O.
        var json = JsonSerializer.SerializeToUtf8Bytes(stored, SerializerOptions);
        var payload = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The directory is created on demand, so the very first save works even when the
            // journal folder does not exist yet.
            Directory.CreateDirectory(_directory);
            var finalPath = EntryPath(attempt.OperationId);
            var tempPath = finalPath + TempExtension;

            try
            {
                using (var stream = new FileStream(
                    tempPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 4096,
                    FileOptions.Asynchronous))
                {
                    await stream.WriteAsync(payload, ct).ConfigureAwait(false);
                    // flushToDisk asks the OS to push the temp file to storage before the move
                    // exposes it under the final name.
                    stream.Flush(flushToDisk: true);
                }
                // File.Move(overwrite: true) cubre replace atomico y path
                // first-save.
                File.Move(tempPath, finalPath, overwrite: true);
            }
            catch
            {
                // On any failure the temp file is removed and the exception rethrown; if the move
                // never ran, an existing .entry file keeps its previous content.
                TryDelete(tempPath);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Idempotent per operation id: a repeat call returns the stored attempt, so the preparation
    /// values from later calls are ignored. An existing file that cannot be decoded is overwritten
    /// instead.
    /// </summary>
    public async Task<PointCheckoutAttempt> CreateAsync(string operationId, PointCheckoutPreparation preparation, CancellationToken ct = default)
    {
        ValidateOperationId(operationId, nameof(operationId));
        if (preparation == null)
        {
            throw new System.ArgumentNullException(nameof(preparation));
        }

        var now = System.DateTimeOffset.UtcNow;
        // Null preparation strings become empty strings; CreatedUtc and UpdatedUtc share a single
        // timestamp.
        var attempt = new PointCheckoutAttempt
        {
            OperationId = operationId,
            Phase = PointCheckoutPhase.Prepared,
            Amount = preparation.Amount,
            Currency = preparation.Currency ?? string.Empty,
            TerminalId = preparation.TerminalId ?? string.Empty,
            DatasetId = preparation.DatasetId ?? string.Empty,
            DraftHash = preparation.DraftHash ?? string.Empty,
            SourceFingerprint = preparation.SourceFingerprint ?? string.Empty,
            CreatedUtc = now,
            UpdatedUtc = now
        };
        var payload = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(attempt, SerializerOptions), null, DataProtectionScope.CurrentUser);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Bajo el mismo gate: si otro llamado ya creó la entrada (y se puede leer), se devuelve
            // la existente sin pisarla.
            var finalPath = EntryPath(operationId);
            if (File.Exists(finalPath)
                && await TryReadEntryAsync(finalPath, ct).ConfigureAwait(false) is { } existing)
            {
                return existing;
            }

            Directory.CreateDirectory(_directory);
            var tempPath = finalPath + TempExtension;
            try
            {
                await File.WriteAllBytesAsync(tempPath, payload, ct).ConfigureAwait(false);
                File.Move(tempPath, finalPath, overwrite: true);
            }
            catch
            {
                TryDelete(tempPath);
                throw;
            }

            return attempt;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static void ValidateOperationId(string operationId, string paramName)
    {
        if (string.IsNullOrWhiteSpace(operationId))
        {
            throw new System.ArgumentException("El OperationId es obligatorio para el journal Point.", paramName);
        }
    }

    private string EntryPath(string operationId)
    {
        // SHA256 de OperationId para path deterministico, corto y fijo. Evita
        // toda issue de filesystem (caracteres especiales, longitud,
        // case-sensitivity).
        var raw = Encoding.UTF8.GetBytes(operationId);
        // Any id yields 32 hash bytes, written as 64 lowercase hex characters followed by
        // ".entry".
        var hash = SHA256.HashData(raw);
        var hex = System.Convert.ToHexString(hash).ToLowerInvariant();
        return Path.Combine(_directory, hex + EntryExtension);
    }

    /// <summary>
    /// Lee y desprotege un archivo de entrada per-op. Devuelve null cuando el
    /// payload DPAPI es ilegible (tampered, de otro usuario o corrupto) o no
    /// tiene OperationId. El caller lo trata como entrada faltante.
    /// </summary>
    private static async Task<PointCheckoutAttempt?> TryReadEntryAsync(string path, CancellationToken ct)
    {
        try
        {
            var payload = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            var json = ProtectedData.Unprotect(payload, null, DataProtectionScope.CurrentUser);
            var attempt = JsonSerializer.Deserialize<PointCheckoutAttempt>(json, SerializerOptions);
            // A JSON null, or an entry whose OperationId is blank after deserialization, is
            // reported as null just like a missing file.
            return string.IsNullOrWhiteSpace(attempt?.OperationId) ? null : attempt;
        }
        catch (System.OperationCanceledException)
        {
            // Cancellation is rethrown so callers can abort; every other failure (I/O, DPAPI or
            // JSON) becomes null.
            throw;
        }
        catch
        {
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort. Un temporal zombie queda tapado por el proximo
            // SaveAsync del mismo OperationId (File.Move overwrite) y por el
            // filtro EntryExtension de ListAsync.
        }
    }

    /// <summary>
    /// Every property is copied except UpdatedUtc. A new settable property on PointCheckoutAttempt
    /// must be added here too, or saves made with a default UpdatedUtc will drop it.
    /// </summary>
    private static PointCheckoutAttempt CopyWithUpdatedUtc(PointCheckoutAttempt source, System.DateTimeOffset updatedUtc)
    {
        // Copia defensiva: evita mutar el objeto del caller.
        return new PointCheckoutAttempt
        {
            OperationId = source.OperationId,
            Phase = source.Phase,
            Amount = source.Amount,
            Currency = source.Currency,
            TerminalId = source.TerminalId,
            OrderId = source.OrderId,
            PaymentId = source.PaymentId,
            StatusDetail = source.StatusDetail,
            VentaId = source.VentaId,
            AckPending = source.AckPending,
            ContextChanged = source.ContextChanged,
            AttemptSequence = source.AttemptSequence,
            UpdatedUtc = updatedUtc,
            DatasetId = source.DatasetId,
            DeviceId = source.DeviceId,
            DraftHash = source.DraftHash,
            Environment = source.Environment,
            SourceFingerprint = source.SourceFingerprint,
            CreatedUtc = source.CreatedUtc,
            LastError = source.LastError
        };
    }
}
