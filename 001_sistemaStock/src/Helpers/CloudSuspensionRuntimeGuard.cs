/*
 * Works out whether a database failure comes from a suspended cloud tenant, and if so starts the
 * local-mode fallback once. Two int flags are shared across threads through Interlocked and
 * Volatile. _checkingOrHandling lets only one caller probe at a time, and _handledSuspension stays
 * at 1 once a suspension is confirmed. The public overload wires in the real settings check,
 * status query and handler. The internal overload takes them as delegates, and ResetForTests
 * clears both flags between tests.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Services;

namespace sistemaStock.Helpers;

public static class CloudSuspensionRuntimeGuard
{
    private const string SuspendedErrorCode = "TENANT_SUSPENDED";
    private static int _checkingOrHandling;
    private static int _handledSuspension;

    public static bool IsSuspensionFlowActive =>
        Volatile.Read(ref _checkingOrHandling) == 1 ||
        Volatile.Read(ref _handledSuspension) == 1;

    public static Task<bool> TryHandleFromDatabaseFailureAsync(
        Exception ex,
        bool restartAfterSwitch)
    {
        return TryHandleFromDatabaseFailureAsync(
            ex,
            restartAfterSwitch,
            ShouldProbeCloudStatus,
            QueryCloudStatusAsync,
            HandleSuspensionAsync);
    }

    internal static async Task<bool> TryHandleFromDatabaseFailureAsync(
        Exception ex,
        bool restartAfterSwitch,
        Func<bool> shouldProbe,
        Func<Task<ConnectionStatusResult?>> queryStatus,
        Func<string?, bool, Task> handleSuspension)
    {
        // Once a suspension has been handled, every later failure reports true at once without
        // probing again.
        if (Volatile.Read(ref _handledSuspension) == 1)
            return true;

        if (!shouldProbe())
            return false;

        // CompareExchange moves the flag from 0 to 1 for exactly one caller. Concurrent callers
        // skip the probe and return true only if the suspension was already handled.
        if (Interlocked.CompareExchange(ref _checkingOrHandling, 1, 0) != 0)
            return Volatile.Read(ref _handledSuspension) == 1;

        try
        {
            var status = await queryStatus();

            // Only a status whose Error equals TENANT_SUSPENDED (ignoring case) counts. A null
            // status, such as when no service is registered, returns false.
            if (!string.Equals(
                    status?.Error,
                    SuspendedErrorCode,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The sticky flag is set before the handler runs, so callers arriving during the
            // prompt already get true.
            Interlocked.Exchange(ref _handledSuspension, 1);
            await handleSuspension(status?.Message, restartAfterSwitch);
            return true;
        }
        catch (Exception probeEx)
        {
            // A failed probe logs only the exception type and reports false. The flags are left so
            // that the next database failure can probe again.
            AppLog.Advertencia(
                "Cloud",
                "SuspensionCheck",
                "No se pudo verificar si la cuenta cloud está suspendida.",
                "FALLA",
                extra: new System.Collections.Generic.Dictionary<string, string>
                {
                    ["ExceptionType"] = probeEx.GetType().Name
                });
            return false;
        }
        finally
        {
            // Released in finally, whatever the outcome, so later failures are not locked out of
            // probing.
            Interlocked.Exchange(ref _checkingOrHandling, 0);
        }
    }

    internal static void ResetForTests()
    {
        Interlocked.Exchange(ref _checkingOrHandling, 0);
        Interlocked.Exchange(ref _handledSuspension, 0);
    }

    private static bool ShouldProbeCloudStatus()
    {
        // Any exception while reading settings is treated as "do not probe".
        try
        {
            if (!string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase))
                return false;

            if (!CloudSecretsConfig.HasSignApiKey())
                return false;

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<ConnectionStatusResult?> QueryCloudStatusAsync()
    {
        var cloudService = App.ServiceProvider?.GetService<ICloudConnectionService>();
        if (cloudService is null)
            return null;

        return await cloudService.GetStatusAsync();
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Exceptions are logged, not thrown, so
    /// _handledSuspension stays 1 even if the fallback fails.
    /// </summary>
    private static Task HandleSuspensionAsync(string? message, bool restartAfterSwitch)
    {
        try
        {
            // The heartbeat is stopped and the session id cleared and saved before the prompt, so
            // the cloud session is dropped whatever the user picks.
            App.ServiceProvider?.GetService<ICloudConnectionService>()?.StopHeartbeat();

            Settings.Default.CloudSessionId = string.Empty;
            UserSettingsSaveHelper.TrySaveFromCaller(true);

            var action = CloudSuspensionFallbackHelper.PromptAndApply(
                message,
                restartAfterSwitch);

            if (action == CloudSuspensionFallbackResult.Close)
            {
                // Shutdown is queued with BeginInvoke rather than called inline, so it runs after
                // the current dispatcher work finishes.
                Application.Current?.Dispatcher?.BeginInvoke(() => Application.Current?.Shutdown());
            }
        }
        catch (Exception ex)
        {
            AppLog.Error(
                "Cloud",
                "SuspensionFallback",
                "No se pudo aplicar el modo local después de detectar una suspensión cloud.",
                ex);
        }

        return Task.CompletedTask;
    }
}
