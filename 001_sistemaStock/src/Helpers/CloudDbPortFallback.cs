using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace sistemaStock.Helpers;

/// <summary>
/// Puerto alternativo de la base MySQL en la Nube, para redes que filtran el tráfico hacia el puerto
/// habitual (3306) y dejan pasar el 8443.
///
/// La decisión se toma UNA vez por sesión con una sonda TCP corta: el primer puerto que RESPONDE gana y
/// se queda hasta que se reinicie el programa. Si ninguno de los dos puertos conocidos responde, se
/// mantiene el configurado para no inventar una causa: el fallo que se reporta sigue siendo el original.
/// </summary>
internal static class CloudDbPortFallback
{
    internal const int DefaultPort = 3306;
    internal const int AlternatePort = 8443;

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
    private static readonly object Sync = new();
    private static string? decidedHost;
    private static int decidedPort;

    internal static int Resolve(string host, int configuredPort)
    {
        // The network probe runs outside the lock so a slow probe (up to 3 s per port) does not
        // block Apply in other threads.
        var port = Decide(host, configuredPort, NetworkHostHelper.IsLocalNetworkHost, MySqlAnswers);
        lock (Sync)
        {
            // The warning is logged only when the host or port changes, so repeated Resolve calls
            // with the same result do not flood the log.
            var nuevaEleccion = !string.Equals(decidedHost, host, StringComparison.OrdinalIgnoreCase)
                || decidedPort != port;
            decidedHost = host;
            decidedPort = port;
            if (nuevaEleccion && port != configuredPort)
                AppLog.Advertencia("Conexion", "PuertoAlternativoNube",
                    "El puerto habitual de la base en la Nube no respondió; se usa el puerto alternativo en esta sesión.",
                    "FALLBACK", extra: new Dictionary<string, string>
                    {
                        ["PuertoConfigurado"] = configuredPort.ToString(),
                        ["PuertoUsado"] = port.ToString()
                    });
        }
        return port;
    }

    /// <summary>
    /// Solo aplica a conexiones al puerto HABITUAL: si el caller apuntó explícitamente a otro puerto, se
    /// respeta ese objetivo. La decisión vive en proceso para no probar el puerto caído en cada
    /// operación. Sin decisión previa para ese host devuelve el configurado.
    /// </summary>
    internal static int Apply(string host, int configuredPort)
    {
        lock (Sync)
            return decidedPort > 0 && configuredPort == DefaultPort
                && string.Equals(decidedHost, host, StringComparison.OrdinalIgnoreCase)
                ? decidedPort
                : configuredPort;
    }

    internal static void Reset()
    {
        lock (Sync)
        {
            decidedHost = null;
            decidedPort = 0;
        }
    }

    /// <summary>Función pura de la decisión (sondas inyectadas).</summary>
    internal static int Decide(string host, int configuredPort, Func<string, bool> isLocalHost, Func<string, int, bool> answers)
    {
        // Blank host, a non-default port, a local-network host, or 3306 answering all keep the
        // configured port; 8443 is probed only after 3306 fails.
        if (string.IsNullOrWhiteSpace(host) || configuredPort != DefaultPort
            || isLocalHost(host) || answers(host, configuredPort))
            return configuredPort;
        return answers(host, AlternatePort) ? AlternatePort : configuredPort;
    }

    /// <summary>
    /// ¿Hay un SERVIDOR MySQL escuchando? Veredicto POSITIVO solo si el servidor envía datos de su
    /// handshake (al menos 5 bytes); la conexión TCP por sí sola no alcanza.
    /// </summary>
    private static bool MySqlAnswers(string host, int port)
    {
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(ProbeTimeout);
            // The token bounds the connect to ProbeTimeout; ReceiveTimeout bounds the read
            // separately, so a probe can take up to about twice 3 s.
            client.ConnectAsync(host, port, cts.Token).GetAwaiter().GetResult();
            client.ReceiveTimeout = (int)ProbeTimeout.TotalMilliseconds;
            var buffer = new byte[8];
            // A server that accepts the connection but sends fewer than 5 bytes, or nothing before
            // the timeout, counts as not answering.
            return client.GetStream().Read(buffer, 0, buffer.Length) >= 5;
        }
        catch
        {
            return false;
        }
    }
}
