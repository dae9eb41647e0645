using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using sistemaStock.Helpers;

namespace sistemaStock.Services;

/// <summary>
/// Política de gracia tras aceptar en línea: si el usuario YA aceptó con esta licencia y dispositivo y la nube está
/// inalcanzable, permite el arranque hasta <see cref="GraceDuration"/> sin contador de "usos".
/// </summary>
internal sealed class LegalOfflineGrace
{
    /// <summary>
    /// Example: grace anchored at 2 p.m. UTC on day 1 runs until 2 p.m. UTC on day 15, and a start
    /// at exactly that instant is refused because the comparison is strict.
    /// </summary>
    internal static readonly TimeSpan GraceDuration = TimeSpan.FromDays(14);
    internal const string FileName = "legal-acceptance.json";

    private readonly string _path;

    internal LegalOfflineGrace(string directory)
    {
        _path = Path.Combine(directory, FileName);
    }

    /// <summary>
    /// Compara ORDINAL con el hash de la licencia/dispositivo actual: aceptar con una licencia y validar otra no debe hacer
    /// match. <see cref="TryLoad"/> nunca lanza.
    /// </summary>
    internal bool HasPriorAcceptance(string licenseKey, string deviceId)
        => TryLoad(out Record? record) && Matches(record!, licenseKey, deviceId);

    internal void RecordAcceptance(string licenseKey, string deviceId, string docVersion, DateTime nowUtc)
    {
        Save(NewRecord(licenseKey, deviceId, docVersion, nowUtc));
    }

    /// <summary>
    /// Writes a record only when none matches this licence and device, so an existing grace anchor
    /// survives.
    /// </summary>
    internal void EnsureRecorded(string licenseKey, string deviceId, string docVersion, DateTime nowUtc)
    {
        if (TryLoad(out Record? existing) && Matches(existing!, licenseKey, deviceId))
            return;

        RecordAcceptance(licenseKey, deviceId, docVersion, nowUtc);
    }

    /// <summary>
    /// Indica si la gracia sigue vigente. Si es el primer uso de la gracia, ancla el inicio.
    /// Si el archivo falta, está corrompido o pertenece a otra licencia/dispositivo, inicializa la gracia para la
    /// licencia/dispositivo actuales.
    /// </summary>
    internal bool TryUseGrace(string licenseKey, string deviceId, DateTime nowUtc, out DateTime graceUntilUtc)
    {
        // A missing, unreadable or foreign record is replaced by a fresh one with an empty doc
        // version; that overwrites the other licence's record on save.
        Record record = TryLoad(out Record? existing) && Matches(existing!, licenseKey, deviceId)
            ? existing!
            : NewRecord(licenseKey, deviceId, string.Empty, nowUtc);

        // A null or unparsable anchor means grace starts now and is saved at once. A later call
        // then reuses the stored start instead of restarting it.
        if (!DateTime.TryParse(record.OfflineGraceStartedUtc, null, DateTimeStyles.RoundtripKind, out DateTime started))
        {
            started = nowUtc;
            record.OfflineGraceStartedUtc = nowUtc.ToUniversalTime().ToString("O");
            Save(record);
        }

        graceUntilUtc = started.ToUniversalTime() + GraceDuration;
        return nowUtc.ToUniversalTime() < graceUntilUtc;
    }

    /// <summary>Limpia el ancla tras una aceptación exitosa en línea (el usuario volvió a estar online).</summary>
    internal void ClearGrace()
    {
        if (!TryLoad(out Record? record) || record!.OfflineGraceStartedUtc is null)
            return;

        record.OfflineGraceStartedUtc = null;
        Save(record);
    }

    private static Record NewRecord(string licenseKey, string deviceId, string docVersion, DateTime nowUtc)
        => new()
        {
            LicenseHash = Hash(licenseKey),
            DeviceHash = Hash(deviceId),
            DocVersion = docVersion,
            AcceptedAtUtc = nowUtc.ToUniversalTime().ToString("O"),
            OfflineGraceStartedUtc = null
        };

    private static bool Matches(Record record, string licenseKey, string deviceId)
        => string.Equals(record.LicenseHash, Hash(licenseKey), StringComparison.Ordinal)
           && string.Equals(record.DeviceHash, Hash(deviceId), StringComparison.Ordinal);

    /// <summary>
    /// Trimming makes keys that differ only in surrounding whitespace match; null hashes the same
    /// as an empty string.
    /// </summary>
    private static string Hash(string? value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((value ?? string.Empty).Trim()))).ToLowerInvariant();
    }

    private bool TryLoad(out Record? record)
    {
        record = null;
        try
        {
            if (!File.Exists(_path))
                return false;

            record = JsonSerializer.Deserialize<Record>(File.ReadAllText(_path));
            return record is not null;
        }
        catch
        {
            record = null;
            return false;
        }
    }

    private void Save(Record record)
    {
        // Escritura atómica para no dejar el archivo a medio escribir.
        IncidentOutbox.WriteAtomic(_path, JsonSerializer.Serialize(record));
    }

    private sealed class Record
    {
        public string LicenseHash { get; set; } = string.Empty;
        public string DeviceHash { get; set; } = string.Empty;
        public string DocVersion { get; set; } = string.Empty;
        public string AcceptedAtUtc { get; set; } = string.Empty;
        public string? OfflineGraceStartedUtc { get; set; }
    }
}
