using System;
using System.Collections.Generic;

namespace sistemaStock.Helpers;

/// <summary>
/// Alertas operativas por clave (respaldo vencido, AFIP pendiente, interfaz congelada, modo sin
/// conexión…). Cada llamada informa si la condición sigue activa; solo los cambios de estado
/// quedan en el log: al activarse como advertencia, al resolverse como información.
/// </summary>
public static class OperationalAlerts
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, DateTime> Activas = new(StringComparer.Ordinal);

    public static void Observe(
        string key,
        bool active,
        string modulo,
        string description,
        long? duracionMs = null,
        IDictionary<string, string>? extra = null)
    {
        if (string.IsNullOrWhiteSpace(key)) return;

        bool cambio;
        DateTime desde = DateTime.Now;
        lock (Sync)
        {
            if (active)
            {
                cambio = Activas.TryAdd(key, desde);
            }
            else
            {
                cambio = Activas.Remove(key, out desde);
            }
        }

        if (!cambio) return;

        if (active)
        {
            AppLog.Advertencia(modulo, "AlertaOperativa", description,
                resultado: "ACTIVA", entidad: "Alerta", entidadId: key, duracionMs: duracionMs, extra: extra);
        }
        else
        {
            AppLog.Info(modulo, "AlertaOperativaResuelta", description,
                resultado: "RESUELTA", entidad: "Alerta", entidadId: key,
                duracionMs: duracionMs ?? (long)(DateTime.Now - desde).TotalMilliseconds, extra: extra);
        }
    }
}
