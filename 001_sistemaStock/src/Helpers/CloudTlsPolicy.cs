using System;
using MySqlConnector;

namespace sistemaStock.Helpers;

/// <summary>
/// Runtime "Nube": política TLS escalonada. `report` verifica solo en background;
/// `enforce` eleva el modo a VerifyCA cuando hay CA bundle.
/// </summary>
public static class CloudTlsPolicy
{
    /// <summary>
    /// Anything not "enforce" or "report", including null or empty, means Off.
    /// </summary>
    public static CloudSslVerifyMode ParseVerifyMode(string? raw) =>
        (raw ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "enforce" => CloudSslVerifyMode.Enforce,
            "report" => CloudSslVerifyMode.Report,
            _ => CloudSslVerifyMode.Off
        };

    // Modo efectivo para la instancia de runtime "Nube".
    public static MySqlSslMode ResolveRuntimeMode(
        MySqlSslMode configured,
        CloudSslVerifyMode verify,
        bool caAvailable,
        bool isLocalEndpoint)
    {
        // Endpoint local o modo que ya verifica el servidor: se deja como está.
        if (isLocalEndpoint || configured is MySqlSslMode.VerifyCA or MySqlSslMode.VerifyFull)
            return configured;

        // Upgraded only to VerifyCA, not VerifyFull, so the host name is not checked even in
        // enforce mode.
        if (verify == CloudSslVerifyMode.Enforce && caAvailable)
            return MySqlSslMode.VerifyCA;

        return configured;
    }

    // El CA bundle se pasa si el archivo existe o si el modo verifica el servidor.
    public static bool ShouldPassCaFile(MySqlSslMode mode, bool caFileExists) =>
        caFileExists || mode is MySqlSslMode.VerifyCA or MySqlSslMode.VerifyFull;

    // Probe background con verificación: solo en `report`, con CA, endpoint remoto
    // y una conexión que no verifica el servidor por sí misma.
    public static bool ShouldProbe(
        CloudSslVerifyMode verify,
        MySqlSslMode effective,
        bool caAvailable,
        bool isLocalEndpoint) =>
        verify == CloudSslVerifyMode.Report
        && caAvailable
        && !isLocalEndpoint
        && effective is MySqlSslMode.Preferred or MySqlSslMode.Required;
}
