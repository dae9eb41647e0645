using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace sistemaStock.Helpers;

internal static class DeviceSerialPlaceholders
{
    // Marcadores conocidos de seriales “vacíos” en fábrica. Se comparan tras
    // recortar y sin distinguir mayúsculas, de modo que cubren las
    // capitalizaciones habituales en CIM (SMBIOS).
    private static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        "To be filled by O.E.M.",
        "To be filled by O.E.M",
        "O.E.M.",
        "OEM",
        "Default string",
        "Default",
        "None",
        "N/A",
        "NA",
        "Not Specified",
        "Not Available",
        "Not Applicable",
        "Unknown",

        // Coinciden con la etiqueta del campo: los fabricantes que no rellenan
        // el número de serie suelen devolver literalmente el nombre del campo.
        "System Serial Number",
        "Base Board Serial Number",
        "Chassis Serial Number",
        "Serial Number",
        "SerialNumber",

        // Patrones secuenciales de relleno.
        "123456789",
        "0123456789",
        "1234567890",
    };

    /// <summary>
    /// Indica si un serial de BIOS o placa base es un marcador genérico de
    /// fábrica. Los valores en blanco no se consideran genéricos.
    /// </summary>
    internal static bool IsPlaceholder(string? serial)
    {
        // Blank or missing serials return false here, so they are never labelled as factory
        // placeholders and produce no warning.
        if (string.IsNullOrWhiteSpace(serial))
        {
            return false;
        }

        // Trimming happens before the set lookup, so padded values like " OEM " still match an
        // entry.
        var value = serial.Trim();
        if (Known.Contains(value))
        {
            return true;
        }

        // Cadenas formadas solo por ceros o solo por F (sin distinguir
        // mayúsculas) son de relleno.
        return value.All(c => c == '0') || value.All(c => c == 'F' || c == 'f');
    }

    /// <summary>
    /// Etiqueta los seriales genéricos detectados, para mensajes de soporte.
    /// Devuelve <c>null</c> cuando ninguno de los dos es genérico.
    /// </summary>
    internal static string? Describe(string? biosSerial, string? boardSerial)
    {
        var parts = new List<string>(2);
        if (IsPlaceholder(biosSerial))
        {
            parts.Add("BIOS");
        }

        if (IsPlaceholder(boardSerial))
        {
            parts.Add("Placa base");
        }

        // With both flagged the label reads "BIOS, Placa base"; null tells the caller there is
        // nothing to report.
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }
}

/// <summary>
/// Avisa una sola vez de que el equipo informa seriales de BIOS o placa base
/// genéricos de fábrica.
/// </summary>
internal sealed class DeviceSerialPlaceholderReporter
{
    // Compartido en todo el proceso: el aviso se registra una única vez.
    internal static readonly DeviceSerialPlaceholderReporter Default = new();

    private int _reported;

    internal void ReportOnce(string? biosSerial, string? boardSerial) =>
        ReportOnce(biosSerial, boardSerial, message =>
            AppLog.Info("Licencia", "SerialesGenericos", message, "AVISO"));

    /// <summary>
    /// The sink is injectable so the message can be captured without writing to the application
    /// log.
    /// </summary>
    internal void ReportOnce(string? biosSerial, string? boardSerial, Action<string> sink)
    {
        // A throwing sink is swallowed, but the flag is already set, so no later call retries the
        // warning.
        try
        {
            var offenders = DeviceSerialPlaceholders.Describe(biosSerial, boardSerial);
            if (offenders is null)
            {
                return;
            }

            // The flag is set only after a placeholder is found, so calls with real serials never
            // use up the single warning; Exchange lets just the first of concurrent callers
            // through.
            if (Interlocked.Exchange(ref _reported, 1) == 1)
            {
                return;
            }

            sink($"Esta PC informa seriales genéricos de fábrica ({offenders}); " +
                 "el identificador del equipo se calcula igual que siempre.");
        }
        catch
        {
            // Un diagnóstico nunca interrumpe al flujo que lo invoca.
        }
    }
}
