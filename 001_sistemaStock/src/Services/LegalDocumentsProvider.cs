/*
 * Fetches the terms and privacy documents over HTTP or HTTPS, saves a copy of each on disk and
 * returns their SHA-256 fingerprints. For each document, the configured version is normalized and
 * substituted into the path template. The result becomes a list of candidate URLs: the path alone
 * if it is absolute, otherwise the path joined to the main base URL and then to each alternate.
 * DownloadDocumentAsync tries those URLs in order and stops at the first success, writing the
 * bytes under the temp folder and hashing them. Failures of single URLs are collected and surface
 * as one InvalidOperationException only after every candidate has failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Extensions.Options;
using sistemaStock.Models;

namespace sistemaStock.Services;

/// <summary>
/// Descarga los documentos legales según las rutas definidas en configuración.
/// </summary>
public partial class LegalDocumentsProvider
{
    private readonly LegalDocumentsSettings _settings;
    /// <summary>
    /// Supplies the client named "LegalDocuments" for each download, so that client's handler and
    /// timeout come from how that name is registered.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    public LegalDocumentsProvider(IOptions<LegalDocumentsSettings> settings, IHttpClientFactory httpClientFactory)
    {
        _settings = settings.Value;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<LegalDocumentsBundle> GetDocumentsAsync()
    {
        // Loads in sequence, terms first; if the terms download throws, the privacy document is
        // never requested.
        var tos = await LoadDocumentAsync(_settings.TosPathTemplate, _settings.TosVersion, "Términos y Condiciones");
        var privacy = await LoadDocumentAsync(_settings.PrivacyPathTemplate, _settings.PrivacyVersion, "Política de Privacidad");
        return new LegalDocumentsBundle(tos, privacy);
    }

    /// <summary>
    /// Devuelve la versión normalizada (dd-MM-yyyy) de ambos documentos
    /// para comparar contra la versión aceptada por el usuario.
    /// </summary>
    public (string TosVersion, string PrivacyVersion) GetNormalizedVersions()
    {
        // Uses the same normalization as LoadDocumentAsync, so these values match the versions
        // stored in the downloaded LegalDocument objects.
        return (NormalizeVersion(_settings.TosVersion),
                NormalizeVersion(_settings.PrivacyVersion));
    }

    private async Task<LegalDocument> LoadDocumentAsync(string pathTemplate, string version, string title)
    {
        var normalizedVersion = NormalizeVersion(version);
        var resolvedPath = ResolveTemplate(pathTemplate, normalizedVersion);
        var candidateUris = BuildDocumentUris(resolvedPath, title);

        Trace.TraceInformation($"[LegalDocuments] Resolviendo '{title}' versión {normalizedVersion}. Ruta: '{resolvedPath}', Candidates: '{string.Join("' | '", candidateUris)}'");

        return await DownloadDocumentAsync(candidateUris, title, normalizedVersion);
    }

    private static string ResolveTemplate(string template, string version)
    {
        // A blank template fails here, before any URL is built or any request is sent.
        if (string.IsNullOrWhiteSpace(template))
        {
            throw new InvalidOperationException("No se configuró la ruta para el documento legal.");
        }

        // Replaces every {version} placeholder; a template without one resolves to the same path
        // for any version.
        return template.Replace("{version}", version);
    }

    private static string NormalizeVersion(string version)
    {
        // Only an exact yyyy-MM-dd value is reordered to dd-MM-yyyy; any other text, including a
        // value already in dd-MM-yyyy, is returned unchanged.
        if (DateTime.TryParseExact(version, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            return parsed.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        }
        return version;
    }

    private IReadOnlyList<Uri> BuildDocumentUris(string relativeOrAbsolutePath, string title)
    {
        var uris = new List<Uri>();

        // An absolute URL wins outright: the base URLs are not consulted and the list has exactly
        // one entry.
        if (Uri.TryCreate(relativeOrAbsolutePath, UriKind.Absolute, out var absoluteUri))
        {
            EnsureRemoteHttpUri(absoluteUri, title);
            uris.Add(absoluteUri);
            return uris;
        }

        foreach (var candidateBase in EnumerateBaseUrls())
        {
            if (string.IsNullOrWhiteSpace(candidateBase))
            {
                continue;
            }

            // Forcing exactly one trailing slash makes the base act as a directory, and trimming
            // the leading slash from the path keeps it relative to that directory. For example, a
            // base ending in "/docs" plus "/tos.pdf" gives ".../docs/tos.pdf" instead of replacing
            // "docs".
            if (!Uri.TryCreate(candidateBase.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri))
            {
                Trace.TraceWarning($"[LegalDocuments] URL base inválida ignorada: {candidateBase}");
                continue;
            }

            var combinedUri = new Uri(baseUri, relativeOrAbsolutePath.TrimStart('/'));
            // A base that parses but uses another scheme aborts the whole list, unlike an
            // unparsable base, which is only skipped.
            EnsureRemoteHttpUri(combinedUri, title);
            uris.Add(combinedUri);
        }

        // Reached when every base was blank or unparsable.
        if (uris.Count == 0)
        {
            throw new InvalidOperationException("No se configuró ninguna URL base válida para los documentos legales.");
        }

        return uris;
    }

    private IEnumerable<string> EnumerateBaseUrls()
    {
        // The primary base URL always comes first, so alternates are tried only after it; a null
        // primary is yielded and then skipped by the caller's blank check.
        yield return _settings.BaseUrl;
        if (_settings.AlternateBaseUrls == null)
        {
            yield break;
        }

        foreach (var alternate in _settings.AlternateBaseUrls)
        {
            yield return alternate;
        }
    }

    private static void EnsureRemoteHttpUri(Uri uri, string title)
    {
        // File URIs get their own message; the scheme check below would reject them anyway.
        if (uri.IsFile)
        {
            throw new InvalidOperationException($"El documento '{title}' debe descargarse desde la URL remota. Configurá un endpoint HTTP/HTTPS válido (no archivos locales).");
        }

        if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"El documento '{title}' debe usar HTTP o HTTPS. Revisa la configuración de la URL: {uri}");
        }
    }

    private async Task<LegalDocument> DownloadDocumentAsync(
        IReadOnlyList<Uri> candidateUris,
        string title,
        string version)
    {
        var errors = new List<string>();
        var client = _httpClientFactory.CreateClient("LegalDocuments");
        foreach (var uri in candidateUris)
        {
            Trace.TraceInformation($"[LegalDocuments] Descargando '{title}' desde {uri} (versión {version})");
            try
            {
                // With headers-only completion the body is read on the next line, so errors while
                // reading it are caught by the same filter and move on to the next URL.
                using var response = await SendRequestAsync(client, uri, title);
                var bytes = await response.Content.ReadAsByteArrayAsync();
                // The copy is written before the document is built, so a successful return always
                // has a saved file. A write error is not in IsRecoverable and leaves the loop
                // immediately.
                var sourcePath = await PersistAsync(uri, title, version, bytes);

                Trace.TraceInformation($"[LegalDocuments] Descarga exitosa '{title}' ({bytes.Length} bytes). Guardado en '{sourcePath}'");
                return BuildDocument(bytes, title, version, sourcePath);
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                errors.Add($"{uri}: {ex.Message}");
                Trace.TraceWarning($"[LegalDocuments] Falló la descarga desde {uri}. Se probará el siguiente candidato. Causa: {ex.Message}");
            }
        }

        var reason = string.Join(" | ", errors);
        // The message lists every tried URL with its own cause, joined by " | ".
        throw new InvalidOperationException($"No se pudo descargar el documento '{title}'. Se intentaron {candidateUris.Count} URLs y todas fallaron: {reason}");
    }

    private static async Task<HttpResponseMessage> SendRequestAsync(
        HttpClient client,
        Uri uri,
        string title)
    {
        try
        {
            Trace.TraceInformation($"[LegalDocuments] GET {uri}");
            var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            // Non-success responses are disposed and turned into InvalidOperationException, which
            // the caller treats as recoverable; a 403 response gets a hint that the URL must be
            // public.
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                var reasonPhrase = response.ReasonPhrase ?? "Unknown";
                var message = response.StatusCode switch
                {
                    System.Net.HttpStatusCode.Forbidden => "El servidor rechazó la descarga (403 Forbidden). Verificá que la URL sea pública y no requiera autenticación.",
                    _ => $"El servidor devolvió {status} ({reasonPhrase}).",
                };

                response.Dispose();
                Trace.TraceWarning($"[LegalDocuments] Error al descargar '{title}'. {status} ({reasonPhrase}). Headers: {response.Headers}");
                throw new InvalidOperationException($"No se pudo descargar el documento '{title}'. {message}");
            }

            return response;
        }
        catch (TaskCanceledException ex)
        {
            // A cancelled request is reported as a timeout, wrapped so that the caller moves on to
            // the next candidate.
            Trace.TraceError($"[LegalDocuments] Timeout descargando '{title}' desde {uri}: {ex.Message}");
            throw new InvalidOperationException($"No se pudo descargar el documento '{title}'. La solicitud excedió el tiempo de espera.", ex);
        }
        catch (HttpRequestException ex)
        {
            Trace.TraceError($"[LegalDocuments] Error de red al descargar '{title}' desde {uri}: {ex.Message}");
            throw new InvalidOperationException($"No se pudo descargar el documento '{title}'. {ex.Message}", ex);
        }
    }

    private static LegalDocument BuildDocument(byte[] bytes, string title, string version, string sourcePath)
    {
        // The hash is lowercase hex over the raw downloaded bytes, so any byte difference gives a
        // different value.
        var normalizedHash = ComputeSha256(bytes);
        return new LegalDocument(title, version, normalizedHash, sourcePath);
    }

    private static bool IsRecoverable(Exception ex)
    {
        // InvalidOperationException is included because SendRequestAsync wraps network errors,
        // timeouts and failed statuses in it.
        return ex is HttpRequestException ||
               ex is TaskCanceledException ||
               ex is InvalidOperationException;
    }

    /// <summary>
    /// Texto apto para nombre de carpeta o archivo: los caracteres inválidos y los espacios pasan
    /// a "_"; un texto vacío queda como "documento".
    /// </summary>
    private static string SanitizeForPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "documento";

        var invalid = Path.GetInvalidFileNameChars();
        // Example: "Política de Privacidad" becomes "Política_de_Privacidad"; accented letters
        // stay because they are valid in file names.
        var chars = value.Trim().Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray();
        return new string(chars);
    }

    private static async Task<string> PersistAsync(Uri uri, string title, string version, byte[] bytes)
    {
        // One folder per sanitized title under the user temp directory; CreateDirectory does
        // nothing if the folder already exists.
        var baseFolder = Path.Combine(Path.GetTempPath(), "prirato", "legal", SanitizeForPath(title));
        Directory.CreateDirectory(baseFolder);

        // The extension comes from the URL path without its query string; URLs with no extension
        // are saved as ".pdf".
        var extension = Path.GetExtension(uri.LocalPath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".pdf";
        }

        // Example: title "Términos y Condiciones", version "v2" and ".pdf" give
        // "Términos_y_Condiciones-v2.pdf". Downloading the same title and version again overwrites
        // that file.
        var fileName = SanitizeForPath(title) + "-" + SanitizeForPath(version) + extension;
        var path = Path.Combine(baseFolder, fileName);
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    private static string ComputeSha256(byte[] bytes)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(bytes);
        // A SHA-256 digest is 32 bytes, so its 64 hex characters fit in a small stack buffer.
        Span<char> chars = stackalloc char[hash.Length * 2];
        for (var i = 0; i < hash.Length; i++)
        {
            var value = hash[i];
            // High nibble first: byte 0x3C gives '3' then 'C', which is lowercased to "3c" on
            // return.
            chars[i * 2] = GetHexChar(value >> 4);
            chars[i * 2 + 1] = GetHexChar(value & 0x0F);
        }

        return new string(chars).ToLowerInvariant();
    }

    /// <summary>
    /// Maps 0–9 to '0'–'9' and 10–15 to 'A'–'F'.
    /// </summary>
    private static char GetHexChar(int value)
        => (char)(value < 10 ? '0' + value : 'A' + (value - 10));
}
