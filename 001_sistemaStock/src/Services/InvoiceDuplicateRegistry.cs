/*
 * Keeps a JSON file of confirmed purchase invoices and answers whether an incoming invoice was
 * already confirmed. Record appends an entry with the trimmed supplier and number, an optional
 * content hash and the local time. Find looks an invoice up first by normalized supplier plus
 * number and then by hash. Both read the whole file under one lock, and Record rewrites the file
 * through a temporary copy.
 */
using sistemaStock.Helpers;
using sistemaStock.Services.Invoice;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace sistemaStock.Services;

internal sealed class InvoiceRegistryEntry
{
    public string Proveedor { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;
    public string? Sha256 { get; set; }
    public DateTime ConfirmadaEn { get; set; }
}

internal sealed class InvoiceDuplicateRegistry
{
    private readonly string _path;
    /// <summary>
    /// Serializes Find and the load-modify-save step of Record on this instance, so two Record
    /// calls on the same object cannot drop each other's entry.
    /// </summary>
    private readonly object _gate = new();

    public InvoiceDuplicateRegistry(string path)
    {
        _path = path;
    }

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalraFen",
        "PRIRATO",
        "facturas-compra-confirmadas.json");

    public InvoiceRegistryEntry? Find(string? proveedor, string? numero, string? sha256)
    {
        lock (_gate)
        {
            List<InvoiceRegistryEntry> entries;
            try
            {
                // Load has already logged the problem; an unreadable registry makes Find report no
                // duplicate instead of throwing.
                entries = Load();
            }
            catch
            {
                return null;
            }
            string supplierKey = NormalizeSupplier(proveedor);
            string numberKey = NormalizeNumber(numero);
            // Both keys must be non-empty, so an invoice missing its supplier or its number never
            // matches by data and can only be found by hash.
            if (supplierKey.Length > 0 && numberKey.Length > 0)
            {
                InvoiceRegistryEntry? byData = entries.FirstOrDefault(e =>
                    NormalizeSupplier(e.Proveedor) == supplierKey &&
                    NormalizeNumber(e.Numero) == numberKey);
                if (byData != null)
                    return byData;
            }

            if (!string.IsNullOrWhiteSpace(sha256))
                return entries.FirstOrDefault(e => string.Equals(e.Sha256, sha256, StringComparison.OrdinalIgnoreCase));
            return null;
        }
    }

    public void Record(string? proveedor, string? numero, string? sha256)
    {
        lock (_gate)
        {
            try
            {
                // A read failure here goes to the catch below, so the new entry is dropped with a
                // warning and the existing file is not rewritten.
                List<InvoiceRegistryEntry> entries = Load();
                entries.Add(new InvoiceRegistryEntry
                {
                    Proveedor = proveedor?.Trim() ?? string.Empty,
                    Numero = numero?.Trim() ?? string.Empty,
                    Sha256 = string.IsNullOrWhiteSpace(sha256) ? null : sha256,
                    ConfirmadaEn = DateTime.Now
                });
                Save(entries);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Facturas", "RegistroDuplicados", "No se pudo registrar la factura confirmada: " + ex.GetType().Name);
            }
        }
    }

    public static string? ComputeSha256(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            using SHA256 sha = SHA256.Create();
            // Convert.ToHexString gives 64 upper-case hex characters; any I/O or access error
            // returns null, leaving the invoice without a hash.
            return Convert.ToHexString(sha.ComputeHash(stream));
        }
        catch
        {
            return null;
        }
    }

    public static string? ComputeSha256(IReadOnlyList<string> paths) =>
        InvoiceResultCache.ComputeKey(paths);

    internal static string NormalizeSupplier(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var sb = new StringBuilder();
        // Example: "Café & Cía. S.A." splits é into e plus an accent mark, marks are dropped,
        // other non-alphanumerics become spaces and runs of spaces collapse, giving "cafe cia s
        // a".
        string decomposed = value.Normalize(NormalizationForm.FormD);
        foreach (char c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }

        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    internal static string NormalizeNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Splits on runs of non-letter, non-digit characters and strips leading zeros from each
        // part, so "A-0001 / 00000123" and "a 0001-123" both become "A-1-123"; an all-zero part
        // such as "000" becomes "0".
        IEnumerable<string> parts = Regex.Split(value, @"[^\p{L}\p{N}]+")
            .Where(p => p.Length > 0)
            .Select(s => s.TrimStart('0'))
            .Select(s => s.Length == 0 ? "0" : s.ToUpperInvariant());
        return string.Join('-', parts);
    }

    private List<InvoiceRegistryEntry> Load()
    {
        try
        {
            if (!File.Exists(_path))
                return new List<InvoiceRegistryEntry>();
            // A missing or empty file counts as an empty registry and malformed entries are
            // skipped; a file that cannot be read is reported to the caller.
            return JsonConvert.DeserializeObject<List<InvoiceRegistryEntry>>(File.ReadAllText(_path),
                       new JsonSerializerSettings { Error = (_, e) => e.ErrorContext.Handled = true })
                ?? new List<InvoiceRegistryEntry>();
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Facturas", "RegistroDuplicados", "Registro de facturas ilegible, se ignora: " + ex.GetType().Name);
            // Rethrown so that Record skips saving instead of treating the file as empty and
            // rewriting it with only the new entry.
            throw;
        }
    }

    private void Save(List<InvoiceRegistryEntry> entries)
    {
        string? dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // The full JSON goes to a uniquely named file first and File.Replace or File.Move then
        // swaps it in, so a failed write leaves the previous registry in place.
        string tempPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempPath, JsonConvert.SerializeObject(entries, Formatting.Indented));
            if (File.Exists(_path))
                File.Replace(tempPath, _path, null);
            else
                File.Move(tempPath, _path);
        }
        finally
        {
            // After a successful swap the temporary file is gone; this only cleans up after a
            // failure, and its own errors are ignored so the original exception propagates.
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
            }
        }
    }
}
