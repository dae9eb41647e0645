using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Services;

/// <summary>
/// Descarga el instalador de MySQL tolerando cortes de red.
///
/// DownloadAsync recorre cada fuente de [sources] en orden y, por cada una,
/// reintenta reanudando: el contenido parcial va a [destination].part y cada
/// nuevo intento pide solo el tramo que falta con "Range"; si el servidor
/// ignora el Range se descarta lo acumulado y se rehace desde cero.
/// Al completarse se verifica el hash SHA-256; si no coincide se descarta el
/// archivo y puede reintentarse.
///
/// Solo descarga y verifica: instalar queda a cargo del llamador.
/// </summary>
internal sealed class MySqlSetupDownloader
{
    /// <summary>Intentos por fuente antes de caer a la siguiente.</summary>
    private const int AttemptsPerSource = 3;

    /// <summary>Tamaño de lectura y de los búferes de archivo.</summary>
    private const int BufferSize = 81920;

    private readonly HttpMessageHandler? _handler;
    private readonly TimeSpan _retryDelay;
    private readonly TimeSpan _stallTimeout;

    /// <param name="handler">Solo para pruebas: simula la red sin tocarla.</param>
    /// <param name="retryDelay">Pausa entre intentos; nula la de producción.</param>
    /// <param name="stallTimeout">
    /// Sin avance durante este lapso se aborta y se reanuda. Una conexión
    /// muerta "no cierra ni falla"; sin esto el instalador quedaba colgado.
    /// </param>
    internal MySqlSetupDownloader(
        HttpMessageHandler? handler = null,
        TimeSpan? retryDelay = null,
        TimeSpan? stallTimeout = null) {
        _handler = handler;
        _retryDelay = retryDelay ?? TimeSpan.FromSeconds(2);
        _stallTimeout = stallTimeout ?? TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// Descarga [sources] en orden hasta que una complete y verifique.
    /// </summary>
    /// <param name="sha256">Hash SHA-256 esperado, en hex de 64 caracteres.</param>
    /// <param name="expectedBytes">
    /// Tamaño esperado, opcional. Sirve para no reanudar lo que sobró de un
    /// instalador anterior distinto bajo el mismo nombre.
    /// </param>
    internal async Task DownloadAsync(
        IReadOnlyList<Uri> sources,
        string destination,
        string sha256,
        long? expectedBytes,
        IProgress<double>? progress,
        CancellationToken ct) {

        string part = destination + ".part";
        DirectoryInfo? directory = new FileInfo(destination).Directory;
        if (directory is not null && !directory.Exists) {
            directory.Create();
        }

        Exception? lastError = null;

        foreach (Uri source in sources) {
            var client = _handler is null
                ? new HttpClient()
                : new HttpClient(_handler, disposeHandler: false);
            try {
                for (int attempt = 1; attempt <= AttemptsPerSource; attempt++) {
                    // Cancellation is checked before each attempt, so it also stops the loop
                    // between the retry delay and the next request.
                    ct.ThrowIfCancellationRequested();
                    Exception? attemptError = null;
                    try {
                        await FetchAsync(client, source, part, expectedBytes, progress, ct);

                        if (await VerifyAsync(part, sha256, expectedBytes, ct)) {
                            // File.Move without overwrite fails if the destination exists, so any
                            // previous installer is removed first.
                            if (File.Exists(destination)) {
                                File.Delete(destination);
                            }
                            File.Move(part, destination);
                            return;
                        }

                        // Llegó entero pero no coincide: se descarta para no
                        // reanudarlo la próxima vez. Reintentar sirve si la
                        // corrupción se produjo al escribir en disco.
                        attemptError = new IOException(
                            "El instalador descargado no coincide con la suma de verificación.");
                        // Without this, the next attempt would see a file of the expected size and
                        // skip straight to the same failed check.
                        TryDelete(part);
                    } catch (HttpRequestException ex) when (
                        ex.InnerException is OperationCanceledException &&
                        !ct.IsCancellationRequested) {
                        // El avance se detuvo por más de _stallTimeout: la
                        // conexión quedó muerta. Se reanuda con Range.
                        attemptError = new IOException(
                            $"La descarga quedó detenida {_stallTimeout.TotalSeconds:0}s sin avance.", ex);
                    } catch (OperationCanceledException ex) when (!ct.IsCancellationRequested) {
                        // La lectura quedó detenida más de _stallTimeout: se reanuda con Range.
                        attemptError = new IOException(
                            $"La descarga quedó detenida {_stallTimeout.TotalSeconds:0}s sin avance.", ex);
                    } catch (StatusException ex) {
                        attemptError = ex;
                    } catch (Exception ex) when (
                        ex is IOException or UnauthorizedAccessException or HttpRequestException) {
                        // Corte de red o fallo de escritura: se reintenta reanudando.
                        attemptError = ex;
                    }

                    // This keeps the last real error, so the final exception reports the most
                    // recent cause.
                    lastError = attemptError ?? lastError;
                    // 404, 403 y similares persisten: pedir el mismo archivo
                    // desde la misma fuente otra vez solo demora el recorrido
                    // hasta la fuente siguiente.
                    if (attemptError is StatusException noReintento && !noReintento.Retryable) {
                        // For a non-retryable status, the remaining attempts are skipped and the
                        // loop goes to the next source.
                        break;
                    }
                    // There is no pause after the last attempt, because the next step is another
                    // source or the final exception.
                    if (attempt < AttemptsPerSource) {
                        await Delay(ct);
                    }
                }
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                // Se pasa a la siguiente fuente.
                lastError = ex;
            } catch (HttpRequestException ex) {
                lastError = ex;
            } finally {
                client.Dispose();
            }
        }

        // This is only reached when every source failed. An empty source list gives "sin
        // respuesta." and a null inner exception. It is reported under the Download step; the
        // Visual C++ step rewraps it under its own.
        throw new MySqlSetupException(MySqlSetupStep.Download,
            "No se pudo descargar MySQL",
            "No se pudo descargar el instalador de MySQL: " + (lastError?.Message ?? "sin respuesta."),
            lastError);
    }

    private Task Delay(CancellationToken ct) {
        // A zero or negative delay skips waiting entirely, so retries run back to back.
        return _retryDelay > TimeSpan.Zero ? Task.Delay(_retryDelay, ct) : Task.CompletedTask;
    }

    /// <summary>
    /// Escribe en [part] desde donde estaba, reanudando con Range si hay solo
    /// parcial; si el archivo ya está completo no hace nada.
    /// </summary>
    private async Task FetchAsync(
        HttpClient client,
        Uri source,
        string part,
        long? expectedBytes,
        IProgress<double>? progress,
        CancellationToken ct) {

        long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (expectedBytes is { } expected) {
            // A partial file larger than the expected size cannot belong to this installer, so it
            // is discarded and the download starts again from zero.
            if (existing > expected) {
                TryDelete(part);
                existing = 0;
            } else if (existing == expected && existing > 0) {
                progress?.Report(1.0);
                return;
            }
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, source);
        if (existing > 0) {
            request.Headers.Range = new RangeHeaderValue(existing, null);
        }

        using HttpResponseMessage response = await client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct);

        // A 416 after asking from offset "existing" means there is nothing more to send. The
        // partial file is left as it is, and the hash check decides whether it is complete.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && existing > 0) {
            // El archivo ya es del tamaño que el servidor ofrece; lo verifica
            // el llamador tal cual está.
            return;
        }
        if (!response.IsSuccessStatusCode) {
            throw new StatusException(response.StatusCode);
        }

