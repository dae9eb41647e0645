/*
 * Help topics are looked up by key in a snapshot that is built on first use. The snapshot merges
 * an embedded JSON resource with a cached JSON file on disk, and cached entries replace embedded
 * ones with the same key, ignoring case. A background refresh, started at most once per process,
 * downloads the remote JSON within a size limit and validates it by parsing. It then writes the
 * file atomically to the cache and clears the snapshot, so the next lookup rebuilds it. Most
 * failures along these paths give back null, false or an empty dictionary instead of throwing.
 */
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Text.Json;

namespace sistemaStock.Helpers;

/// <summary>Ayuda contextual vía URL: cada ventana nombra una clave estable y se resuelve al
/// recurso que actualmente exista. El archivo remoto sólo puede reasignar videos y manuales.</summary>
public sealed record HelpTopic(string Key, string Title, string? Video, string? Manual)
{
    /// <summary>
    /// The URL is checked again here even though Parse already normalizes it, so a HelpTopic built
    /// directly with a disallowed link still reports no video.
    /// </summary>
    public bool HasVideo => HelpTopics.IsAllowedVideoUrl(Video);
    public bool HasManual => !string.IsNullOrWhiteSpace(Manual);
}

/// <summary>La resolución usa un snapshot embebido combinado con la caché, sin red.
/// Una clave faltante o una URL no permitida no genera una excepción.</summary>
public static class HelpTopics
{
    internal const string RemoteUrl = "https://teldatix.example/prirato/ayuda.json";
    /// <summary>
    /// The limit is 262,144 bytes. It applies to the cache file's length, to a declared
    /// Content-Length and to the downloaded body as it streams in.
    /// </summary>
    internal const int MaxBodyBytes = 256 * 1024;
    private const int SchemaVersion = 1;
    private const string CacheFileName = "help-topics.json";
    private const string EmbeddedFileName = "help-topics.json";
    /// <summary>
    /// Hosts must match one of these names exactly, ignoring case, so any other subdomain is
    /// rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedVideoHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "youtu.be", "youtube.com", "www.youtube.com", "m.youtube.com"
    };
    private static readonly object Gate = new();
    private static readonly Lazy<HttpClient> DefaultClient = new(CreateClient);
    /// <summary>
    /// A null value means the next GetSnapshot call rebuilds the snapshot. Reads and writes of this
    /// field take Gate.
    /// </summary>
    private static IReadOnlyDictionary<string, HelpTopic>? _snapshot;
    /// <summary>
    /// This is a 0/1 flag, flipped with Interlocked.Exchange so only one refresh is ever launched.
    /// </summary>
    private static int _refreshStarted;

    /// <summary>
    /// When this is null, the cache directory comes from InstallerLaunchPathHelper.
    /// </summary>
    internal static Func<string>? CacheDirectory { get; set; }

    private static string GetCacheDirectory() => (CacheDirectory ?? InstallerLaunchPathHelper.GetApplicationSupportDirectory)();

    public static HelpTopic? Resolve(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // The key is trimmed and the dictionary ignores case, so " Ventas " and "ventas" find the
        // same topic.
        return GetSnapshot().TryGetValue(key.Trim(), out var topic) ? topic : null;
    }

    internal static HelpOffer GetOffer(HelpTopic? topic)
    {
        if (topic is null)
        {
            return HelpOffer.None;
        }

        // Video and manual give Both, video alone gives Video, manual alone gives Manual, and
        // neither gives None.
        if (topic.HasVideo)
        {
            return topic.HasManual ? HelpOffer.Both : HelpOffer.Video;
        }

        return topic.HasManual ? HelpOffer.Manual : HelpOffer.None;
    }

    internal static bool IsAllowedVideoUrl(string? url)
        => NormalizeVideoUrl(url) is not null;

    internal static string? NormalizeVideoUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }

        if (uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !uri.IsDefaultPort
            || !AllowedVideoHosts.Contains(uri.Host))
        {
            return null;
        }

        return uri.AbsoluteUri;
    }

    internal static IReadOnlyDictionary<string, HelpTopic>? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Leading byte-order-mark characters are stripped so that text saved with a BOM still
        // parses.
        json = json.TrimStart('\uFEFF');
        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            var root = doc.RootElement;
            // The whole document is rejected if schemaVersion is missing, not an Int32 or not 1,
            // or if topics is not an object.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schemaVersion", out var schemaProp)
                || schemaProp.ValueKind != JsonValueKind.Number
                || !schemaProp.TryGetInt32(out var schema)
                || schema != SchemaVersion
                || !root.TryGetProperty("topics", out var topics)
                || topics.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var result = new Dictionary<string, HelpTopic>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in topics.EnumerateObject())
            {
                // Entries that are not objects or have blank names are skipped. If two names are
                // equal after trimming and case folding, the later one wins.
                if (property.Value.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(property.Name))
                {
                    continue;
                }

                var key = property.Name.Trim();
                // A missing title becomes an empty string and a disallowed video becomes null. The
                // manual is kept as trimmed text with no further checks.
                result[key] = new HelpTopic(
                    key,
                    ReadString(property.Value, "title") ?? string.Empty,
                    NormalizeVideoUrl(ReadString(property.Value, "video")),
                    ReadString(property.Value, "manual"));
            }

            return result;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static IReadOnlyDictionary<string, HelpTopic> Merge(
        IReadOnlyDictionary<string, HelpTopic> embedded,
        IReadOnlyDictionary<string, HelpTopic>? remote)
    {
        // A remote topic replaces the embedded one completely, not field by field. A remote entry
        // without a video therefore removes the embedded video.
        var merged = new Dictionary<string, HelpTopic>(embedded, StringComparer.OrdinalIgnoreCase);
        if (remote is not null)
        {
            foreach (var pair in remote)
            {
                merged[pair.Key] = pair.Value;
            }
        }

        return merged;
    }

    internal static IReadOnlyDictionary<string, HelpTopic> LoadEmbedded()
    {
        try
        {
            var assembly = typeof(HelpTopics).Assembly;
            // The first manifest resource whose name ends with the file name is used.
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(EmbeddedFileName, StringComparison.OrdinalIgnoreCase));
            if (resourceName is not null)
            {
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream is not null)
                {
                    using var reader = new StreamReader(stream);
                    var topics = Parse(reader.ReadToEnd());
                    if (topics is not null)
                    {
                        return topics;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is ArgumentException)
        {
        }

        // On any failure an empty dictionary is returned, so lookups fall back to cache entries
        // only.
        return new Dictionary<string, HelpTopic>(StringComparer.OrdinalIgnoreCase);
    }

    internal static IReadOnlyDictionary<string, HelpTopic>? LoadCache(string directory)
    {
        try
        {
            var path = Path.Combine(directory, CacheFileName);
            var info = new FileInfo(path);
            // A cache file that is too large is ignored without being read.
            if (!info.Exists || info.Length > MaxBodyBytes)
            {
                return null;
            }

            return Parse(File.ReadAllText(info.FullName, System.Text.Encoding.UTF8));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
        {
            return null;
        }
    }

    internal static async Task<bool> RefreshCacheAsync(HttpClient client, string url, string directory, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // A non-success status keeps the previous cache unchanged.
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            // If the server declares an oversized body, the method gives up before reading it.
            // When the header is absent, ReadLimitedAsync enforces the limit.
            var length = response.Content.Headers.ContentLength;
            if (length.HasValue && length.Value > MaxBodyBytes)
            {
                return false;
            }

            var body = await ReadLimitedAsync(response.Content, cancellationToken).ConfigureAwait(false);
            // The body is decoded only to check that it parses. The raw bytes are what get saved.
            if (body is null || Parse(new System.Text.UTF8Encoding(false).GetString(body)) is null)
            {
                return false;
            }

            WriteAtomically(Path.Combine(directory, CacheFileName), body);
            // Clearing the snapshot makes the next Resolve reload from the embedded resource and
            // the new cache file.
            lock (Gate)
            {
                _snapshot = null;
            }

            return true;
        }
        catch (Exception)
        {
            // Every exception, including timeout and cancellation, reports false.
            return false;
        }
    }

    public static void StartBackgroundRefresh()
    {
        // Later calls return here even if the first refresh failed, so there is no retry within
        // the process.
        if (Interlocked.Exchange(ref _refreshStarted, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // This 10-second token covers the whole refresh, including reading the body.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                if (await RefreshCacheAsync(DefaultClient.Value, RemoteUrl, GetCacheDirectory(), timeout.Token)
                        .ConfigureAwait(false))
                {
                    AppLog.Info("Ayuda", "AyudaContextual", "Se actualizó el archivo de ayuda contextual.");
                }
                else
                {
                    AppLog.Advertencia("Ayuda", "AyudaContextual", "No se pudo actualizar el archivo de ayuda contextual; se usa la copia anterior.");
                }
            }
            catch (Exception)
            {
            }
        });
    }

    internal static void ResetForTests()
    {
        lock (Gate)
        {
            _snapshot = null;
        }
    }

    private static IReadOnlyDictionary<string, HelpTopic> GetSnapshot()
    {
        lock (Gate)
        {
            // The snapshot is built while the lock is held, so concurrent first calls trigger a
            // single load. Disk reads happen inside the lock.
            return _snapshot ??= Merge(LoadEmbedded(), LoadCache(GetCacheDirectory()));
        }
    }

    private static string? ReadString(JsonElement element, string name)
    {
        // A string that is empty or only whitespace counts as absent.
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? (value.GetString()?.Trim() is { Length: > 0 } text ? text : null)
            : null;
    }

    private static async Task<byte[]?> ReadLimitedAsync(HttpContent content, CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var memory = new MemoryStream();
        var buffer = new byte[8 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            // The size is checked before writing. For example, 260,000 bytes already buffered plus
            // an 8,192-byte read exceeds 262,144, so the method returns null.
            if (memory.Length + read > MaxBodyBytes)
            {
                return null;
            }

            memory.Write(buffer, 0, read);
        }

        return memory.ToArray();
    }

    private static void WriteAtomically(string target, byte[] body)
    {
        var directory = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(directory);
        // The temporary file sits next to the target with a random suffix. Moving it over the
        // target means readers never see a half-written cache file.
        var temp = Path.Combine(directory, $"{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temp, body);
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            // If the move failed, the leftover temporary file is removed here, and errors from the
            // delete are ignored.
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    private static HttpClient CreateClient()
    {
        var handler = new HttpClientHandler
        {
            UseProxy = true,
            Proxy = System.Net.WebRequest.GetSystemWebProxy(),
            UseDefaultCredentials = true,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
        };
        // On Windows versions before 10, TLS 1.2 is requested explicitly.
        if (OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(10))
        {
            handler.SslProtocols = SslProtocols.Tls12;
        }

        // The client-wide timeout matches the 10-second token used by the background refresh.
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("PriratoHelp/1.0");
        return client;
    }
}
