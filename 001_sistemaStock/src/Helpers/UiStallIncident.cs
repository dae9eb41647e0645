using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Diagnostics.Runtime;

namespace sistemaStock.Helpers;

// Gate de frecuencia del incidente "UI freeze"; el reloj es inyectable para poder verificarlo
// sin esperar un congelamiento real.
internal sealed class UiStallIncidentGate
{
    private readonly long intervalMs;
    private readonly Func<long> clock;
    private long? lastAcquiredMs;
    private readonly object sync = new();

    internal UiStallIncidentGate(TimeSpan interval, Func<long>? clock = null)
    {
        if (interval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(interval));

        intervalMs = checked((long)interval.TotalMilliseconds);
        this.clock = clock ?? (() => Environment.TickCount64);
    }

    // true = registrá el incidente; false = gate cerrado dentro del intervalo mínimo.
    internal bool TryAcquire()
    {
        lock (sync)
        {
            var now = clock();
            // A clock that went backwards (now < last) opens the gate instead of keeping it closed
            // indefinitely.
            if (lastAcquiredMs is { } last && now >= last && now - last < intervalMs)
                return false;

            // The window restarts only on success, so with a 30-minute interval alerts at 0 and 31
            // minutes pass and one at 20 minutes is refused.
            lastAcquiredMs = now;
            return true;
        }
    }
}

// Arma un incidente "UI.FrozenScreen": decide si el probe lo amerita, junta el stack y lo
// registra vía OperationalAlerts.
internal static class UiStallIncident
{
    // Clave estable: la campana de alertas agrupa por EventType; cualquier cambio rompe la cadena.
    internal const string AlertKey = "UI.FrozenScreen";

    // Umbral del incidente; MinInterval limita la cantidad de alertas.
    internal static readonly TimeSpan IncidentAfter = TimeSpan.FromSeconds(15);
    /// <summary>
    /// With IncidentAfter of 15 s and checks every 5 s, a freeze is detected between 15 and 20 s
    /// after the last heartbeat.
    /// </summary>
    internal static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(30);
    internal static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(5);

    // Lo que la alerta le cuenta al operador en humano; el técnico queda en el evento.
    internal static string Describe(long heartbeatDelayMs) =>
        "La interfaz estuvo más de "
        + Math.Max(0, heartbeatDelayMs / 1000).ToString(CultureInfo.InvariantCulture)
        + " segundos sin responder.";

    // true = incidente registrado; false = gate cerrado, sin stack, sin alerta.
    internal static bool TryRaise(
        UiStallIncidentGate gate,
        UiWatchdogProbe probe,
        Action captureStack,
        Action<string, bool, string, string, long?, IDictionary<string, string>?>? observe = null)
    {
        // The gate is consulted last so a probe that cannot raise an incident never spends the
        // rate-limit window.
        if (!probe.StallStarted || probe.Rebaselined || !gate.TryAcquire())
            return false;

        // The stack is taken before the alert is sent, while the thread is still stuck.
        try { captureStack(); }
        catch { // Si falla la captura se pierde el stack, no el incidente.
        }

        try
        {
            // Resolución tardía del destino por defecto.
            observe ??= OperationalAlerts.Observe;
            observe(
                AlertKey,
                true,
                "UI",
                Describe(probe.HeartbeatDelayMs),
                probe.HeartbeatDelayMs,
                new Dictionary<string, string>
                {
                    ["HeartbeatDelayMs"] = probe.HeartbeatDelayMs.ToString(CultureInfo.InvariantCulture),
                    ["SchedulerDelayMs"] = probe.SchedulerDelayMs.ToString(CultureInfo.InvariantCulture),
                });
            return true;
        }
        catch (Exception error)
        {
            // A failing alert sink is logged by exception type only and reported as not raised;
            // the window already consumed by the gate is not returned.
            AppLog.WriteEmergency("UiStallIncident=" + error.GetType().Name);
            return false;
        }
    }
}

