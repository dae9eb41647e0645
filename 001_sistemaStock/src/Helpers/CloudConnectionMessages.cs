using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace sistemaStock.Helpers;

/// <summary>
/// Mensajes humanos de la vinculación con PRIRATO Nube.
/// El rechazo por alias es barato y claro en el formulario (IsValidAlias) en lugar de disparar el
/// endpoint y recibir un 404 confuso. El resto distingue alias inexistente, clave incorrecta,
/// rate limit, error del servidor y falta de conexión en vez de volcar la excepción cruda.
/// </summary>
public static class CloudConnectionMessages
{
    public const string InvalidAliasMessage =
        "El alias solo puede tener letras, números y guiones, sin espacios. " +
        "Revisalo en el mensaje que te enviamos al contratar PRIRATO Nube.";

    /// <summary>
    /// Same character set as the certificate file name, capped at 191 characters; an empty alias
    /// fails the {1,191} length check.
    /// </summary>
    private static readonly Regex AliasRegex =
        new(@"^[A-Za-z0-9_-]{1,191}$", RegexOptions.CultureInvariant);

    public static bool IsValidAlias(string? alias)
        => !string.IsNullOrEmpty(alias) && AliasRegex.IsMatch(alias);

    /// <summary>Ruta GET de configuración de un tenant.</summary>
    public static string TenantConfigPath(string alias)
        => "/api/v1/tenants/" + Uri.EscapeDataString(alias) + "/config";

    /// <summary>Título y detalle para un código de estado HTTP de error del endpoint.</summary>
    public static (string Titulo, string Detalle) DescribeStatus(HttpStatusCode status) => status switch
    {
        HttpStatusCode.NotFound => (
            "Alias inexistente",
            "No encontramos una cuenta PRIRATO Nube con ese alias. " +
            "Revisá que esté escrito igual que en el mensaje que te enviamos."),
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => (
            "Clave incorrecta",
            "La clave de activación no corresponde a ese alias. " +
            "Revisá que esté completa, sin espacios."),
        HttpStatusCode.TooManyRequests => (
            "Demasiados intentos",
            "PRIRATO Nube recibió demasiados intentos seguidos. " +
            "Esperá un minuto e intentá de nuevo."),
        _ when (int)status >= 500 => (
            "PRIRATO Nube no responde",
            "PRIRATO Nube tuvo un problema y no pudo responder. " +
            "Intentá de nuevo en unos minutos."),
        _ => (
            "No se pudo conectar",
            $"PRIRATO Nube respondió con un error ({(int)status}). " +
            "Intentá de nuevo en unos minutos.")
    };

    /// <summary>
    /// Excepción al invocar el endpoint: sin internet o con el servidor caído no debe propagarse cruda.
    /// </summary>
    public static (string Titulo, string Detalle) DescribeFailure(Exception ex)
    {
        if (IsNetworkFailure(ex))
        {
            return (
                "Sin conexión",
                "No hay conexión a internet o PRIRATO Nube no responde. " +
                "Revisá la conexión de esta PC e intentá de nuevo.");
        }

        // Only non-network failures expose ex.Message; network failures get a fixed message with
        // no technical detail.
        return (
            "No se pudo conectar",
            "No se pudo conectar con PRIRATO Nube. " +
            "Intentá de nuevo en unos minutos.\n\nDetalle: " + ex.Message);
    }

    /// <summary>Indica si la excepción o alguna interna es un fallo de red, DNS, timeout o cancelación.</summary>
    public static bool IsNetworkFailure(Exception ex)
    {
        // Walks the whole InnerException chain, so a SocketException wrapped in other exceptions
        // still counts as a network failure.
        for (var current = ex; current != null; current = current.InnerException)
        {
            // An HttpRequestException with a StatusCode means the server replied; only one without
            // a status (no response) counts as a network failure. Cancellation is included because
            // HttpClient timeouts surface as OperationCanceledException.
            if ((current is HttpRequestException { StatusCode: null })
                || current is SocketException
                || current is TimeoutException
                || current is OperationCanceledException)
                return true;
        }
        return false;
    }
}
