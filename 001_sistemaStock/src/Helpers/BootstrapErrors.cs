/*
 * Registers process-wide handlers for unhandled exceptions and unobserved task exceptions as soon
 * as the module loads, and keeps a one-way fatal flag. An unhandled exception sets the flag,
 * writes an emergency log line and a critical entry, and files an incident report only when this
 * assembly is the entry assembly.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers;

internal static class BootstrapErrors
{
    private static int fatal;

    public static bool IsFatal => Volatile.Read(ref fatal) != 0;

    /// <summary>
    /// Returns true only for the first caller; the flag is never reset.
    /// </summary>
    public static bool EnterFatal() => Interlocked.Exchange(ref fatal, 1) == 0;

    internal static bool ShouldReportIncidents(string? entryAssemblyName)
        => string.Equals(entryAssemblyName, typeof(BootstrapErrors).Assembly.GetName().Name, StringComparison.OrdinalIgnoreCase);

    [ModuleInitializer]
    internal static void Register()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            EnterFatal();
            var ex = args.ExceptionObject as Exception ?? new Exception("Fallo fatal no tipado.");
            AppLog.WriteEmergency($"FatalBootstrap={ex}");
            AppLog.Critico("Sistema", "ExcepcionNoControlada", "El proceso no puede continuar de forma segura.", ex);
            if (ShouldReportIncidents(System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name))
            {
                IncidentReporting.Capture(
                    ex,
                    "Sistema",
                    "ExcepcionNoControlada",
                    "Fallo fatal; revisar operaciones inconclusas al iniciar.");
            }
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Error("Sistema", "ExcepcionTask", "Falló una tarea sin observador; revisar el flujo de origen.", args.Exception);
            // The exception is marked as observed after it is logged, so it is not handled as
            // unobserved again.
            args.SetObserved();
        };
    }
}
