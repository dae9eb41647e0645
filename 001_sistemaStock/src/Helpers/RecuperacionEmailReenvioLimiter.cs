using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace sistemaStock.Helpers;

/// <summary>
/// Se lanza cuando la estación ya envió el máximo de códigos de recuperación en la última hora.
/// El límite es POR ESTACIÓN: el registro de envíos se guarda en un archivo local.
/// </summary>
public sealed class RecuperacionEmailReenvioLimiteException : InvalidOperationException
{
    public RecuperacionEmailReenvioLimiteException(DateTime reintentarDesdeUtc)
        : base(BuildMessage(reintentarDesdeUtc))
    {
        ReintentarDesdeUtc = reintentarDesdeUtc;
    }

    public DateTime ReintentarDesdeUtc { get; }

    private static string BuildMessage(DateTime reintentarDesdeUtc)
    {
        var reintentarLocal = reintentarDesdeUtc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        return $"Ya se pidieron {RecuperacionEmailReenvioLimiter.MaxEnviosPorHora} códigos en la última hora. " +
               $"Por seguridad, podés pedir otro a partir de las {reintentarLocal}.";
    }
}

internal static class RecuperacionEmailReenvioLimiter
{
    internal const int MaxEnviosPorHora = 5;

    internal static readonly TimeSpan Ventana = TimeSpan.FromHours(1);

    private const string NombreArchivo = "recoveryEmailSends.txt";

    // Sin exclusión, el chequeo y el registro de dos reenvíos a la vez pisarían el archivo.
    private static readonly object Gate = new();
    private static List<DateTime>? _envios;
    private static string? _rutaCargada;

    internal static Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Anota el envío y devuelve SU marca. Hay que cancelarla si el mail falla.
    /// </summary>
    internal static DateTime Reservar()
    {
        lock (Gate)
        {
            // The clock is read once so pruning, the limit check and the stored mark all use the
            // same instant.
            var ahora = UtcNow();
            var envios = CargarVigentes(ahora);
            if (envios.Count >= MaxEnviosPorHora)
                throw new RecuperacionEmailReenvioLimiteException(envios[envios.Count - MaxEnviosPorHora] + Ventana);

            envios.Add(ahora);
            Guardar(envios);
            // The returned value must be passed unchanged to Cancelar, because removal matches the
            // exact DateTime.
            return ahora;
        }
    }

    /// <summary>Resta un envío que terminó en error y no llegó a salir.</summary>
    internal static void Cancelar(DateTime reserva)
    {
        lock (Gate)
        {
            var envios = CargarVigentes(UtcNow());
            // If the reservation was already pruned as older than the window, nothing is written.
            if (envios.Remove(reserva))
                Guardar(envios);
        }
    }

    /// <summary>Vacía el contador. Sólo para pruebas.</summary>
    internal static void Reiniciar()
    {
        lock (Gate)
        {
            _envios = null;
            _rutaCargada = null;
            // Also restores the real clock that tests may have replaced.
            UtcNow = () => DateTime.UtcNow;
        }
    }

    // Se recarga si cambió la ruta: la ruta sale de la configuración, y filtrar o escribir sobre
    // una memoria de otra carpeta llevaría los límites a un archivo que no se consulta.
    private static List<DateTime> CargarVigentes(DateTime ahora)
    {
        var ruta = ObtenerRuta();
        // A null path from ObtenerRuta is compared like any other path, so failing to resolve the
        // directory keeps sends in memory only.
        if (_envios == null || !string.Equals(_rutaCargada, ruta, StringComparison.OrdinalIgnoreCase))
        {
            _envios = LeerArchivo(ruta);
            _rutaCargada = ruta;
        }

        // Se poda al cargarlo, no sólo al escribir: si no, el archivo crece mientras sólo
        // se consulta.
        _envios.RemoveAll(e => ahora - e >= Ventana);
        // Sorting keeps the oldest first, which the retry-time index in Reservar relies on.
        _envios.Sort();
        return _envios;
    }

    private static string? ObtenerRuta()
    {
        try
        {
            return Path.Combine(AlmacenamientoCodigosRecuperacionHelper.ObtenerDirectorioLocal(), NombreArchivo);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Archivo ilegible, imposible o ausente significan "nadie pidió nada todavía".
    private static List<DateTime> LeerArchivo(string? ruta)
    {
        var envios = new List<DateTime>();
        try
        {
            if (ruta != null && File.Exists(ruta))
            {
                foreach (var linea in File.ReadAllLines(ruta))
                {
                    // Unparsable lines are skipped instead of failing the whole read.
                    if (DateTime.TryParse(linea, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var instante))
                        envios.Add(instante.ToUniversalTime());
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Recuperacion", "ReenvioLimite",
                "No se pudo leer el registro local de codigos enviados.", "FALLA",
                extra: new Dictionary<string, string> { ["Error"] = ex.Message });
        }
        return envios;
    }

    private static void Guardar(List<DateTime> envios)
    {
        var ruta = _rutaCargada;
        // With no path the count lives only in memory and resets when the process restarts.
        if (ruta == null)
            return;
        try
        {
            // The round-trip "o" format keeps the UTC kind, so reading the file back gives the
            // same instants.
            File.WriteAllLines(ruta, envios.Select(e => e.ToString("o", CultureInfo.InvariantCulture)));
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Recuperacion", "ReenvioLimite",
                "No se pudo guardar el registro local de codigos enviados.", "FALLA",
                extra: new Dictionary<string, string> { ["Error"] = ex.Message });
        }
    }
}