// Captura el stack de un hilo administrado desde una instantánea del proceso, identificándolo
// por ManagedThreadId.
internal static class UiThreadStackCapture
{
    internal const string AppNamespace = "sistemaStock";
    internal const int MaxFrames = 8;
    internal const int MaxAppFrames = 4;

    // El resultado se calcula una sola vez.
    internal static bool SnapshotApiAvailable() => SnapshotApi.Value;

    private static readonly string[] SnapshotExports = { "PssCaptureSnapshot", "PssQuerySnapshot", "PssFreeSnapshot" };
    /// <summary>
    /// Lazy caches the export check for the whole process; the overload with an injected lookup
    /// bypasses the cache.
    /// </summary>
    private static readonly Lazy<bool> SnapshotApi = new(() => SnapshotApiAvailable(HasKernel32Export));

    private static bool SnapshotApiAvailable(Func<string, bool> hasKernel32Export)
    {
        try
        {
            // All three snapshot exports must exist; a missing one means snapshot capture cannot
            // work on this system.
            foreach (var export in SnapshotExports)
                if (!hasKernel32Export(export)) return false;
            return true;
        }
        catch { return false; }
    }

    private static bool HasKernel32Export(string name) =>
        NativeLibrary.TryLoad("kernel32.dll", out var module)
        && NativeLibrary.TryGetExport(module, name, out _);

    // Falla de forma honesta: si el mscordaccore no está junto al runtime o no hay API en kernel32,
    // el incidente queda contabilizado con Stack:NoDac/NoSnapshotApi en vez de quedarse sin nada.
    internal static IReadOnlyDictionary<string, string> Capture(
        int managedThreadId,
        string appNamespace = AppNamespace,
        Func<string, bool>? hasKernel32Export = null)
    {
        var values = new Dictionary<string, string>();
        var watch = Stopwatch.StartNew();
        try
        {
            // An injected lookup is evaluated fresh each call instead of using the cached result.
            if (!(hasKernel32Export is null
                    ? SnapshotApiAvailable()
                    : SnapshotApiAvailable(hasKernel32Export)))
            {
                values["Stack"] = "NoSnapshotApi";
                return Result(values, watch);
            }

            // El DAC se busca junto al runtime en uso.
            var dac = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "mscordaccore.dll");
            if (!File.Exists(dac))
            {
                values["Stack"] = "NoDac";
                return Result(values, watch);
            }

            // The snapshot freezes a copy of this process, so the stuck thread is read without
            // suspending the live process.
            using var target = DataTarget.CreateSnapshotAndAttach(Environment.ProcessId);
            // Only the first runtime loaded in the process is inspected.
            var clr = target.ClrVersions.Length > 0 ? target.ClrVersions[0] : null;
            if (clr is null)
            {
                values["Stack"] = "NoClr";
                return Result(values, watch);
            }

            using var runtime = clr.CreateRuntime(dac);
            ClrThread? thread = null;
            foreach (var t in runtime.Threads)
            {
                // ManagedThreadId identifies the thread, so the caller passes the id of the UI
                // thread it wants to inspect.
                if (t.ManagedThreadId == managedThreadId) { thread = t; break; }
            }
            if (thread is null)
            {
                values["Stack"] = "ThreadNotFound";
                return Result(values, watch);
            }

            var frameCount = 0;
            var appFrameCount = 0;
            string? last = null;
            var appPrefix = appNamespace + ".";

            // maxFrames limita la caminata en stacks muy profundos.
            foreach (var frame in thread.EnumerateStackTrace(includeContext: false, maxFrames: 400))
            {
                var typeName = frame.Method?.Type?.Name;
                var code = FrameCode(typeName, frame.Method?.Name, frame.FrameName);
                // Consecutive identical codes collapse into one, so recursion or a repeated frame
                // takes a single slot.
                if (code is null || code == last) continue;
                last = code;

                // Keys are numbered from 1, e.g. Stack1 to Stack8; App frames are counted
                // separately so application code survives behind deep framework frames.
                if (frameCount < MaxFrames) values["Stack" + ++frameCount] = code;

                if (appFrameCount < MaxAppFrames
                    && typeName is not null
                    && typeName.StartsWith(appPrefix, StringComparison.Ordinal))
                    values["App" + ++appFrameCount] = code;

                // Walking stops once both lists are full; otherwise it continues up to the
                // 400-frame limit.
                if (frameCount == MaxFrames && appFrameCount == MaxAppFrames) break;
            }

            values["Stack"] = frameCount == 0 ? "Empty" : "OK";
        }
        catch (Exception error)
        {
            // Any failure is recorded as a Stack code, so the incident always carries a reason and
            // StackMs.
            values["Stack"] = IncidentObservation.Code("Error." + error.GetType().Name);
        }

