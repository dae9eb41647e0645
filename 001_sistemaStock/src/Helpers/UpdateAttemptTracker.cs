using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace sistemaStock.Helpers;

/// <summary>
/// Keeps one JSON marker for the latest install attempt. Startup uses it to tell a running
/// installer from a verified or failed update.
/// </summary>
internal static class UpdateAttemptTracker
{
    private const string AttemptFileName = "update-install-attempt.json";
    internal const string SetupMutexName = @"Global\PRIRATO_SETUP";
    // Past this age an installer launch mark is no longer taken as fresh.
    internal static readonly TimeSpan InstallingMarkTimeout = TimeSpan.FromMinutes(5);

    // Within this time after the installer launch, the mark alone counts as an install in
    // progress; past it, only the held setup mutex does.
    internal static readonly TimeSpan StartupHoldLaunchGap = TimeSpan.FromSeconds(90);

    internal static void TryRecordAttempt(
        string targetVersion,
        string currentVersion,
        bool installerLaunching = false)
    {
        try
        {
            RecordAttempt(targetVersion, currentVersion, installerLaunching);
            AppLog.Info(
                "Actualizaciones",
                "InstallerAttemptRecorded",
                "Se registró el intento de actualización para verificar el siguiente inicio.",
                "PENDIENTE",
                extra: new Dictionary<string, string>
                {
                    ["TargetVersion"] = targetVersion,
                    ["CurrentVersion"] = currentVersion
                });
        }
        catch (Exception ex)
        {
            AppLog.Advertencia(
                "Actualizaciones",
                "InstallerAttemptMarkerWrite",
                "No se pudo guardar la marca del intento de actualización.",
                "FALLA",
                extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
        }
    }

    internal static void RecordAttempt(string targetVersion, string currentVersion, bool installerLaunching = false)
    {
        if (string.IsNullOrWhiteSpace(targetVersion))
            throw new ArgumentException("La versión objetivo está vacía.", nameof(targetVersion));

        // One stamp serves as both the attempt time and, when launching, the launch time, so the
        // two are equal.
        var stamp = DateTimeOffset.UtcNow;
        RecordAttempt(
            DefaultMarkerPath(),
            targetVersion,
            currentVersion,
            stamp,
            installerLaunching ? stamp : null);
    }

    private static string DefaultMarkerPath() =>
        Path.Combine(InstallerLaunchPathHelper.GetApplicationSupportDirectory(), "Updates", AttemptFileName);

    /// <summary>
    /// Records the attempt for <paramref name="targetVersion"/> together with the moment the
    /// installer is being launched. Never throws; a failure is only logged.
    /// </summary>
    internal static void TryMarkInstallerLaunching(string targetVersion, string currentVersion)
    {
        TryRecordAttempt(targetVersion, currentVersion, installerLaunching: true);
    }

    /// <summary>
    /// Removes the installer launch stamp from the recorded attempt, keeping the attempt itself.
    /// Does nothing when there is no attempt or no launch stamp.
    /// </summary>
    internal static void TryClearInstallerLaunched()
    {
        TryClearInstallerLaunched(DefaultMarkerPath());
    }

    internal static void TryClearInstallerLaunched(string markerPath)
    {
        try
        {
            // state can be null after deserializing a "null" document, hence the null-conditional.
            if (!TryReadState(markerPath, out var state) || state?.InstallerLaunchedAtUtc == null)
                return;

            WriteState(markerPath, state with { InstallerLaunchedAtUtc = null });
        }
        catch
        {
            // Best effort.
        }
    }

    internal static bool IsInstallInProgress()
    {
        return IsInstallInProgress(DefaultMarkerPath(), SetupMutexName, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// An install is in progress when the installer holds <see cref="SetupMutexName"/>, or when
    /// the recorded attempt carries an installer launch stamp younger than
    /// <see cref="StartupHoldLaunchGap"/>.
    /// </summary>
    internal static bool IsInstallInProgress(string markerPath, string setupMutexName, DateTimeOffset nowUtc)
    {
        if (IsSetupMutexHeld(setupMutexName))
            return true;

        return TryReadState(markerPath, out var state) && HasFreshLaunchMark(state, nowUtc, StartupHoldLaunchGap);
    }

    /// <summary>
    /// The target version of an install that should hold this startup, or null when there is
    /// none. It requires a recorded attempt above the current version with an installer launch
    /// stamp within <see cref="InstallingMarkTimeout"/>; past <see cref="StartupHoldLaunchGap"/>
    /// the setup mutex must also be held.
    /// </summary>
    internal static string InstallHoldingStartup(string currentVersion)
    {
        return InstallHoldingStartup(
            DefaultMarkerPath(), currentVersion, SetupMutexName, DateTimeOffset.UtcNow);
    }

    internal static string InstallHoldingStartup(
        string markerPath, string currentVersion, string setupMutexName, DateTimeOffset nowUtc)
    {
        // Null when either version cannot be parsed, when the app is already at or above the
        // target, or when there is no readable launch stamp.
        if (!TryReadState(markerPath, out var state) || state == null
            || !Version.TryParse(state.TargetVersion, out var target)
            || !Version.TryParse(currentVersion, out var current)
            || current.CompareTo(target) >= 0
            || !DateTimeOffset.TryParse(state.InstallerLaunchedAtUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var handoffAt))
        {
            return null;
        }

        var gap = nowUtc - handoffAt;
        // A gap beyond the timeout in either direction is ignored, which also drops stamps far in
        // the future. Launched 60 s ago: held. 120 s ago: held only with the mutex. 6 min ago:
        // null.
        if (gap <= -InstallingMarkTimeout || gap >= InstallingMarkTimeout)
            return null;

        // Past the launch gap only the installer's held mutex still counts.
        if (!(gap < StartupHoldLaunchGap) && !IsSetupMutexHeld(setupMutexName))
            return null;

        return state.TargetVersion;
    }

    internal static bool IsSetupMutexHeld(string mutexName)
    {
        try
        {
            // Opening succeeds only while some process keeps the mutex alive. The handle is
            // disposed at once so this check does not extend its life.
            if (!Mutex.TryOpenExisting(mutexName, out var mutex))
                return false;

            mutex.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied means the mutex exists under another security context, so it counts as
            // held.
            return true;
        }
        catch
        {
            // Any other failure counts as not held.
            return false;
        }
    }

    /// <summary>
    /// An installer launch mark counts as fresh only while it is younger than the given age;
    /// an attempt without a launch mark never does.
    /// </summary>
    private static bool HasFreshLaunchMark(UpdateAttemptState state, DateTimeOffset nowUtc)
    {
        return HasFreshLaunchMark(state, nowUtc, InstallingMarkTimeout);
    }

    private static bool HasFreshLaunchMark(UpdateAttemptState state, DateTimeOffset nowUtc, TimeSpan freshFor)
    {
        if (state?.InstallerLaunchedAtUtc == null
            || !DateTimeOffset.TryParse(state.InstallerLaunchedAtUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var launchedAt))
        {
            return false;
        }

        var age = nowUtc - launchedAt;
        // The lower bound tolerates clock skew: a stamp up to five minutes ahead still counts as
        // fresh.
        return age > -InstallingMarkTimeout && age < freshFor;
    }

    private static bool TryReadState(string markerPath, out UpdateAttemptState state)
    {
        state = null;
        try
        {
            // A missing or blank path simply means no recorded attempt.
            if (string.IsNullOrWhiteSpace(markerPath) || !File.Exists(markerPath))
                return false;

            state = JsonSerializer.Deserialize<UpdateAttemptState>(File.ReadAllText(markerPath));
            return state != null;
        }
        catch
        {
            return false;
        }
    }

    internal static void RecordAttempt(
        string markerPath,
        string targetVersion,
        string currentVersion,
        DateTimeOffset attemptedAtUtc,
        DateTimeOffset? installerLaunchedAtUtc = null)
    {
        if (string.IsNullOrWhiteSpace(markerPath))
            throw new ArgumentException("La ruta de la marca está vacía.", nameof(markerPath));

        if (!Version.TryParse(targetVersion, out _))
            throw new ArgumentException("La versión objetivo no es válida.", nameof(targetVersion));

        // Timestamps are stored as round-trip "O" strings in UTC, so the RoundtripKind parsing
        // elsewhere restores the exact instant. A null current version is stored as empty.
        var state = new UpdateAttemptState(
            targetVersion.Trim(),
            currentVersion?.Trim() ?? string.Empty,
            attemptedAtUtc.ToUniversalTime().ToString("O"),
            installerLaunchedAtUtc?.ToUniversalTime().ToString("O"));

        WriteState(markerPath, state);
    }

    private static void WriteState(string markerPath, UpdateAttemptState state)
    {
        // GetFullPath gives a bare file name a directory, so CreateDirectory gets a non-null
        // argument.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(markerPath))!);
        // The unique temp name keeps concurrent writers apart. The overwriting move swaps the
        // marker in one step, so readers see either the old or the new content, never a partial
        // file.
        var tempPath = markerPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempPath, JsonSerializer.Serialize(state), new UTF8Encoding(false));
            File.Move(tempPath, markerPath, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temp file no longer exists. This cleanup only
                // matters when the write or move failed.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
            }
        }
    }

    internal static UpdateAttemptResolution ResolveAtStartup(string currentVersion)
    {
        return ResolveAtStartup(DefaultMarkerPath(), currentVersion);
    }

    internal static UpdateAttemptResolution ResolveAtStartup(string markerPath, string currentVersion)
    {
        return ResolveAtStartup(markerPath, currentVersion, SetupMutexName, DateTimeOffset.UtcNow);
    }

    internal static UpdateAttemptResolution ResolveAtStartup(
        string markerPath, string currentVersion, string setupMutexName, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(markerPath) || !File.Exists(markerPath))
            return null;

        UpdateAttemptState state;
        try
        {
            state = JsonSerializer.Deserialize<UpdateAttemptState>(File.ReadAllText(markerPath));
        }
        catch
        {
            // An unreadable marker is deleted so it is reported once, not on every start.
            TryDelete(markerPath);
            return new UpdateAttemptResolution(UpdateAttemptOutcome.InvalidState, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        if (state == null
            || !Version.TryParse(state.TargetVersion, out var target)
            || !Version.TryParse(currentVersion, out var current))
        {
            TryDelete(markerPath);
            return new UpdateAttemptResolution(
                UpdateAttemptOutcome.InvalidState,
                state?.TargetVersion ?? string.Empty,
                state?.SourceVersion ?? string.Empty,
                currentVersion ?? string.Empty,
                state?.AttemptedAtUtc ?? string.Empty);
        }

        if (current.CompareTo(target) < 0)
        {
            // Below the target while the installer still holds its mutex or its launch mark
            // is fresh: the install is still running, so the mark is kept.
            if (IsSetupMutexHeld(setupMutexName) || HasFreshLaunchMark(state, nowUtc))
            {
                return new UpdateAttemptResolution(
                    UpdateAttemptOutcome.Installing,
                    state.TargetVersion,
                    state.SourceVersion,
                    currentVersion,
                    state.AttemptedAtUtc);
            }
        }

        // Reached when at or above the target (Verified), or below it with neither the mutex nor a
        // fresh mark (Failed). The marker is removed, so each attempt resolves only once.
        TryDelete(markerPath);
        return new UpdateAttemptResolution(
            current.CompareTo(target) >= 0 ? UpdateAttemptOutcome.Verified : UpdateAttemptOutcome.Failed,
            state.TargetVersion,
            state.SourceVersion,
            currentVersion,
            state.AttemptedAtUtc);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// InstallerLaunchedAtUtc is optional: files without it read as null, which means no launch
    /// mark.
    /// </summary>
    private sealed record UpdateAttemptState(
        string TargetVersion,
        string SourceVersion,
        string AttemptedAtUtc,
        string InstallerLaunchedAtUtc = null);
}
