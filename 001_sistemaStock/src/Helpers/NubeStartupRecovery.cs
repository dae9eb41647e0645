/*
 * Decides at startup whether a cloud-mode install must ask the user to reconnect, supplies the
 * matching prompt text, and validates an entered alias and key. Validation checks the alias and
 * key locally first, then fetches the tenant configuration. Every result carries the trimmed alias
 * and key so the caller can reuse them.
 */
using System.Net.Http;
using sistemaStock.Services;

namespace sistemaStock.Helpers;

/// <summary>
/// On success Title and Message are empty strings.
/// </summary>
internal sealed record NubeReconnectResult(
    bool Ok,
    string Title,
    string Message,
    string Alias,
    string ApiKey);

internal static class NubeStartupRecovery
{
    public const string Title = "Volvé a conectar PRIRATO Nube";

    /// <summary>
    /// True only in "Nube" mode (any casing), with no database host supplied by the environment,
    /// and with the signing key or database config missing. For example, ("nube", true, false, "")
    /// gives true, and any non-blank host gives false.
    /// </summary>
    public static bool NeedsReconnect(
        string? appMode,
        bool hasSignApiKey,
        bool hasDbConfig,
        string environmentDbHost)
    {
        return string.Equals(appMode, "Nube", StringComparison.OrdinalIgnoreCase) &&
               string.IsNullOrWhiteSpace(environmentDbHost) &&
               (!hasSignApiKey || !hasDbConfig);
    }

    /// <summary>
    /// The text depends on whether a key was found locally: with one, it points to connectivity or
    /// a changed key; without one, it asks for the key again.
    /// </summary>
    public static string Message(bool hasSavedKey)
    {
        return hasSavedKey
            ? "No pudimos traer los datos de conexión de tu cuenta Nube. Revisá que esta PC tenga internet y tocá «Conectar» para probar de nuevo. Si cambiaste la clave de activación, ingresá la nueva."
            : "No encontramos la clave de tu cuenta Nube. Ingresala de nuevo para seguir. Puede pasar si la PC se apagó de golpe durante una actualización; tus datos siguen guardados en la nube.";
    }

    /// <summary>
    /// A null alias or key is treated as empty after trimming. The optional handler is passed to
    /// the HTTP fetch unchanged.
    /// </summary>
    public static async Task<NubeReconnectResult> ValidateAsync(
        string alias,
        string apiKey,
        Uri apiBaseUri,
        TimeSpan timeout,
        HttpMessageHandler? handler = null)
    {
        alias = (alias ?? string.Empty).Trim();
        apiKey = (apiKey ?? string.Empty).Trim();

        if (!CloudConnectionMessages.IsValidAlias(alias))
        {
            return new NubeReconnectResult(
                false,
                "Alias inválido",
                "El alias solo puede tener letras, números y guiones, sin espacios. Revisalo en el mensaje que te enviamos al contratar PRIRATO Nube.",
                alias,
                apiKey);
        }

        if (apiKey.Length == 0)
        {
            return new NubeReconnectResult(
                false,
                "Falta la clave",
                "Ingresá la clave de activación.",
                alias,
                apiKey);
        }

        var endpoint = new Uri(apiBaseUri, CloudConnectionMessages.TenantConfigPath(alias));
        var result = await CloudSetupService.FetchTenantConfigAsync(endpoint, apiKey, timeout, handler);

        // A failed fetch passes its own title and message through for display.
        return result.IsOk
            ? new NubeReconnectResult(true, string.Empty, string.Empty, alias, apiKey)
            : new NubeReconnectResult(false, result.Title, result.Message, alias, apiKey);
    }
}