        return Result(values, watch);
    }

    // Reduce un frame a Tipo.Método; en iteradores y async, MoveNext toma el nombre del
    // método original.
    internal static string? FrameCode(string? typeName, string? methodName, string? frameName)
    {
        if (methodName is null)
            return frameName is null ? null : Clean("Runtime." + frameName);

        // Generic arguments and arity suffixes are removed so List`1[...] and List<T> reduce to
        // the same code; '+' separates nested types.
        var parts = Regex.Replace(WithoutGenericArguments(typeName ?? string.Empty), "`\\d+", string.Empty)
            .Split('+');
        // Only the simple name of the outer type is kept, dropping its namespace.
        var type = parts[0][(parts[0].LastIndexOf('.') + 1)..];
        var method = methodName;

        for (var index = 1; index < parts.Length; index++)
        {
            // Compiler-generated state machines look like <Name>d__N; their MoveNext frame is
            // reported under Name.
            var generated = Regex.Match(parts[index], "\\A<([A-Za-z0-9_]+)>d__");
            if (generated.Success)
            {
                // El miembro generado declara el método original.
                if (method == "MoveNext") method = generated.Groups[1].Value;
                continue;
            }

            // Los closures solo aportan contexto lexical; no deben crear una categoría por sí mismos.
            if (!parts[index].StartsWith("<", StringComparison.Ordinal)) type += "." + parts[index];
        }

        // Lambda methods named like <Outer>b__0_0 reduce to Outer.
        var closure = Regex.Match(method, "\\A<+([A-Za-z0-9_]+)>");
        if (closure.Success) method = closure.Groups[1].Value;
        return Clean(type + "." + method);
    }

    private static string WithoutGenericArguments(string type)
    {
        var value = new StringBuilder(type.Length);
        var depth = 0;
        for (var index = 0; index < type.Length; index++)
        {
            var character = type[index];
            if (depth > 0)
            {
                if (character is '<' or '[') depth++;
                else if (character is '>' or ']') depth--;
                continue;
            }

            // A '<' right after '+' starts a generated nested type name and is kept; elsewhere '<'
            // or '[' opens generic arguments that are skipped with their nesting.
            if ((character is '<' && index > 0 && type[index - 1] != '+')
                || character == '[') { depth = 1; continue; }
            value.Append(character);
        }

        return value.ToString();
    }

    private static string? Clean(string value)
    {
        // Only letters, digits, underscore and dots remain, capped at 80 characters; an empty
        // result yields null and the frame is skipped.
        var safe = Regex.Replace(value, "[^A-Za-z0-9_.]", string.Empty).Trim('.');
        return safe.Length == 0 ? null : safe.Length <= 80 ? safe : safe[..80];
    }
    private static IReadOnlyDictionary<string, string> Result(
        Dictionary<string, string> values,
        Stopwatch watch)
    {
        // StackMs records how long capture took, including failed attempts.
        values["StackMs"] = watch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture);
        return new ReadOnlyDictionary<string, string>(values);
    }
}