        FileMode mode = FileMode.Create;
        if (response.StatusCode == HttpStatusCode.PartialContent && existing > 0) {
            // El tramo recibido debe empezar donde termina lo ya descargado;
            // si no, el archivo quedaría con los bytes fuera de orden.
            if (response.Content.Headers.ContentRange?.From is { } from && from != existing) {
                TryDelete(part);
                throw new IOException("El servidor devolvió otro tramo del archivo.");
            }
            mode = FileMode.Append;
        } else {
            // El servidor ignoró el Range (manda el archivo completo):
            // hay que empezar de cero o se duplicarían los bytes ya bajados.
            existing = 0;
        }

        // If the size is unknown, the total is the bytes already on disk plus what remains. For
        // example, 1000 existing + Content-Length 4000 = 5000.
        long? total = expectedBytes
            ?? (response.Content.Headers.ContentLength is { } length ? existing + length : (long?)null);

        long written = existing;
        // Starting at -1 makes the first chunk always report progress.
        double lastReported = -1;
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        await using Stream input = await response.Content.ReadAsStreamAsync(ct);
        await using var output = new FileStream(
            part, mode, FileAccess.Write, FileShare.Read, BufferSize, useAsync: true);

        var buffer = new byte[BufferSize];
        while (true) {
            // The timer restarts before every read, so only a single read that waits longer than
            // _stallTimeout aborts the transfer. A slow but steady connection is never cut off.
            stall.CancelAfter(_stallTimeout);
            int read = await input.ReadAsync(buffer.AsMemory(), stall.Token);
            if (read == 0) {
                break;
            }
            // The write uses ct and not the stall token, so a slow disk cannot be mistaken for a
            // dead connection.
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            written += read;

            if (progress is not null && total is > 0) {
                // The value is clamped to 1.0 in case the server sends more bytes than expected.
                double value = Math.Min(1.0, (double)written / total.Value);
                // Se informa como mucho cada 0,5 %.
                if (value - lastReported >= 0.005) {
                    lastReported = value;
                    progress.Report(value);
                }
            }
        }
    }

    /// <summary>
    /// Hash del archivo sin cargarlo entero en memoria.
    /// </summary>
    private static async Task<bool> VerifyAsync(
        string path, string sha256, long? expectedBytes, CancellationToken ct) {

        try {
            // A size mismatch fails early, without reading the file to hash it.
            if (expectedBytes is { } expected && new FileInfo(path).Length != expected) {
                return false;
            }

            await using FileStream stream = new(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
            using SHA256 sha = SHA256.Create();
            byte[] digest = await sha.ComputeHashAsync(stream, ct);
            // Convert.ToHexString produces uppercase, so the comparison ignores case to accept a
            // lowercase expected hash.
            return string.Equals(Convert.ToHexString(digest), sha256, StringComparison.OrdinalIgnoreCase);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // A read error counts as a mismatch. The caller then deletes the .part and retries.
            return false;
        }
    }

    private static void TryDelete(string path) {
        try {
            File.Delete(path);
        } catch {
            // Limpieza del .part; no rompe la ruta.
        }
    }

    private sealed class StatusException : Exception {
        internal HttpStatusCode Status { get; }
        /// <summary>
        /// Server errors (5xx), 408 and 429 can clear on their own. Any other failing status is
        /// treated as permanent for that source.
        /// </summary>
        internal bool Retryable =>
            (int)Status >= 500 || Status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;

        internal StatusException(HttpStatusCode status) : base($"HTTP {(int)status}") {
            Status = status;
        }
    }
}
