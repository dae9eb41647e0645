/*
 * Finds products that have a local image path but no image URL. It uploads each distinct file once
 * to the cloud image service as a resized WebP, then writes the resulting URL and key back to
 * every product row that shared that path. CloudPendingImageUploader does one such pass and
 * returns its counts in CloudPendingImageUploadResult. CloudPendingImageUploadOptions sets
 * logging, credentials, an upload cap, the pause between uploads and whether an account rejection
 * ends the pass. CloudPendingImageUploadService runs a single pass in the background after a start
 * delay, and only when the cloud is judged reachable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    /// <summary>
    /// LogModule and LogAction are passed to every log entry the uploader writes during a pass.
    /// </summary>
    public sealed record CloudPendingImageUploadOptions(string LogModule, string LogAction)
    {
        public CloudImageCredentials? Credentials { get; init; }
        public bool StopWhenAccountRejected { get; init; }
        public bool LogMissingFiles { get; init; } = true;
        /// <summary>
        /// Caps how many files are attempted in one pass, and null means no cap. Missing files are
        /// skipped before the cap is checked, so they never use up a slot.
        /// </summary>
        public int? MaxUploads { get; init; }
        /// <summary>
        /// Waited after each successful upload only; zero or a negative value disables the wait.
        /// </summary>
        public TimeSpan PauseBetweenUploads { get; init; } = TimeSpan.FromMilliseconds(180);
    }

    /// <summary>
    /// Pending counts distinct image paths found by the query, not product rows.
    /// </summary>
    public sealed record CloudPendingImageUploadResult(int Pending, int Uploaded, int Failed, int MissingFiles, bool StoppedByAccount);

    /// <summary>Sube las imágenes locales pendientes a la Nube agrupando por ruta local para no repetir subidas del mismo archivo.</summary>
    public sealed class CloudPendingImageUploader
    {
        /// <summary>
        /// A row stays pending while it has a non-empty ImagenPath and no ImagenUrl.
        /// LinkUploadedImageSql clears ImagenPath, so a linked row drops out of this query on the
        /// next pass.
        /// </summary>
        private const string PendingImagesSql = @"SELECT Id, ImagenPath
                  FROM Productos
                  WHERE COALESCE(ImagenPath,'') <> ''
                    AND (ImagenUrl IS NULL OR ImagenUrl = '');";

        /// <summary>
        /// Matches the exact stored path and only rows still without a URL, so a row that already
        /// has a URL is never overwritten.
        /// </summary>
        private const string LinkUploadedImageSql = @"UPDATE Productos SET ImagenUrl=@Url, ImagenKey=@Key, ImagenPath=NULL WHERE ImagenPath=@Path AND (ImagenUrl IS NULL OR ImagenUrl = '');";

        private readonly CloudImageService _cloudImageService;

        public CloudPendingImageUploader(CloudImageService cloudImageService)
        {
            _cloudImageService = cloudImageService;
        }

        /// <summary>
        /// Runs one pass: query, group, then for each group check the file, convert it, upload it,
        /// resolve the final URL and update the rows. Cancellation is checked between groups and
        /// propagates out. Any other exception in a group counts as a failure and the pass
        /// continues, unless it is an account rejection and StopWhenAccountRejected is set.
        /// </summary>
        public async Task<CloudPendingImageUploadResult> UploadAsync(
            IDatabaseHelper db,
            CloudPendingImageUploadOptions options,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var rows = await db.QueryAsync<(int Id, string? ImagenPath)>(PendingImagesSql, cancellationToken: cancellationToken, operationName: "UploadAsync");
            // Grouping ignores surrounding spaces and letter case, so "C:\a.jpg" and "c:\A.JPG "
            // form one group and the file is uploaded once.
            var pending = rows
                .Where(x => !string.IsNullOrWhiteSpace(x.ImagenPath))
                .GroupBy(x => x.ImagenPath!.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToList();

            int total = pending.Count;
            int index = 0;
            int attempted = 0;
            int uploaded = 0;
            int failed = 0;
            int missing = 0;

            foreach (var group in pending)
            {
                cancellationToken.ThrowIfCancellationRequested();
                index++;
                // The existence check uses the ImagenPath read back from a Producto built with the
                // group key, not the key itself.
                var producto = new Producto { ImagenPath = group.Key };
                string? resolved = producto.ImagenPath;

                // Missing files are counted but never attempted, and their progress and log
                // messages appear only when LogMissingFiles is on.
                if (string.IsNullOrWhiteSpace(resolved) || !System.IO.File.Exists(resolved))
                {
                    missing++;
                    if (options.LogMissingFiles)
                    {
                        progress?.Report($"Subiendo imagen {index}/{total}...");
                        AppLog.Info(options.LogModule, options.LogAction, $"Imagen no encontrada: {LogSanitizer.SafePath(group.Key)}");
                        progress?.Report("No se encontró archivo: " + LogSanitizer.SafePath(group.Key));
                    }
                    continue;
                }

                // The cap is checked only once a file is known to exist. Reaching it ends the
                // pass, and the remaining groups stay pending in the database.
                if (options.MaxUploads is int maxUploads && attempted >= maxUploads)
                {
                    break;
                }

                attempted++;
                progress?.Report($"Subiendo imagen {index}/{total}...");
                // Each group gets its own temp file name. The finally block deletes the file on
                // every exit, including the continue statements inside the try.
                string tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"prirato_{Guid.NewGuid():N}.webp");
                try
                {
                    string baseName = System.IO.Path.GetFileNameWithoutExtension(resolved);
                    // Writes the image resized with the 600 limit into the temp WebP. A missing
                    // output file afterwards is counted as a conversion failure.
                    await ImageHelper.SaveResizedImageAsync(resolved, tempFile, 600);
                    if (!System.IO.File.Exists(tempFile))
                    {
                        failed++;
                        AppLog.Advertencia(options.LogModule, options.LogAction, $"No se pudo convertir a webp: {LogSanitizer.SafePath(resolved)}");
                        progress?.Report("No se pudo convertir: " + LogSanitizer.SafePath(resolved));
                        continue;
                    }

                    // The remote name keeps the source base name with a .webp extension, so
                    // "foto.jpg" is uploaded as "foto.webp". A null result counts as a failure
                    // without any exception.
                    var upload = await _cloudImageService.UploadImageAsync(tempFile, baseName + ".webp", cancellationToken, options.Credentials);
                    if (upload is null)
                    {
                        failed++;
                        AppLog.Advertencia(options.LogModule, options.LogAction, $"Fallo subida de: {LogSanitizer.SafePath(group.Key)}");
                        progress?.Report("No se pudo subir: " + LogSanitizer.SafePath(group.Key));
                        continue;
                    }

                    // Starts from the URL returned by the upload and replaces it only when a key
                    // exists and resolution returns a non-empty URL. A resolution error is logged
                    // and the upload URL is kept.
                    var persistedUrl = upload.FileUrl;
                    if (!string.IsNullOrWhiteSpace(upload.Key))
                    {
                        try
                        {
                            var resolvedUrl = await _cloudImageService.ResolveImageUrlAsync(upload.Key, cancellationToken, options.Credentials);
                            if (!string.IsNullOrWhiteSpace(resolvedUrl))
                            {
                                persistedUrl = resolvedUrl;
                            }
                        }
                        catch (Exception ex) when (!WasCancelled(ex, cancellationToken))
                        {
                            AppLog.Advertencia(options.LogModule, options.LogAction, $"No se pudo resolver URL final para {LogSanitizer.SafePath(group.Key)}", "WARN", extra: new Dictionary<string, string> { ["Detalle"] = ex.Message });
                        }
                    }

                    // The update matches ImagenPath exactly, so each differently spelled original
                    // path in the group needs its own update. For example, two rows with
                    // "C:\a.jpg" and one with "c:\A.JPG " run two updates.
                    foreach (var path in group.Select(x => x.ImagenPath).Distinct(StringComparer.Ordinal))
                    {
                        await db.ExecuteAsync(LinkUploadedImageSql, new { Url = persistedUrl, Key = upload.Key, Path = path }, cancellationToken: cancellationToken, operationName: "UploadAsync");
                    }
                    // Counted once per file, however many product rows were linked.
                    uploaded++;

                    if (options.PauseBetweenUploads > TimeSpan.Zero)
                    {
                        await Task.Delay(options.PauseBetweenUploads, cancellationToken);
                    }
                }
                catch (Exception ex) when (!WasCancelled(ex, cancellationToken))
                {
                    failed++;
                    // An unauthorized or forbidden response ends the whole pass at once with
                    // StoppedByAccount set. The groups not yet processed stay pending.
                    if (options.StopWhenAccountRejected && ex is HttpRequestException hre && (hre.StatusCode == HttpStatusCode.Unauthorized || hre.StatusCode == HttpStatusCode.Forbidden))
                    {
                        AppLog.Advertencia(options.LogModule, options.LogAction, "La Nube rechazó la cuenta al subir imágenes pendientes; se reintenta en el próximo inicio.", "FALLA", extra: new Dictionary<string, string> { ["HttpStatus"] = ((int)hre.StatusCode!.Value).ToString() });
                        return new CloudPendingImageUploadResult(total, uploaded, failed, missing, StoppedByAccount: true);
                    }

                    // An InvalidOperationException whose message mentions webp is reported as a
                    // conversion message; any other error is reported with its own message.
                    string friendly = ex is InvalidOperationException && ex.Message.IndexOf("webp", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "No se pudo convertir la imagen a WebP."
                        : ex.Message;
                    AppLog.Error(options.LogModule, options.LogAction, "Excepcion subiendo " + LogSanitizer.SafePath(group.Key), ex);
                    progress?.Report("Error subiendo " + LogSanitizer.SafePath(group.Key) + ": " + friendly);
                }
                finally
                {
                    // Deletion errors are swallowed so that a leftover temp file cannot turn a
                    // success into a failure or replace the exception being handled.
                    try
                    {
                        if (System.IO.File.Exists(tempFile))
                        {
                            System.IO.File.Delete(tempFile);
                        }
                    }
                    catch
                    {
                        // Best effort.
                    }
                }
            }

            // StoppedByAccount is false here, including when the pass ended at the MaxUploads cap.
            return new CloudPendingImageUploadResult(total, uploaded, failed, missing, false);
        }

        /// <summary>
        /// Treats an OperationCanceledException as cancellation only when this pass's token is
        /// cancelled. With the token not cancelled, it is caught and counted as a failure.
        /// </summary>
        private static bool WasCancelled(Exception ex, CancellationToken cancellationToken)
            => ex is OperationCanceledException && cancellationToken.IsCancellationRequested;
    }

    /// <summary>Servicio desatendido que drena al inicio la cola de imágenes locales pendientes hacia la Nube.</summary>
    public sealed class CloudPendingImageUploadService : BackgroundService
    {
        /// <summary>
        /// Background settings: stop on account rejection, no per-file missing-file logs, and at
        /// most 200 files per start. The pause keeps its 180 ms default.
        /// </summary>
        internal static readonly CloudPendingImageUploadOptions BackgroundOptions = new("CloudImages", "SubirPendientes")
        {
            StopWhenAccountRejected = true,
            LogMissingFiles = false,
            MaxUploads = 200,
        };

        /// <summary>
        /// Used when the constructor gets no startDelay.
        /// </summary>
        private static readonly TimeSpan DefaultStartDelay = TimeSpan.FromSeconds(45);

        /// <summary>
        /// Invoked once per pass to get the database helper that the uploader queries and updates.
        /// </summary>
        private readonly Func<IDatabaseHelper> _openCloudDatabase;
        private readonly CloudImageService _cloudImageService;
        private readonly Func<bool> _isCloudOnline;
        private readonly TimeSpan _startDelay;

        public CloudPendingImageUploadService(
            Func<IDatabaseHelper> openCloudDatabase,
            CloudImageService cloudImageService,
            Func<bool> isCloudOnline,
            TimeSpan? startDelay = null)
        {
            _openCloudDatabase = openCloudDatabase;
            _cloudImageService = cloudImageService;
            _isCloudOnline = isCloudOnline;
            _startDelay = startDelay ?? DefaultStartDelay;
        }

        /// <summary>Con failover activo sólo es válida la decisión del runtime: estar Online pero promovido a LAN no basta para subir a la Nube. Sin failover activo manda el monitor de conectividad.</summary>
        public static bool IsCloudOnline(CloudOfflineRuntimeService? runtime, ConnectionMonitor? monitor)
        {
            // When the runtime is enabled, any mode other than Online blocks uploads, even if the
            // monitor reports a connection.
            if (runtime is not null && runtime.Enabled && runtime.Snapshot.Mode != CloudOfflineMode.Online)
            {
                return false;
            }

            // With no runtime decision and no monitor, the cloud is assumed reachable.
            return monitor?.IsConnected ?? true;
        }

        /// <summary>
        /// Runs a single pass per host start, not a loop, so images still pending wait for the next
        /// start.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Cancellation during this delay or during the pass is caught below, so host
                // shutdown ends the service quietly.
                await Task.Delay(_startDelay, stoppingToken);
                await RunOnceAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Apagado del host en cualquier punto de la espera o la subida.
            }
        }

        internal async Task RunOnceAsync(CancellationToken cancellationToken)
        {
            // When offline, the pass is skipped entirely. Otherwise it runs the uploader with
            // BackgroundOptions and no progress reporter.
            if (!_isCloudOnline())
            {
                AppLog.Info(BackgroundOptions.LogModule, BackgroundOptions.LogAction, "Nube sin conexión: las imágenes pendientes se suben en el próximo inicio.", "IGNORADA");
                return;
            }

            try
            {
                var result = await new CloudPendingImageUploader(_cloudImageService).UploadAsync(_openCloudDatabase(), BackgroundOptions, null, cancellationToken);
                // A summary is logged only when something was uploaded or failed, marked WARN if
                // any upload failed. A pass with only missing files or nothing pending logs
                // nothing.
                if (result.Uploaded > 0 || result.Failed > 0)
                {
                    AppLog.Info(BackgroundOptions.LogModule, BackgroundOptions.LogAction, "Imágenes pendientes de la Nube procesadas.", result.Failed > 0 ? "WARN" : "OK", extra: new Dictionary<string, string>
                    {
                        ["Pendientes"] = result.Pending.ToString(),
                        ["Subidas"] = result.Uploaded.ToString(),
                        ["Fallidas"] = result.Failed.ToString(),
                        ["SinArchivoEnEstaPc"] = result.MissingFiles.ToString(),
                    });
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
            {
                // Errors outside the per-group handling, such as a failed initial query, are
                // logged as a warning, and the service ends without retrying.
                AppLog.Advertencia(BackgroundOptions.LogModule, BackgroundOptions.LogAction, "No se pudieron revisar las imágenes pendientes de la Nube: " + ex.Message, "FALLA");
            }
        }
    }
}
