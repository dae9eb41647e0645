/*
 * Resolves a stable per-machine device identifier and records how it was chosen. Resolution first
 * inspects the candidate device.id files, each holding the id, a salted SHA-256 signature and a
 * machine-keyed HMAC seal, and takes the first usable one. Failing that, it takes the user setting
 * when it matches a computed fingerprint, and otherwise a fingerprint hashed from WMI serials, an
 * optional MAC address and the registry MachineGuid. Finalizing writes a non-file id back to the
 * first writable file location and stores any id in user settings, so later calls resolve it from
 * the file. The diagnostic records carry every intermediate value, masked, for logging.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace sistemaStock.Helpers;

/// <summary>
/// Helper centralizado para generar un identificador estable de dispositivo.
/// </summary>
public static class DeviceFingerprint
{
    /// <summary>
    /// Chooses which computed fingerprint is preferred when neither a usable file nor a trusted
    /// setting exists; LegacyWithMac is preferred only when license.dat exists.
    /// </summary>
    private enum FingerprintMode
    {
        LegacyWithMac,
        Macless
    }

    /// <summary>
    /// Feeds both the file signature and the HMAC seal key; changing it makes every existing
    /// device.id file fail signature validation with INVALID_SIGNATURE.
    /// </summary>
    private const string SignatureSalt = "prirato_signature_v1";

    /// <summary>
    /// Obtiene el deviceId actual.
    /// Prioridad de resolución: device.id existente > ajuste persistido confiable > huella actual sintética.
    /// </summary>
    public static string GetDeviceId()
    {
        // Finalizing has side effects, so even this plain getter can write a device.id file and
        // save user settings.
        return FinalizeResolvedDeviceId(ResolveDeviceIdDiagnostics());
    }

    /// <summary>
    /// Does the same work as GetDeviceId but returns the diagnostics; they describe the id before
    /// finalizing, not the persistence outcome.
    /// </summary>
    public static DeviceIdResolutionDiagnostics EnsureDeviceIdAndGetDiagnostics()
    {
        var diagnostics = ResolveDeviceIdDiagnostics();
        FinalizeResolvedDeviceId(diagnostics);
        return diagnostics;
    }

    /// <summary>
    /// Does not persist the resolved id or update settings, although inspecting the files can still
    /// rewrite a file's local seal through TryUpgradeLocalSeal.
    /// </summary>
    public static DeviceIdResolutionDiagnostics GetDeviceIdResolutionDiagnostics()
    {
        return ResolveDeviceIdDiagnostics();
    }

    /// <summary>
    /// One entry per candidate path, in GetDeviceIdFilePaths order. IsUsable is true only after the
    /// signature matches and the seal is missing, valid, or repairable because the id matches a
    /// current fingerprint. StoredId can be set on unusable entries, for example with
    /// INVALID_LOCAL_SEAL.
    /// </summary>
    public readonly record struct DeviceIdFileDiagnostics(
        string Path,
        bool Exists,
        bool IsUsable,
        string? StoredId,
        string Status,
        string? Detail)
    {
        /// <summary>
        /// The path is sanitized and the id masked, so the summary can go into logs; null values
        /// print as "-".
        /// </summary>
        public string ToSummary()
        {
            return $"Path={LogSanitizer.SafePath(Path)};Exists={(Exists ? "SI" : "NO")};Usable={(IsUsable ? "SI" : "NO")};Status={Status};StoredId={(StoredId is null ? "-" : SafeLogRedactor.MaskIdentifier(StoredId))};Detail={Detail ?? "-"}";
        }
    }

    /// <summary>
    /// Holds both computed fingerprints and their errors even when a file or setting decided the
    /// result, so a log shows which fingerprint the stored id would match.
    /// </summary>
    public readonly record struct DeviceIdResolutionDiagnostics(
        string ResolvedDeviceId,
        string Source,
        string? SourcePath,
        string PreferredFingerprintMode,
        bool LicenseFilePresent,
        string? SettingsPersistedDeviceId,
        bool SettingsPersistedDeviceIdTrusted,
        string SettingsTrustReason,
        string? ComputedLegacyWithMacDeviceId,
        string? ComputedMaclessDeviceId,
        string? ComputedLegacyWithMacError,
        string? ComputedMaclessError,
        IReadOnlyList<DeviceIdFileDiagnostics> FileDiagnostics)
    {
        /// <summary>
        /// File entries become PersistedDeviceIdFile1, 2 and 3, numbered from one in candidate-path
        /// order.
        /// </summary>
        public Dictionary<string, string> ToLogExtra()
        {
            var extra = new Dictionary<string, string>
            {
                ["DeviceIdResolved"] = SafeLogRedactor.MaskIdentifier(ResolvedDeviceId),
                ["DeviceIdSource"] = Source,
                ["DeviceIdSourcePath"] = LogSanitizer.SafePath(SourcePath),
                ["DeviceIdPreferredMode"] = PreferredFingerprintMode,
                ["LicenseDatPresent"] = LicenseFilePresent ? "SI" : "NO",
                ["SettingsPersistedDeviceId"] = SafeLogRedactor.MaskIdentifier(SettingsPersistedDeviceId),
                ["SettingsPersistedDeviceIdTrusted"] = SettingsPersistedDeviceIdTrusted ? "SI" : "NO",
                ["SettingsTrustReason"] = SettingsTrustReason,
                ["ComputedDeviceIdLegacyWithMac"] = SafeLogRedactor.MaskIdentifier(ComputedLegacyWithMacDeviceId),
                ["ComputedDeviceIdMacless"] = SafeLogRedactor.MaskIdentifier(ComputedMaclessDeviceId),
                ["ComputedDeviceIdLegacyWithMacError"] = ComputedLegacyWithMacError,
                ["ComputedDeviceIdMaclessError"] = ComputedMaclessError
            };

            for (var index = 0; index < FileDiagnostics.Count; index++)
            {
                extra[$"PersistedDeviceIdFile{index + 1}"] = FileDiagnostics[index].ToSummary();
            }

            return extra;
        }
    }

    /// <summary>
    /// The label is the raw machine name and plays no part in the fingerprint hash unless every
    /// hardware source is empty.
    /// </summary>
    public static string GetDeviceLabel()
    {
        return Environment.MachineName;
    }

    /// <summary>
    /// Returns true when the trimmed id equals, ordinally and case-sensitively, the first usable
    /// persisted id, the with-MAC fingerprint or the MAC-less fingerprint. Each check sits in its
    /// own try, so one failure does not skip the next.
    /// </summary>
    public static bool IsCurrentMachineDeviceId(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;

        var normalized = deviceId.Trim();

        try
        {
            // Computes both fingerprints internally and may rewrite a file's seal as a side effect
            // of inspection.
            var persisted = LoadPersistedDeviceId();
            if (!string.IsNullOrWhiteSpace(persisted) && string.Equals(persisted, normalized, StringComparison.Ordinal))
                return true;
        }
        catch
        {
            // Si no se puede leer el archivo persistido seguimos comparando con la huella sintética.
        }

        try
        {
            if (string.Equals(BuildDeviceId(includeMac: true), normalized, StringComparison.Ordinal))
                return true;
        }
        catch
        {
            // Fallback sin MAC si el legacy no puede calcularse.
        }

        try
        {
            if (string.Equals(BuildDeviceId(includeMac: false), normalized, StringComparison.Ordinal))
                return true;
        }
        catch
        {
            // Si tampoco se puede calcular el macless, no hay más fallback seguro.
        }

        return false;
    }

    private static DeviceIdResolutionDiagnostics ResolveDeviceIdDiagnostics()
    {
        // The license file only affects which fingerprint is preferred in the last fallback; it
        // does not rank files or settings.
        var licenseFilePresent = IsLicensePersisted();
        var preferredFingerprintMode = licenseFilePresent
            ? FingerprintMode.LegacyWithMac
            : FingerprintMode.Macless;
        var preferredFingerprintModeLabel = preferredFingerprintMode == FingerprintMode.LegacyWithMac
            ? nameof(FingerprintMode.LegacyWithMac)
            : nameof(FingerprintMode.Macless);
        var settingsDeviceIdRaw = LoadDeviceIdFromSettingsRaw();
        // Both fingerprints are computed up front, with errors captured rather than thrown,
        // because seal repair and settings trust both compare against them.
        var computedLegacyWithMacDeviceId = TryBuildDeviceId(includeMac: true, out var computedLegacyWithMacError);
        var computedMaclessDeviceId = TryBuildDeviceId(includeMac: false, out var computedMaclessError);
        // Inspection can rewrite seals on disk, so merely resolving the id may modify device.id
        // files.
        var fileDiagnostics = InspectPersistedDeviceIdFiles(computedLegacyWithMacDeviceId, computedMaclessDeviceId);
        // When no entry is usable this yields the default struct (IsUsable false, StoredId null),
        // which makes the check below fall through.
        var firstUsableFile = fileDiagnostics.FirstOrDefault(item => item.IsUsable);
        // Trust is evaluated even when a file wins, so the diagnostics always report whether the
        // setting agrees.
        var (settingsDeviceIdTrusted, settingsTrustReason) = DetermineSettingsTrust(
            settingsDeviceIdRaw,
            firstUsableFile.StoredId,
            computedLegacyWithMacDeviceId,
            computedMaclessDeviceId);

        if (firstUsableFile.IsUsable && !string.IsNullOrWhiteSpace(firstUsableFile.StoredId))
        {
            return new DeviceIdResolutionDiagnostics(
                firstUsableFile.StoredId,
                "PersistedFile",
                firstUsableFile.Path,
                preferredFingerprintModeLabel,
                licenseFilePresent,
                settingsDeviceIdRaw,
                settingsDeviceIdTrusted,
                settingsTrustReason,
                computedLegacyWithMacDeviceId,
                computedMaclessDeviceId,
                computedLegacyWithMacError,
                computedMaclessError,
                fileDiagnostics);
        }

        // Here no usable file exists, so the setting is trusted only if it equals one of the
        // computed fingerprints. For example, it can restore a with-MAC id when the preferred mode
        // is Macless.
        if (settingsDeviceIdTrusted && !string.IsNullOrWhiteSpace(settingsDeviceIdRaw))
        {
            return new DeviceIdResolutionDiagnostics(
                settingsDeviceIdRaw.Trim(),
                "Settings.PersistedDeviceId",
                null,
                preferredFingerprintModeLabel,
                licenseFilePresent,
                settingsDeviceIdRaw,
                settingsDeviceIdTrusted,
                settingsTrustReason,
                computedLegacyWithMacDeviceId,
                computedMaclessDeviceId,
                computedLegacyWithMacError,
                computedMaclessError,
                fileDiagnostics);
        }

        // Example: with no license.dat the mode is Macless, and if the MAC-less build threw, the
        // with-MAC result is used instead.
        var resolvedDeviceId = preferredFingerprintMode == FingerprintMode.LegacyWithMac
            ? computedLegacyWithMacDeviceId ?? computedMaclessDeviceId
            : computedMaclessDeviceId ?? computedLegacyWithMacDeviceId;
        var source = preferredFingerprintMode == FingerprintMode.LegacyWithMac
            ? "HardwareFingerprint.LegacyWithMac"
            : "HardwareFingerprint.Macless";

        // Reached only when both fingerprint builds failed; the raw machine name is returned with
        // no DID_ prefix and no hashing.
        if (string.IsNullOrWhiteSpace(resolvedDeviceId))
        {
            resolvedDeviceId = Environment.MachineName;
            source = "Environment.MachineNameFallback";
        }

        return new DeviceIdResolutionDiagnostics(
            resolvedDeviceId,
            source,
            null,
            preferredFingerprintModeLabel,
            licenseFilePresent,
            settingsDeviceIdRaw,
            settingsDeviceIdTrusted,
            settingsTrustReason,
            computedLegacyWithMacDeviceId,
            computedMaclessDeviceId,
            computedLegacyWithMacError,
            computedMaclessError,
            fileDiagnostics);
    }

    /// <summary>
    /// Writes the resolved id to settings and, unless it came from a file, to disk. This pins it so
    /// later hardware or MAC changes keep returning the same id.
    /// </summary>
    private static string FinalizeResolvedDeviceId(DeviceIdResolutionDiagnostics diagnostics)
    {
        // A default-constructed diagnostics value has a null id, so it is guarded before trimming;
        // a blank id is rebuilt with the MAC included, and that build can throw.
        var deviceId = diagnostics.ResolvedDeviceId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(deviceId))
            deviceId = BuildDeviceId(includeMac: true);

        // A file-sourced id is not rewritten, which keeps that file's existing signature and seal;
        // only the settings copy is synced.
        if (string.Equals(diagnostics.Source, "PersistedFile", StringComparison.Ordinal))
        {
            TryRememberDeviceId(deviceId);
            return deviceId;
        }

        // Persisting first means the next resolution finds this id as PersistedFile rather than
        // recomputing a fingerprint.
        TryPersistDeviceId(deviceId);
        TryRememberDeviceId(deviceId);
        return deviceId;
    }

    /// <summary>
    /// Turns a build failure into a null result plus "TypeName: message" text for the diagnostics.
    /// </summary>
    private static string? TryBuildDeviceId(bool includeMac, out string? error)
    {
        try
        {
            error = null;
            return BuildDeviceId(includeMac);
        }
        catch (Exception ex)
        {
            error = $"{ex.GetType().Name}: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// Checks run in order against the file id, then the with-MAC fingerprint, then the MAC-less
    /// one; the first match names the reason. A blank setting gives EMPTY and anything else gives
    /// MISMATCH.
    /// </summary>
    private static (bool Trusted, string Reason) DetermineSettingsTrust(
        string? settingsDeviceId,
        string? persistedFileDeviceId,
        string? legacyWithMacDeviceId,
        string? maclessDeviceId)
    {
        if (string.IsNullOrWhiteSpace(settingsDeviceId))
            return (false, "EMPTY");

        var normalizedSettingsDeviceId = settingsDeviceId.Trim();

        if (!string.IsNullOrWhiteSpace(persistedFileDeviceId) &&
            string.Equals(normalizedSettingsDeviceId, persistedFileDeviceId, StringComparison.Ordinal))
        {
            return (true, "MATCHES_PERSISTED_FILE");
        }

        if (!string.IsNullOrWhiteSpace(legacyWithMacDeviceId) &&
            string.Equals(normalizedSettingsDeviceId, legacyWithMacDeviceId, StringComparison.Ordinal))
        {
            return (true, "MATCHES_LEGACY_WITH_MAC");
        }

        if (!string.IsNullOrWhiteSpace(maclessDeviceId) &&
            string.Equals(normalizedSettingsDeviceId, maclessDeviceId, StringComparison.Ordinal))
        {
            return (true, "MATCHES_MACLESS");
        }

        return (false, "MISMATCH");
    }

    /// <summary>
    /// Applies the same rule as the diagnostics path: LegacyWithMac when license.dat exists,
    /// otherwise Macless.
    /// </summary>
    private static FingerprintMode ResolveFingerprintMode()
    {
        try
        {
            if (IsLicensePersisted())
                return FingerprintMode.LegacyWithMac;
        }
        catch
        {
            // Si no se puede inspeccionar persistencia, preferimos fingerprint estable sin MAC.
        }

        return FingerprintMode.Macless;
    }

    /// <summary>
    /// Each WMI read yields null on failure, and the MAC is looked up only in the with-MAC mode.
    /// ReadWmiValue swallows its errors, so exceptions reaching callers come from the MAC lookup or
    /// hashing.
    /// </summary>
    private static string BuildDeviceId(bool includeMac)
    {
        var biosSerial = ReadWmiValue("Win32_BIOS", "SerialNumber");
        var boardSerial = ReadWmiValue("Win32_BaseBoard", "SerialNumber");
        var processorId = ReadWmiValue("Win32_Processor", "ProcessorId");

        // ReportOnce is passed the BIOS and board serials before they are composed.
        DeviceSerialPlaceholderReporter.Default.ReportOnce(biosSerial, boardSerial);

        var mac = includeMac ? TryGetStableMacAddress() : null;
        return ComposeDeviceId(biosSerial, boardSerial, processorId, mac, GetMachineGuid);
    }

    /// <summary>
    /// Builds "bios|board|processor", optionally followed by the MachineGuid and the MAC, then
    /// hashes it. The machineGuid delegate is invoked only in the short-input case, which allows
    /// supplying the value directly.
    /// </summary>
    internal static string ComposeDeviceId(string? biosSerial, string? boardSerial, string? processorId, string? mac, Func<string> machineGuid)
    {
        var sb = new StringBuilder();
        sb.Append(biosSerial ?? string.Empty);
        sb.Append("|");
        sb.Append(boardSerial ?? string.Empty);
        sb.Append("|");
        sb.Append(processorId ?? string.Empty);

        // Si no hay WMI (p.ej. contenedores/ambientes minimales), usar MachineGuid como fallback.
        if (sb.Length < 10)
        {
            sb.Append("|").Append(machineGuid());
        }

        if (!string.IsNullOrWhiteSpace(mac))
        {
            sb.Append("|").Append(mac);
        }

        // Trimming removes only outer pipes: "|||guid" becomes "guid", while an inner empty field
        // such as "X||cpu" keeps its separators.
        var raw = sb.ToString().Trim('|');
        // Happens when all WMI values, the GUID and the MAC are empty, since "|||" trims to
        // nothing; the machine name is then hashed.
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = Environment.MachineName;
        }

        // Hash estable + fijo para logs/UI.
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(raw);
        var hashBytes = sha.ComputeHash(bytes);
        // SHA-256 gives 32 bytes, or 64 lowercase hex characters.
        var hex = BitConverter.ToString(hashBytes).Replace("-", string.Empty).ToLowerInvariant();

        // Recortar a 32 chars para que sea manejable.
        if (hex.Length > 32) hex = hex.Substring(0, 32);
        return "DID_" + hex;
    }

    /// <summary>
    /// Only interfaces that are up, not loopback and without "virtual" in the name or description
    /// are considered. Exceptions other than the two caught types propagate to TryBuildDeviceId and
    /// become a fingerprint error.
    /// </summary>
    private static string? TryGetStableMacAddress()
    {
        try
        {
            var nics = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                // Excluir interfaces virtuales para mayor estabilidad.
                .Where(n => !ContainsVirtualMarker(n.Description) && !ContainsVirtualMarker(n.Name))
                .ToList();

            // Preferir la primera interfaz activa que tenga dirección física.
            var mac = nics
                .Select(n => n.GetPhysicalAddress()?.ToString())
                .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));

            // Fallback: ordenar para determinismo si no se encontró una primera activa.
            mac ??= nics
                .OrderBy(n => n.Description, StringComparer.OrdinalIgnoreCase)
                .ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
                .Select(n => n.GetPhysicalAddress()?.ToString())
                .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));

            return mac;
        }
        catch (NetworkInformationException)
        {
            return null;
        }
        catch (PlatformNotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only this per-user path is checked, and any exception reads as absent, which selects
    /// Macless.
    /// </summary>
    private static bool IsLicensePersisted()
    {
        try
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Only the "JalraFen" per-user path is checked; license files elsewhere do not switch
            // the mode to LegacyWithMac.
            var prod = Path.Combine(local, "JalraFen", "PRIRATO", "license.dat");
            return File.Exists(prod);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the trimmed first non-blank value across all instances. Any WMI failure, such as an
    /// unsupported platform or access denied, yields null.
    /// </summary>
    private static string? ReadWmiValue(string wmiClass, string prop)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT " + prop + " FROM " + wmiClass);
            foreach (ManagementObject mo in searcher.Get())
            {
                var v = mo[prop]?.ToString();
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }
        }
        catch { /* ignore */ }
        return null;
    }

    /// <summary>
    /// Tries the 64-bit registry view first and then the 32-bit one; it returns an empty string,
    /// never null, when neither has a value or access fails.
    /// </summary>
    private static string GetMachineGuid()
    {
        try
        {
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var v = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(v)) return v;

            // Fallback registry 32-bit view (some app contexts may see 32-bit hive only)
            using var key32 = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry32)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key32?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Recomputes both fingerprints so that inspection can repair seals, and returns null when no
    /// file is usable because the default struct carries a null StoredId.
    /// </summary>
    private static string? LoadPersistedDeviceId()
    {
        var legacyWithMacDeviceId = TryBuildDeviceId(includeMac: true, out _);
        var maclessDeviceId = TryBuildDeviceId(includeMac: false, out _);
        return InspectPersistedDeviceIdFiles(legacyWithMacDeviceId, maclessDeviceId)
            .FirstOrDefault(item => item.IsUsable)
            .StoredId;
    }

    /// <summary>
    /// Inspects every candidate path, even after a usable one is found, so the diagnostics cover
    /// all locations.
    /// </summary>
    private static List<DeviceIdFileDiagnostics> InspectPersistedDeviceIdFiles(
        string? legacyWithMacDeviceId,
        string? maclessDeviceId)
    {
        var candidatePaths = GetDeviceIdFilePaths();
        var diagnostics = new List<DeviceIdFileDiagnostics>();

        foreach (var path in candidatePaths)
        {
            diagnostics.Add(InspectPersistedDeviceIdFile(path, legacyWithMacDeviceId, maclessDeviceId));
        }

        return diagnostics;
    }

    /// <summary>
    /// Outcomes, in order: MISSING, EMPTY_FILE, BLANK_ID, INVALID_SIGNATURE, the usable legacy or
    /// VALID states, seal repair for ids matching this machine, and finally INVALID_LOCAL_SEAL. Any
    /// exception gives READ_ERROR.
    /// </summary>
    private static DeviceIdFileDiagnostics InspectPersistedDeviceIdFile(
        string path,
        string? legacyWithMacDeviceId,
        string? maclessDeviceId)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new DeviceIdFileDiagnostics(path, false, false, null, "MISSING", null);
            }

            var lines = File.ReadAllLines(path, Encoding.UTF8);
            if (lines.Length == 0)
            {
                return new DeviceIdFileDiagnostics(path, true, false, null, "EMPTY_FILE", "El archivo no contiene líneas.");
            }

            // Line one is the id, line two the signature and line three the local seal; extra
            // lines are ignored.
            var deviceId = lines[0].Trim();
            var signature = lines.Skip(1).FirstOrDefault()?.Trim();
            var localSeal = lines.Skip(2).FirstOrDefault()?.Trim();

            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return new DeviceIdFileDiagnostics(path, true, false, null, "BLANK_ID", "La primera línea está vacía.");
            }

            // The signature depends only on the id and the salt, so it rejects edited ids but is
            // identical on every machine.
            if (!IsSignatureValid(deviceId, signature))
            {
                return new DeviceIdFileDiagnostics(path, true, false, deviceId, "INVALID_SIGNATURE", "La firma no coincide.");
            }

            // Files written before seals existed are still accepted, and a seal is added when the
            // file is writable.
            if (IsLocalSealMissing(localSeal))
            {
                if (TryUpgradeLocalSeal(path, deviceId, signature))
                {
                    return new DeviceIdFileDiagnostics(path, true, true, deviceId, "VALID_UPGRADED_LOCAL_SEAL", "Se agregó sello local a un archivo legado.");
                }

                return new DeviceIdFileDiagnostics(path, true, true, deviceId, "VALID_LEGACY_NO_LOCAL_SEAL", "Archivo legado aceptado sin sello local.");
            }

            // The seal key derives from this machine's MachineGuid, so a file copied from another
            // machine fails here.
            if (IsLocalSealValid(deviceId, localSeal))
            {
                return new DeviceIdFileDiagnostics(path, true, true, deviceId, "VALID", null);
            }

            // A bad seal is forgiven when the id equals a current fingerprint, for example after
            // the MachineGuid changed, and the seal is rewritten.
            if (MatchesCurrentMachineFingerprint(deviceId, legacyWithMacDeviceId, maclessDeviceId))
            {
                if (TryUpgradeLocalSeal(path, deviceId, signature))
                {
                    return new DeviceIdFileDiagnostics(
                        path,
                        true,
                        true,
                        deviceId,
                        "VALID_REPAIRED_LOCAL_SEAL",
                        "El sello local era inválido pero el DeviceId coincide con la máquina actual y se reparó.");
                }

                return new DeviceIdFileDiagnostics(
                    path,
                    true,
                    true,
                    deviceId,
                    "VALID_MATCH_CURRENT_MACHINE_REPAIR_FAILED",
                    "El sello local era inválido, pero el DeviceId coincide con la máquina actual.");
            }

            // Rejected, but StoredId is still reported so the logs show what the file contained.
            return new DeviceIdFileDiagnostics(path, true, false, deviceId, "INVALID_LOCAL_SEAL", "El sello local no coincide con esta máquina.");
        }
        catch (Exception ex)
        {
            // Exists is reported as true here regardless of where the read failed.
            return new DeviceIdFileDiagnostics(path, true, false, null, "READ_ERROR", $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static bool MatchesCurrentMachineFingerprint(string? storedId, string? legacyWithMacDeviceId, string? maclessDeviceId)
    {
        if (string.IsNullOrWhiteSpace(storedId))
            return false;

        return (!string.IsNullOrWhiteSpace(legacyWithMacDeviceId) && string.Equals(storedId, legacyWithMacDeviceId, StringComparison.Ordinal))
            || (!string.IsNullOrWhiteSpace(maclessDeviceId) && string.Equals(storedId, maclessDeviceId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the trimmed setting, or null when it is blank or the settings cannot be read.
    /// </summary>
    private static string? LoadDeviceIdFromSettingsRaw()
    {
        try
        {
            var deviceId = Properties.Settings.Default.PersistedDeviceId;
            return string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Saves only when the stored value differs ordinally, which avoids a settings write on every
    /// call.
    /// </summary>
    private static void TryRememberDeviceId(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return;

        try
        {
            if (!string.Equals(Properties.Settings.Default.PersistedDeviceId, deviceId, StringComparison.Ordinal))
            {
                Properties.Settings.Default.PersistedDeviceId = deviceId;
                UserSettingsSaveHelper.TrySaveFromCaller();
            }
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// Writes id, signature and seal to the first candidate path that succeeds, creating its
    /// directory if needed, and overwrites any existing file there. The remaining paths are left
    /// untouched.
    /// </summary>
    private static void TryPersistDeviceId(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return;

        foreach (var path in GetDeviceIdFilePaths())
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var signature = CreateSignature(deviceId);
                var localSeal = CreateLocalSeal(deviceId);
                File.WriteAllLines(path, new[] { deviceId, signature, localSeal }, Encoding.UTF8);
                break;
            }
            catch
            {
                // Ignorar y probar las siguientes ubicaciones.
            }
        }
    }

    /// <summary>
    /// The order sets both write priority and read priority: machine-wide data first, then two
    /// per-user locations.
    /// </summary>
    private static string[] GetDeviceIdFilePaths()
    {
        var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new[]
        {
            Path.Combine(commonData, "PRIRATO", "device.id"),
            Path.Combine(localData, "PRIRATO", "device.id"),
            Path.Combine(localData, "JalraFen", "PRIRATO", "device.id")
        };
    }

    /// <summary>
    /// Base64 of SHA-256 over "id|salt" always has 44 characters.
    /// </summary>
    private static string CreateSignature(string deviceId)
    {
        using var sha = SHA256.Create();
        var input = Encoding.UTF8.GetBytes(deviceId + "|" + SignatureSalt);
        var hash = sha.ComputeHash(input);
        return Convert.ToBase64String(hash);
    }

    private static bool IsSignatureValid(string deviceId, string? signature)
    {
        if (string.IsNullOrWhiteSpace(signature))
            return false;

        var expected = CreateSignature(deviceId);
        return string.Equals(expected, signature, StringComparison.Ordinal);
    }

    private static bool IsLocalSealMissing(string? localSeal)
    {
        return string.IsNullOrWhiteSpace(localSeal);
    }

    /// <summary>
    /// HMAC-SHA256 of the id is keyed by a 32-byte SHA-256 of "salt|MachineGuid".
    /// </summary>
    private static string CreateLocalSeal(string deviceId)
    {
        using var hmac = new HMACSHA256(GetLocalSealKey());
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(deviceId));
        return Convert.ToBase64String(hash);
    }

    private static byte[] GetLocalSealKey()
    {
        var machineGuid = GetMachineGuid();
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            // Without a MachineGuid the key depends on the machine name, so renaming the machine
            // invalidates existing seals.
            machineGuid = "machine-name:" + Environment.MachineName;
        }

        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(SignatureSalt + "|" + machineGuid));
    }

    private static bool IsLocalSealValid(string deviceId, string? localSeal)
    {
        if (string.IsNullOrWhiteSpace(localSeal))
            return false;

        var expected = CreateLocalSeal(deviceId);
        return string.Equals(expected, localSeal, StringComparison.Ordinal);
    }

    /// <summary>
    /// Rewrites the whole file with the same id and signature plus a freshly computed seal. It
    /// returns false for blank inputs or any write failure.
    /// </summary>
    private static bool TryUpgradeLocalSeal(string? targetPath, string deviceId, string? signature)
    {
        try
        {
            // Best-effort: si el proceso no puede escribir en ese path, la app sigue operando con el deviceId resuelto.
            if (string.IsNullOrWhiteSpace(targetPath) || string.IsNullOrWhiteSpace(deviceId))
                return false;

            if (string.IsNullOrWhiteSpace(signature))
                return false;

            var localSeal = CreateLocalSeal(deviceId);
            var lines = new[] { deviceId, signature, localSeal };
            File.WriteAllLines(targetPath, lines, Encoding.UTF8);
            return true;
        }
        catch
        {
            // Ignorar errores de escritura para no interrumpir la resolución del deviceId.
            return false;
        }
    }

    /// <summary>
    /// Case-insensitive substring match on "virtual"; null or empty text never counts as virtual.
    /// </summary>
    private static bool ContainsVirtualMarker(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return false;

        return value.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
