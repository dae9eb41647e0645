/*
 * Uploads local images to cloud storage through a signing endpoint, and also deletes stored
 * objects and resolves their public URLs. An upload first converts the image to WebP in a temp
 * file if it is not WebP already. It then POSTs the name, type and size to the sign endpoint,
 * receives an upload URL and a file URL, and PUTs the bytes to the upload URL. Both requests go
 * through SendWithRetryAsync, which rebuilds the request on each attempt. The endpoint and API key
 * come from explicit credentials when given; otherwise they come from secrets, then environment,
 * then app configuration. Diagnostics are logged with the URLs, alias, storage key and API key
 * masked or fingerprinted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using sistemaStock.Helpers;

namespace sistemaStock.Services;

public class CloudImageService
{
	/// <summary>
	/// Highest attempt number at which a retryable status (429, 408, 5xx) is still retried; it
	/// shares one attempt counter with connection-cut retries.
	/// </summary>
	private const int UploadMaxRetries = 6;

	private readonly IHttpClientFactory _httpClientFactory;

	private readonly IConfiguration _configuration;

	/// <summary>
	/// Highest attempt number at which a connection cut is still retried. A cut on attempt 3
	/// propagates even when status retries would allow up to 6.
	/// </summary>
	private const int ConnectionCutMaxAttempts = 3;

	/// <summary>
	/// True when the sign endpoint resolved by ResolveSignEndpoint is non-blank.
	/// </summary>
	public bool IsConfigured => !string.IsNullOrWhiteSpace(GetSignEndpoint());

	public CloudImageService(IHttpClientFactory httpClientFactory, IConfiguration configuration)
	{
		_httpClientFactory = httpClientFactory;
		_configuration = configuration;
	}

	/// <summary>
	/// Returns null when no endpoint is available or the sign response lacks URLs. It throws when
	/// the local file is missing, conversion fails, or either HTTP step fails after retries.
	/// Passing credentials overrides both endpoint and API key, and both are logged with the source
	/// "Migration".
	/// </summary>
	public async Task<CloudImageUploadResult?> UploadImageAsync(string localPath, string? fileName = null, CancellationToken cancellationToken = default(CancellationToken), CloudImageCredentials? credentials = null)
	{
		string endpoint;
		string endpointSource;
		if (credentials != null)
		{
			endpoint = credentials.SignEndpoint;
			endpointSource = "Migration";
		}
		else
		{
			(endpoint, endpointSource) = GetSignEndpointWithSource();
		}
		if (string.IsNullOrWhiteSpace(endpoint))
		{
			AppLog.Advertencia("CloudImages", "UploadImage", "No hay endpoint de firmado configurado para subir imágenes cloud.", "FALLA", null, null, null, null, null);
			return null;
		}
		if (!File.Exists(localPath))
		{
			throw new FileNotFoundException("No se encontro la imagen para subir.", localPath);
		}
		// The uploaded name keeps only the base name and forces .webp. For example, fileName
		// "foto.png" gives "foto.webp", and a null fileName with localPath "C:\img\a.jpg" gives
		// "a.webp".
		string baseName = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(fileName) ? Path.GetFileName(localPath) : fileName);
		string uploadName = baseName + ".webp";
		// uploadName always ends in .webp, so this yields "image/webp" here.
		string contentType = GetContentType(uploadName);
		string uploadPath = localPath;
		string? tempFile = null;
		// Non-WebP sources are converted into a uniquely named temp file, which the finally block
		// deletes; WebP sources are uploaded as they are.
		if (!string.Equals(Path.GetExtension(localPath), ".webp", StringComparison.OrdinalIgnoreCase))
		{
			tempFile = Path.Combine(Path.GetTempPath(), $"prirato_{Guid.NewGuid():N}.webp");
			await ImageHelper.SaveResizedImageAsync(localPath, tempFile, 600);
			if (!File.Exists(tempFile))
			{
				throw new InvalidOperationException("No se pudo convertir la imagen a WebP.");
			}
			uploadPath = tempFile;
		}
		FileInfo info = new FileInfo(uploadPath);
		// The declared length is that of the file actually uploaded, so after conversion it is the
		// WebP size, not the original's.
		CloudImageSignRequest signRequest = new CloudImageSignRequest(uploadName, contentType, info.Length);
		HttpClient client = _httpClientFactory.CreateClient();
		using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpoint)
		{
			Content = JsonContent.Create(signRequest, (System.Net.Http.Headers.MediaTypeHeaderValue?)null, (JsonSerializerOptions?)null)
		};
		string apiKey;
		string apiKeySource;
		if (credentials != null)
		{
			apiKey = credentials.ApiKey;
			apiKeySource = "Migration";
		}
		else
		{
			(apiKey, apiKeySource) = GetSignApiKeyWithSource();
		}
		// A blank key is simply not sent, so the request still goes out without authentication.
		if (!string.IsNullOrWhiteSpace(apiKey))
		{
			request.Headers.Add("x-api-key", apiKey);
		}
		string? cloudAlias = (string.IsNullOrWhiteSpace(Settings.Default.CloudAlias) ? null : Settings.Default.CloudAlias.Trim());
		// Built once and reused for the pending log and for the sign-failure logs, so all of them
		// carry the same masked fields.
		Dictionary<string, string> signDiagnostics = BuildDiagnostics(cloudAlias, endpoint, endpointSource, apiKeySource, apiKey, uploadName, info.Length, contentType, localPath);
		// Set when the PUT step has already logged its own failure, so the outer catch filter lets
		// that exception pass without logging it again.
		bool uploadFailureLogged = false;
		AppLog.Info("CloudImages", "UploadImageSign", "Solicitando firmado de imagen para subida cloud.", "PENDIENTE", null, null, null, null, signDiagnostics);
		try
		{
			using HttpResponseMessage signResponse = await SendWithRetryAsync(client, request, cancellationToken);
			CloudImageSignResponse? sign = await signResponse.Content.ReadFromJsonAsync<CloudImageSignResponse>((JsonSerializerOptions?)null, cancellationToken);
			// Both URLs are required: UploadUrl is the PUT target and FileUrl is what the caller
			// stores. Sign.Key may still be blank.
			if (sign == null || string.IsNullOrWhiteSpace(sign.UploadUrl) || string.IsNullOrWhiteSpace(sign.FileUrl))
			{
				AppLog.Advertencia("CloudImages", "UploadImageSign", "La firma cloud respondió sin uploadUrl o fileUrl válidos.", "FALLA", null, null, null, null, signDiagnostics);
				return null;
			}
			AppLog.Info("CloudImages", "UploadImageSign", "Firmado de imagen cloud recibido correctamente.", "OK", null, null, null, null, new Dictionary<string, string>
			{
				{
					"CloudAlias",
					LogSanitizer.MaskAlias(cloudAlias)
				},
				{
					"UploadUrl",
					LogSanitizer.SanitizeUrl(sign.UploadUrl)
				},
				{
					"FileUrl",
					LogSanitizer.SanitizeUrl(sign.FileUrl)
				},
				{
					"StorageKey",
					LogSanitizer.MaskToken(sign.Key)
				}
			});
			// The stream stays open for the PUT, and SendWithRetryAsync buffers it into memory for
			// each cloned attempt.
			await using FileStream stream = File.OpenRead(uploadPath);
			using HttpRequestMessage upload = new HttpRequestMessage(HttpMethod.Put, sign.UploadUrl)
			{
				Content = new StreamContent(stream)
			};
			upload.Content!.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
			try
			{
				using HttpResponseMessage uploadResponse = await SendWithRetryAsync(client, upload, cancellationToken);
				// Reaching this line means SendWithRetryAsync returned a success status, because
				// any other final outcome throws.
				return new CloudImageUploadResult(sign.FileUrl, sign.UploadUrl, sign.Key);
			}
			catch (Exception ex)
			{
				// Setting the flag before rethrowing makes the outer exception filter false, so
				// the outer catch skips this exception and it reaches the caller unchanged.
				uploadFailureLogged = true;
				AppLog.Error("CloudImages", "UploadImagePut", "Falló la subida binaria de la imagen cloud luego del firmado.", ex, "FALLA", null, null, null, null, new Dictionary<string, string>
				{
					{
						"CloudAlias",
						LogSanitizer.MaskAlias(cloudAlias)
					},
					{
						"UploadUrl",
						LogSanitizer.SanitizeUrl(sign.UploadUrl)
					},
					{
						"FileUrl",
						LogSanitizer.SanitizeUrl(sign.FileUrl)
					},
					{
						"StorageKey",
						LogSanitizer.MaskToken(sign.Key)
					},
					{
						"FileName",
						uploadName
					}
				});
				throw;
			}
		}
		catch (Exception ex) when (!uploadFailureLogged)
		{
			// Catches failures from the sign POST, its JSON parsing and cancellation, logs them
			// with the sign diagnostics and rethrows. Early returns of null skip this block but
			// still run the finally.
			AppLog.Error("CloudImages", "UploadImageSign", "Falló la solicitud de firmado de imagen cloud.", ex, "FALLA", null, null, null, null, signDiagnostics);
			throw;
		}
		finally
		{
			// Deletes the temp file on every exit path, including returns and exceptions. Deletion
			// errors are swallowed so they cannot hide the real result.
			if (!string.IsNullOrWhiteSpace(tempFile))
			{
				try
				{
					if (File.Exists(tempFile))
					{
						File.Delete(tempFile);
					}
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Sends a single DELETE with the key in a JSON body to the sign endpoint, with no retry. It
	/// returns false for a blank key or endpoint and otherwise returns the status success.
	/// Transport exceptions propagate.
	/// </summary>
	public async Task<bool> DeleteImageAsync(string key, CancellationToken cancellationToken = default(CancellationToken))
	{
		if (string.IsNullOrWhiteSpace(key))
		{
			return false;
		}
		string? endpoint = GetSignEndpoint();
		if (string.IsNullOrWhiteSpace(endpoint))
		{
			return false;
		}
		HttpClient client = _httpClientFactory.CreateClient();
		using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete, endpoint)
		{
			Content = JsonContent.Create(new
			{
				key = key
			}, (System.Net.Http.Headers.MediaTypeHeaderValue?)null, (JsonSerializerOptions?)null)
		};
		string? apiKey = GetSignApiKey();
		if (!string.IsNullOrWhiteSpace(apiKey))
		{
			request.Headers.Add("x-api-key", apiKey);
		}
		using HttpResponseMessage response = await client.SendAsync(request, cancellationToken);
		return response.IsSuccessStatusCode;
	}

	/// <summary>
	/// Asks the sign endpoint for the public URL of a stored key and returns it trimmed, or null on
	/// a blank key, a bad endpoint, a non-success status or an empty FileUrl.
	/// </summary>
	public async Task<string?> ResolveImageUrlAsync(string key, CancellationToken cancellationToken = default(CancellationToken), CloudImageCredentials? credentials = null)
	{
		if (string.IsNullOrWhiteSpace(key))
		{
			return null;
		}
		string? endpoint = ((credentials != null) ? credentials.SignEndpoint : GetSignEndpoint());
		if (string.IsNullOrWhiteSpace(endpoint))
		{
			return null;
		}
		if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var endpointUri))
		{
			return null;
		}
		// Replaces any query already on the endpoint with only the key. For example, key " a
		// b.webp" becomes "key=a%20b.webp".
		UriBuilder builder = new UriBuilder(endpointUri)
		{
			Query = "key=" + Uri.EscapeDataString(key.Trim())
		};
		HttpClient client = _httpClientFactory.CreateClient();
		using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, builder.Uri);
		string? apiKey = ((credentials != null) ? credentials.ApiKey : GetSignApiKey());
		if (!string.IsNullOrWhiteSpace(apiKey))
		{
			request.Headers.Add("x-api-key", apiKey);
		}
		using HttpResponseMessage response = await client.SendAsync(request, cancellationToken);
		if (!response.IsSuccessStatusCode)
		{
			return null;
		}
		CloudImageResolveResponse? payload = await response.Content.ReadFromJsonAsync<CloudImageResolveResponse>((JsonSerializerOptions?)null, cancellationToken);
		if (string.IsNullOrWhiteSpace(payload?.FileUrl))
		{
			return null;
		}
		return payload!.FileUrl!.Trim();
	}

	/// <summary>
	/// Gathers the three candidate endpoints and leaves the choice to ResolveSignEndpoint, which
	/// checks them in priority order.
	/// </summary>
	private (string Endpoint, string Source) GetSignEndpointWithSource()
	{
		string fromSecrets = CloudSecretsConfig.GetSignEndpoint();
		string fromEnv = Environment.GetEnvironmentVariable("PRIRATO_S3_SIGN_ENDPOINT");
		string fromConfig = _configuration.GetValue<string>("CloudImages:SignUploadEndpoint");
		return ResolveSignEndpoint(fromSecrets, fromEnv, fromConfig);
	}

	/// <summary>
	/// Returns the first candidate that passes IsPublicHttpsEndpoint, in the order secrets,
	/// environment, configuration. The returned source label is logged to show which one won.
	/// </summary>
	internal static (string Endpoint, string Source) ResolveSignEndpoint(string? secretsEndpoint, string? envEndpoint, string? configEndpoint)
	{
		if (IsPublicHttpsEndpoint(secretsEndpoint))
		{
			return (Endpoint: secretsEndpoint!, Source: "SecretsFile");
		}
		if (IsPublicHttpsEndpoint(envEndpoint))
		{
			return (Endpoint: envEndpoint!, Source: "EnvVar");
		}
		if (IsPublicHttpsEndpoint(configEndpoint))
		{
			return (Endpoint: configEndpoint!, Source: "AppConfig");
		}
		// When no candidate qualifies, a built-in endpoint is returned, so the result is never
		// blank.
		return (Endpoint: "https://api.priratonube.com/api/v1/sign", Source: "HardcodedFallback");
	}

	private string? GetSignEndpoint()
	{
		return GetSignEndpointWithSource().Endpoint;
	}

	/// <summary>
	/// Unlike the endpoint, the key is not validated, only checked for blankness, in the order
	/// secrets, environment, configuration. The secrets source label comes from CloudSecretsConfig.
	/// </summary>
	private (string ApiKey, string Source) GetSignApiKeyWithSource()
	{
		string fromSecrets = CloudSecretsConfig.GetSignApiKey();
		if (!string.IsNullOrWhiteSpace(fromSecrets))
		{
			return (ApiKey: fromSecrets, Source: CloudSecretsConfig.GetSignApiKeySourceLabel());
		}
		string fromEnv = Environment.GetEnvironmentVariable("PRIRATO_S3_SIGN_API_KEY");
		if (!string.IsNullOrWhiteSpace(fromEnv))
		{
			return (ApiKey: fromEnv, Source: "EnvVar");
		}
		// This is the final fallback and is returned even if null or blank; callers then omit the
		// x-api-key header.
		string fromConfig = _configuration.GetValue<string>("CloudImages:SignApiKey");
		return (ApiKey: fromConfig, Source: "AppConfig");
	}

	private string? GetSignApiKey()
	{
		return GetSignApiKeyWithSource().ApiKey;
	}

	private static string GetContentType(string fileName)
	{
		// The extension is lowercased, so ".PNG" maps to "image/png". Unknown or missing
		// extensions map to "application/octet-stream".
		string ext = Path.GetExtension(fileName)?.ToLowerInvariant() ?? string.Empty;
		return ext switch
		{
			".png" => "image/png", 
			".jpeg" => "image/jpeg", 
			".jpg" => "image/jpeg", 
			".bmp" => "image/bmp", 
			".webp" => "image/webp", 
			_ => "application/octet-stream", 
		};
	}

	/// <summary>
	/// Sends a fresh clone of the request on each attempt, because an HttpRequestMessage cannot be
	/// sent twice. It returns the first success response and otherwise throws. The fallback delay
	/// doubles per retry up to 10 s: 700, 1400, 2800, 5600, 10000 ms.
	/// </summary>
	private static async Task<HttpResponseMessage> SendWithRetryAsync(HttpClient client, HttpRequestMessage request, CancellationToken cancellationToken)
	{
		TimeSpan fallbackDelay = TimeSpan.FromMilliseconds(700.0);
		for (int attempt = 1; ; attempt++)
		{
			using HttpRequestMessage clonedRequest = await CloneHttpRequestMessageAsync(request, cancellationToken);
			HttpResponseMessage response;
			try
			{
				response = await client.SendAsync(clonedRequest, cancellationToken);
			}
			catch (Exception exception) when (IsConnectionCut(exception) && attempt < ConnectionCutMaxAttempts && !cancellationToken.IsCancellationRequested)
			{
				// Connection cuts are retried only while attempt is below 3 and cancellation is
				// not requested. Any other exception, or a cut on the last allowed attempt,
				// propagates.
				await Task.Delay(fallbackDelay, cancellationToken);
				fallbackDelay = TimeSpan.FromMilliseconds(Math.Min(fallbackDelay.TotalMilliseconds * 2.0, 10000.0));
				continue;
			}
			if (response.IsSuccessStatusCode)
			{
				return response;
			}
			// Non-retryable statuses, or the sixth attempt, end the loop here because
			// EnsureSuccessStatusCode throws for non-success codes.
			if (!ShouldRetry(response) || attempt >= UploadMaxRetries)
			{
				response.EnsureSuccessStatusCode();
			}
			// The Retry-After header wins over the backoff value, but the backoff still doubles
			// for the next round.
			TimeSpan delay = GetRetryDelay(response, fallbackDelay);
			response.Dispose();
			await Task.Delay(delay, cancellationToken);
			fallbackDelay = TimeSpan.FromMilliseconds(Math.Min(fallbackDelay.TotalMilliseconds * 2.0, 10000.0));
		}
	}

	/// <summary>
	/// A cut is an IOException, or an HttpRequestException without a status code, meaning no HTTP
	/// response arrived.
	/// </summary>
	private static bool IsConnectionCut(Exception ex)
	{
		if (!(ex is IOException))
		{
			return ex is HttpRequestException { StatusCode: null };
		}
		return true;
	}

	private static bool ShouldRetry(HttpResponseMessage response)
	{
		int code = (int)response.StatusCode;
		// 429 is too many requests, 408 is request timeout, and every 5xx counts as a transient
		// server error.
		return code == 429 || code == 408 || code >= 500;
	}

	/// <summary>
	/// Tries the parsed Retry-After delta, then a Retry-After date converted to time remaining,
	/// then the raw header as whole seconds. Zero or past values fall through to fallbackDelay.
	/// </summary>
	private static TimeSpan GetRetryDelay(HttpResponseMessage response, TimeSpan fallbackDelay)
	{
		TimeSpan? delta = response.Headers.RetryAfter?.Delta;
		if (delta.HasValue && delta.GetValueOrDefault() > TimeSpan.Zero)
		{
			return delta.GetValueOrDefault();
		}
		DateTimeOffset? date;
		if ((date = response.Headers.RetryAfter?.Date).HasValue)
		{
			TimeSpan dateDelay = date.GetValueOrDefault() - DateTimeOffset.UtcNow;
			if (dateDelay > TimeSpan.Zero)
			{
				return dateDelay;
			}
		}
		if (response.Headers.TryGetValues("Retry-After", out IEnumerable<string>? values) && int.TryParse(values.FirstOrDefault(), out var seconds) && seconds > 0)
		{
			return TimeSpan.FromSeconds(seconds);
		}
		return fallbackDelay;
	}

	/// <summary>
	/// Copies the method, URI, version, version policy, request headers and content headers.
	/// Content is read fully into a MemoryStream, so large uploads are held in memory once per
	/// attempt.
	/// </summary>
	private static async Task<HttpRequestMessage> CloneHttpRequestMessageAsync(HttpRequestMessage request, CancellationToken cancellationToken)
	{
		HttpRequestMessage clone = new HttpRequestMessage(request.Method, request.RequestUri)
		{
			Version = request.Version,
			VersionPolicy = request.VersionPolicy
		};
		foreach (KeyValuePair<string, IEnumerable<string>> header in request.Headers)
		{
			clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
		}
		if (request.Content != null)
		{
			// Position is reset to 0 after copying so the new StreamContent sends from the start.
			MemoryStream memory = new MemoryStream();
			await request.Content.CopyToAsync(memory, cancellationToken);
			memory.Position = 0L;
			StreamContent streamContent = new StreamContent(memory);
			foreach (KeyValuePair<string, IEnumerable<string>> header2 in request.Content.Headers)
			{
				streamContent.Headers.TryAddWithoutValidation(header2.Key, header2.Value);
			}
			clone.Content = streamContent;
		}
		return clone;
	}

	/// <summary>
	/// The API key appears only as its trimmed length and a fingerprint, and the alias, endpoint
	/// and path pass through LogSanitizer before logging.
	/// </summary>
	private static Dictionary<string, string> BuildDiagnostics(string? cloudAlias, string endpoint, string endpointSource, string apiKeySource, string apiKey, string fileName, long contentLength, string contentType, string localPath)
	{
		return new Dictionary<string, string>
		{
			{
				"CloudAlias",
				LogSanitizer.MaskAlias(cloudAlias)
			},
			{
				"Endpoint",
				LogSanitizer.SanitizeUrl(endpoint)
			},
			{
				"EndpointSource",
				endpointSource
			},
			{
				"ApiKeySource",
				apiKeySource
			},
			{
				"ApiKeyLength",
				string.IsNullOrWhiteSpace(apiKey) ? "0" : apiKey.Trim().Length.ToString()
			},
			{
				"ApiKeyFingerprint",
				ComputeFingerprint(apiKey)
			},
			{
				"FileName",
				fileName
			},
			{
				"ContentLength",
				contentLength.ToString()
			},
			{
				"ContentType",
				contentType
			},
			{
				"LocalPath",
				LogSanitizer.SafePath(localPath)
			}
		};
	}

	/// <summary>
	/// Returns the first 10 hex characters of SHA-256 over the trimmed UTF-8 value. This lets logs
	/// show whether two runs used the same key without recording it; blank input yields "Missing".
	/// </summary>
	private static string ComputeFingerprint(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return "Missing";
		}
		byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim()));
		return Convert.ToHexString(bytes).Substring(0, 10);
	}

	/// <summary>
	/// Una URL de imagen se acepta si es https hacia un host público y, cuando se conoce la clave
	/// del objeto, la ruta de la URL termina en esa clave.
	/// </summary>
	public bool IsApprovedImageUri(string? url, string? key)
	{
		// Besides the host check, the trimmed URL must use the https scheme here.
		if (!IsPublicHttpsEndpoint(url) || !Uri.TryCreate(url!.Trim(), UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
		{
			return false;
		}
		if (string.IsNullOrWhiteSpace(key))
		{
			return true;
		}
		// The path is unescaped and trailing slashes are dropped before matching. For example,
		// "/img/a%20b.webp/" matches key "a b.webp" because it ends with "/a b.webp".
		string path = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
		return path.EndsWith("/" + key.Trim().TrimStart('/'), StringComparison.Ordinal);
	}

	internal static bool IsPublicHttpsEndpoint(string? url)
	{
		if (string.IsNullOrWhiteSpace(url))
		{
			return false;
		}
		return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Host != "localhost" && uri.Host != "127.0.0.1";
	}
}
