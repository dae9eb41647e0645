using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace sistemaStock.Helpers;

/// <summary>
/// Caché local de la última validación exitosa de la licencia (demo o completa), para arrancar
/// sin conexión durante un plazo de gracia. Va cifrado con DPAPI del usuario actual y ligado a la
/// clave (por su hash) y al equipo; fuera del plazo, con el reloj atrasado o en otro equipo no
/// sirve y hay que validar en línea.
/// </summary>
internal static class LicenseOfflineCacheHelper
{
    /// <summary>Plazo sin conexión de una licencia completa desde su última validación.</summary>
    public static readonly TimeSpan FullOfflineGrace = TimeSpan.FromDays(7);

    /// <summary>Plazo sin conexión de una demo desde su última validación (nunca pasa su vencimiento).</summary>
    public static readonly TimeSpan DemoOfflineGrace = TimeSpan.FromDays(1);

    /// <summary>Un reloj hasta cinco minutos detrás de la validación se tolera; más, es un retroceso.</summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("prirato.license.offline.v1");

    private static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "prirato", "license.offline");

    public sealed class LicenseOfflineCacheEntry
    {
        public string Mode { get; set; } = string.Empty;
        public string KeyHash { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string? Status { get; set; }
        public DateTimeOffset ValidatedAtUtc { get; set; }
        public DateTimeOffset? ExpiresAtUtc { get; set; }
        public DateTimeOffset? UpdatesUntilUtc { get; set; }
    }

    public sealed class OfflineLicenseCacheDecision
    {
        public bool CanUse { get; init; }
        public string Reason { get; init; } = string.Empty;
        public LicenseOfflineCacheEntry? Entry { get; init; }
        public DateTimeOffset NowUtc { get; init; }
        public DateTimeOffset? AllowedUntilUtc { get; init; }

        public string ToLogSummary() =>
            $"CanUse={(CanUse ? "SI" : "NO")};Reason={Reason};Mode={Entry?.Mode ?? "-"};" +
            $"AllowedUntilUtc={AllowedUntilUtc?.ToString("O", CultureInfo.InvariantCulture) ?? "-"}";
    }

    public static bool SaveDemoLicense(string key, string deviceId, DateTimeOffset validatedAtUtc, DateTimeOffset expireAtUtc, out string error)
        => Save(new LicenseOfflineCacheEntry
        {
            Mode = "Demo",
            KeyHash = HashKey(key),
            DeviceId = deviceId ?? string.Empty,
            Status = "demo",
            ValidatedAtUtc = validatedAtUtc.ToUniversalTime(),
            ExpiresAtUtc = expireAtUtc.ToUniversalTime()
        }, out error);

    public static bool SaveFullLicense(
        string key,
        string deviceId,
        string? status,
        DateTimeOffset validatedAtUtc,
        DateTimeOffset? expireAtUtc,
        out string error,
        DateTimeOffset? updatesUntilUtc = null)
        => Save(BuildFullEntry(key, deviceId, status, validatedAtUtc, expireAtUtc, updatesUntilUtc), out error);

    internal static LicenseOfflineCacheEntry BuildFullEntry(
        string key, string deviceId, string? status, DateTimeOffset validatedAtUtc, DateTimeOffset? expireAtUtc, DateTimeOffset? updatesUntilUtc)
        => new()
        {
            Mode = "Full",
            KeyHash = HashKey(key),
            DeviceId = deviceId ?? string.Empty,
            Status = status,
            ValidatedAtUtc = validatedAtUtc.ToUniversalTime(),
            ExpiresAtUtc = expireAtUtc?.ToUniversalTime(),
            UpdatesUntilUtc = updatesUntilUtc?.ToUniversalTime()
        };

    /// <summary>Lee el caché y decide si autoriza este arranque sin conexión.</summary>
    public static OfflineLicenseCacheDecision TryUse(string key, string mode, string deviceId)
        => Evaluate(Read(out var reason), reason, key, mode, deviceId, DateTimeOffset.UtcNow);

    public static void Delete()
    {
        try
        {
            if (File.Exists(CachePath)) File.Delete(CachePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Advertencia("Licencia", "BorrarCacheOffline", "No se pudo borrar el caché offline de licencia.",
                resultado: "FALLA", extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name });
        }
    }

    /// <summary>
    /// Reglas del caché: la misma clave, modo y equipo; el reloj no anterior a la validación; y
    /// dentro del plazo de gracia sin pasar el vencimiento de la licencia.
    /// </summary>
    internal static OfflineLicenseCacheDecision Evaluate(
        LicenseOfflineCacheEntry? entry, string? readFailure, string key, string mode, string deviceId, DateTimeOffset nowUtc)
    {
        OfflineLicenseCacheDecision Deny(string reason, DateTimeOffset? allowedUntil = null) =>
            new() { CanUse = false, Reason = reason, Entry = entry, NowUtc = nowUtc, AllowedUntilUtc = allowedUntil };

        if (entry == null) return Deny(readFailure ?? "NO_CACHE");
        if (!string.Equals(entry.Mode, mode, StringComparison.OrdinalIgnoreCase)) return Deny("MODE_MISMATCH");
        if (string.IsNullOrWhiteSpace(key) || !string.Equals(entry.KeyHash, HashKey(key), StringComparison.Ordinal))
            return Deny("KEY_MISMATCH");
        if (string.IsNullOrWhiteSpace(deviceId) || !string.Equals(entry.DeviceId, deviceId, StringComparison.Ordinal))
            return Deny("DEVICE_MISMATCH");

        var grace = string.Equals(mode, "Demo", StringComparison.OrdinalIgnoreCase) ? DemoOfflineGrace : FullOfflineGrace;
        var allowedUntil = entry.ValidatedAtUtc + grace;
        if (entry.ExpiresAtUtc.HasValue && entry.ExpiresAtUtc.Value < allowedUntil)
            allowedUntil = entry.ExpiresAtUtc.Value;

        if (nowUtc < entry.ValidatedAtUtc - ClockTolerance) return Deny("CLOCK_ROLLBACK", allowedUntil);
        if (nowUtc > allowedUntil) return Deny("EXPIRED", allowedUntil);

        return new OfflineLicenseCacheDecision
        {
            CanUse = true, Reason = "OK", Entry = entry, NowUtc = nowUtc, AllowedUntilUtc = allowedUntil
        };
    }

    private static bool Save(LicenseOfflineCacheEntry entry, out string error)
    {
        error = string.Empty;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            var json = JsonSerializer.SerializeToUtf8Bytes(entry);
            var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            ConfigSecurity.WriteAtomicWithBackup(CachePath, protectedBytes);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException)
        {
            error = ex.Message;
            return false;
        }
    }

    private static LicenseOfflineCacheEntry? Read(out string? failure)
    {
        failure = null;
        try
        {
            if (!File.Exists(CachePath))
            {
                failure = "NO_CACHE";
                return null;
            }

            var json = ProtectedData.Unprotect(File.ReadAllBytes(CachePath), Entropy, DataProtectionScope.CurrentUser);
            var entry = JsonSerializer.Deserialize<LicenseOfflineCacheEntry>(json);
            if (entry == null) failure = "UNREADABLE";
            return entry;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
                                       or JsonException or PlatformNotSupportedException)
        {
            failure = "UNREADABLE";
            return null;
        }
    }

    private static string HashKey(string key)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((key ?? string.Empty).Trim().ToUpperInvariant())));
}
