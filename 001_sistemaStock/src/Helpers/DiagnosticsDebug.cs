#nullable enable

using System;
using System.Diagnostics;

namespace sistemaStock.Helpers;

/// <summary>
/// Diagnóstico interno de la aplicación. En builds `Release` sus llamadas se
/// eliminan por completo. El modo detallado se indica con la variable de
/// entorno PRIRATO_VERBOSE_DEBUG.
/// </summary>
internal static class DiagnosticsDebug
{
    private const string VerboseEnvironmentVariable = "PRIRATO_VERBOSE_DEBUG";

    /// <summary>
    /// Read once when the type is first used, so changing the variable afterwards has no effect
    /// until the process restarts.
    /// </summary>
    public static bool IsVerboseEnabled { get; } = IsTruthy(Environment.GetEnvironmentVariable(VerboseEnvironmentVariable));

    [Conditional("DEBUG")]
    public static void Verbose(string message)
    {
        // Because of Conditional("DEBUG"), calls to this method and the evaluation of their
        // arguments are removed in builds without DEBUG.
        _ = IsVerboseEnabled;
    }

    [Conditional("DEBUG")]
    public static void SlowOrVerbose(string message, long elapsedMilliseconds, long slowThresholdMilliseconds)
    {
        if (!IsVerboseEnabled)
        {
            return;
        }
    }

    /// <summary>
    /// Null, empty or blank means off. Only 1, true, yes or on count as on, in any letter case, so
    /// values such as 2 or y stay off.
    /// </summary>
    private static bool IsTruthy(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return value.Equals("1", StringComparison.OrdinalIgnoreCase)
            || value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || value.Equals("on", StringComparison.OrdinalIgnoreCase);
    }
}
