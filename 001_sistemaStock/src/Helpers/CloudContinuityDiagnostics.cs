using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers;

/// <summary>
/// Vuelca el ESTADO de la continuidad Nube dentro del reporte técnico.
///
/// Solo lectura del estado ya publicado por CloudOfflineRuntimeService (snapshot). Ninguna excepción
/// del runtime puede tumbar el armado del reporte.
/// </summary>
internal static class CloudContinuityDiagnostics
{
    /// <summary>
    /// Estado de continuidad Nube para el adjunto técnico (solo valores de estado). Conserva siempre la
    /// clave "Disponible": sin runtime queda en "NO" y la sección se imprime como no disponible.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Capture()
    {
        // "Disponible" starts as "NO", so early returns and the catch still produce a dictionary
        // that AppendSection prints as unavailable.
        var estado = new Dictionary<string, string>(StringComparer.Ordinal) { ["Disponible"] = "NO" };
        try
        {
            // Sin servicio registrado el diagnóstico degrada a "no disponible".
            if (App.ServiceProvider?.GetService(typeof(CloudOfflineRuntimeService)) is not CloudOfflineRuntimeService runtime)
                return estado;

            var snap = runtime.Snapshot;
            // Set before the remaining fields; if any later read throws, the catch returns
            // "Disponible" as "SI" with only some keys filled, and Leer prints "N/A" for the
            // missing ones.
            estado["Disponible"] = "SI";
            estado["Habilitado"] = snap.Enabled ? "SI" : "NO";
            estado["Modo"] = DescribirModo(snap.Mode);
            // Any mode other than Online, including unknown values, is shown as "COPIA LOCAL",
            // even though DescribirModo labels unknown values as online.
            estado["Conexion"] = snap.Mode == CloudOfflineMode.Online ? "EN LINEA" : "COPIA LOCAL";
            estado["EspejoListo"] = snap.MirrorReady ? "SI" : "NO";
            estado["PendientesOutbox"] = snap.PendingCommands.ToString(CultureInfo.InvariantCulture);
            estado["BloqueadasOutbox"] = snap.BlockedCommands.ToString(CultureInfo.InvariantCulture);
            estado["PendientesAfip"] = snap.PendingAfip.ToString(CultureInfo.InvariantCulture);
            estado["AfipConError"] = snap.FailedAfip.ToString(CultureInfo.InvariantCulture);
            estado["AfipInterrumpidos"] = snap.ProcessingAfip.ToString(CultureInfo.InvariantCulture);
            // Counts errored plus interrupted fiscal documents; for example 2 with error and 1
            // interrupted gives 3 to review.
            estado["AfipRequierenRevision"] = (snap.FailedAfip + snap.ProcessingAfip).ToString(CultureInfo.InvariantCulture);
            // Without a pending timestamp it prints "0", so "0 days" can also mean there is
            // nothing pending.
            estado["AfipMasAntiguoDias"] = snap.PendingAfipOldestUtc.HasValue
                ? AfipPendienteReintentoPolicy.DiasDesde(snap.PendingAfipOldestUtc.Value, DateTime.UtcNow).ToString(CultureInfo.InvariantCulture)
                : "0";
            estado["Sincronizando"] = snap.IsSynchronizing ? "SI" : "NO";
            estado["UltimaSincronizacionLocal"] = Formatear(snap.LastSyncUtc);
            estado["UltimaActualizacionCopiaLocal"] = Formatear(snap.LastMirrorSeedUtc);
            estado["CopiaLocalDesactualizada"] = snap.MirrorStale ? "SI" : "NO";
            estado["UltimoError"] = string.IsNullOrWhiteSpace(snap.LastError) ? "NINGUNO" : snap.LastError!;
            return estado;
        }
        catch
        {
            // Estado de continuidad nunca bloquea el reporte: queda constancia de que no estuvo disponible.
            return estado;
        }
    }

    /// <summary>
    /// Imprime SOLO la sección "Continuidad Nube". Sin estado disponible no imprime números
    /// inventados: solo la línea "no disponible".
    /// </summary>
    internal static void AppendSection(StringBuilder sb, IReadOnlyDictionary<string, string>? estado)
    {
        if (sb is null) throw new ArgumentNullException(nameof(sb));

        sb.AppendLine();
        sb.AppendLine("Continuidad Nube:");
        // Numbers are printed only when "Disponible" is exactly "SI"; a null, empty or partial
        // dictionary prints only the unavailable line.
        if (estado is null || estado.Count == 0 || !estado.TryGetValue("Disponible", out var disponible) || disponible != "SI")
        {
            sb.AppendLine("- Estado no disponible en este equipo (la continuidad Nube no respondió al diagnóstico).");
            return;
        }

        sb.AppendLine($"- Conexión: {Leer(estado, "Conexion")} ({Leer(estado, "Modo")})");
        sb.AppendLine($"- Pendientes de subir: {Leer(estado, "PendientesOutbox")} · Bloqueados: {Leer(estado, "BloqueadasOutbox")}");
        sb.AppendLine($"- Fiscales ARCA: {Leer(estado, "PendientesAfip")} por reintentar · {Leer(estado, "AfipConError")} con error · {Leer(estado, "AfipInterrumpidos")} interrumpidos · más antiguo: {Leer(estado, "AfipMasAntiguoDias")} día(s)");
        sb.AppendLine($"- Copia local: {(Leer(estado, "EspejoListo") == "SI" ? "lista" : "no lista")} · Desactualizada: {Leer(estado, "CopiaLocalDesactualizada")} · Sincronizando: {Leer(estado, "Sincronizando")}");
        sb.AppendLine($"- Última sincronización: {Leer(estado, "UltimaSincronizacionLocal")} · Última actualización de la copia local: {Leer(estado, "UltimaActualizacionCopiaLocal")}");
        sb.AppendLine($"- Último error de continuidad: {Leer(estado, "UltimoError")}");
    }

    /// <summary>
    /// Missing keys and blank values both print as "N/A", so the section never fails on an
    /// incomplete dictionary.
    /// </summary>
    private static string Leer(IReadOnlyDictionary<string, string> estado, string clave)
        => estado.TryGetValue(clave, out var v) && !string.IsNullOrWhiteSpace(v) ? v : "N/A";

    private static string Formatear(DateTime? fecha) => fecha is null
        ? "NUNCA"
        : fecha.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

    private static string DescribirModo(CloudOfflineMode mode) => mode switch
    {
        CloudOfflineMode.Online => "en línea",
        CloudOfflineMode.OfflineReadOnly => "copia local en solo lectura",
        CloudOfflineMode.OfflineWritable => "copia local con escritura",
        _ => "en línea"
    };
}
