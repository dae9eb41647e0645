/*
 * Lets the product form load, replace and remove the product picture, and clean up remote copies
 * and copies on other products. A chosen or dropped file goes through GuardarImagenAsync. In cloud
 * mode it is resized to a temporary WebP and uploaded, and the result is a URL and a key.
 * Otherwise it is resized into a local path. The fields _imagenPath, _imagenUrl and _imagenKey,
 * together with the session lists of files and cloud keys, are the shared state. Replacing or
 * removing a picture discards whatever the current session owns, and comparing the current key
 * with _imagenKeyOriginal decides whether a remote image may be deleted.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Ventanas;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Ventanas
{
    public partial class NuevoProducto : UserControl, INotifyPropertyChanged
    {
        private async Task GuardarImagenAsync(string sourcePath)
        {
            try
            {
                // In cloud mode the picture lives only as a remote URL and key. A successful
                // upload therefore clears _imagenPath.
                if (IsCloudMode)
                {
                    // Without a configured service the method returns before touching any state,
                    // so the previous picture and its failure flags stay as they were.
                    if (_cloudImageService == null || !_cloudImageService.IsConfigured)
                    {
                        CustomMessageBox.Show(
                            "Configurá el endpoint de firma para subir imágenes en modo Nube.",
                            "Imagen",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // The preview switches to the source file before the upload finishes. The
                    // failure flags are reset here and set again only if the upload returns null.
                    _imagenPreviewPath = sourcePath;
                    _imagenPersistenciaFallida = false;
                    _imagenPersistenciaError = null;

                    imgProducto.Source = LoadImage(sourcePath);

                    // A new GUID in each file name keeps repeated or overlapping calls from
                    // writing to the same temporary file.
                    var tempFile = Path.Combine(Path.GetTempPath(), $"prirato_{Guid.NewGuid():N}.webp");
                    // The store-publishing setting picks the maximum size passed to the resizer.
                    // The same photo can therefore be stored at different sizes depending on that
                    // setting.
                    var publicaEnTienda = await ProductPhotoPolicy.PublishesToStoreAsync(_dbHelper, CancellationToken.None);
                    await ImageHelper.SaveResizedImageAsync(sourcePath, tempFile, ProductPhotoPolicy.MaxSize(publicaEnTienda));

                    if (publicaEnTienda)
                    {
                        AvisarFotoChicaParaTienda(sourcePath);
                    }

                    // The base name is kept, but the extension always matches the converted
                    // content. For example, "remera.jpg" is uploaded as "remera.webp".
                    var uploadName = Path.GetFileNameWithoutExtension(sourcePath) + ".webp";
                    var uploadResult = await _cloudImageService.UploadImageAsync(
                        tempFile,
                        uploadName,
                        CancellationToken.None);

                    // Removing the temporary file is best-effort. A failed delete is swallowed so
                    // it cannot turn a finished upload into an error.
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

                    if (uploadResult != null)
                    {
                        // The key uploaded earlier in this session is discarded before it is
                        // overwritten, because afterwards nothing would refer to it.
                        DescartarClaveNubeSesion(_imagenKey);
                        _imagenUrl = uploadResult.FileUrl;
                        _imagenKey = uploadResult.Key;
                        // Only non-blank keys are added to _clavesNubeSesion. An upload result
                        // with a URL but no key is therefore not tracked there.
                        if (!string.IsNullOrWhiteSpace(uploadResult.Key))
                        {
                            _clavesNubeSesion.Add(uploadResult.Key);
                        }
                        _imagenPath = null;
                        _imagenEliminadaManual = false;
                        MostrarImagenSeleccionada();
                        return;
                    }

                    // On a null result the preview still shows the source file, but _imagenUrl and
                    // _imagenKey keep their earlier values. The failure flag marks that the shown
                    // picture was not stored.
                    _imagenPersistenciaFallida = true;
                    _imagenPersistenciaError = "No se recibió URL remota al subir la imagen.";
                    CustomMessageBox.Show(
                        "No se pudo subir la imagen. El producto no se podrá guardar hasta volver a cargarla correctamente.",
                        "Imagen",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // In local mode the resized copy is written to the path returned by
                // GenerarPathImagen(null), with 600 as the size argument.
                _imagenPersistenciaFallida = false;
                _imagenPersistenciaError = null;
                _imagenPreviewPath = sourcePath;

                imgProducto.Source = LoadImage(sourcePath);
                var destino = GenerarPathImagen(null);
                // The destination is checked before writing. Only a file this call creates is
                // registered as a session file, and an existing file that is overwritten is not
                // claimed.
                var existia = File.Exists(destino);

                await ImageHelper.SaveResizedImageAsync(sourcePath, destino, 600);

                // The previous session file is discarded only when it sits at a different path.
                // Discarding the same path would delete the file that was just written.
                if (!string.Equals(_imagenPath, destino, StringComparison.OrdinalIgnoreCase))
                {
                    DescartarArchivoSesion(_imagenPath);
                }

                if (!existia)
                {
                    RegistrarArchivoSesion(destino);
                }

                _imagenPath = destino;
                _imagenPreviewPath = destino;
                _imagenUrl = null;
                _imagenKey = null;
                _imagenEliminadaManual = false;
                // The preview is reloaded from the stored copy rather than the source, so it shows
                // the resized result.
                imgProducto.Source = LoadImage(destino);
            }
            catch (Exception ex)
            {
                // A decode failure restores the preview of the current selection through
                // MostrarImagenSeleccionada and does not mark the picture as failed to persist.
                if (ex is ImageDecodeException)
                {
                    MostrarImagenSeleccionada();

                    CustomMessageBox.Show(
                        ex.Message,
                        "Imagen",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // A WebP conversion problem is recognised only by the word "webp" in an
                // InvalidOperationException message. It shows a hint and, like a decode error,
                // leaves the failure flag unset.
                if (ex is InvalidOperationException && ex.Message.IndexOf("webp", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    CustomMessageBox.Show("No se pudo convertir la imagen a formato WebP. Probá con otra imagen (JPG o PNG) o reducí el tamaño.", "Imagen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Any other error marks the picture as not persisted and keeps the message in
                // _imagenPersistenciaError.
                _imagenPersistenciaFallida = true;
                _imagenPersistenciaError = ex.Message;
                CustomMessageBox.Show("Error al guardar la imagen: " + ex.Message, "Imagen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Picks the first dropped path that exists and has an accepted extension, and ignores the
        /// rest. For example, dropping notas.txt and foto.png yields foto.png. It returns false
        /// with an empty string when the drop is not a file list or no file qualifies.
        /// </summary>
        private static bool TryObtenerRutaImagenDesdeDrop(DragEventArgs e, out string sourcePath)
        {
            sourcePath = string.Empty;
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)
                || !(e.Data.GetData(DataFormats.FileDrop) is string[] files))
            {
                return false;
            }

            sourcePath = files.FirstOrDefault(EsArchivoImagenValido) ?? string.Empty;
            return !string.IsNullOrWhiteSpace(sourcePath);
        }

        /// <summary>
        /// The file must exist before its extension is checked. The extension match ignores case,
        /// so "FOTO.JPG" passes.
        /// </summary>
        private static bool EsArchivoImagenValido(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            var ext = Path.GetExtension(path);
            return ext.Equals(".webp", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears the picture in memory and shows the placeholder right away. When no key was
        /// stored, the previous key is taken from the path of the stored URL.
        /// </summary>
        private void BtnEliminarImagen_Click(object sender, RoutedEventArgs e)
        {
            var pathAnterior = _imagenPath;
            var claveAnterior = !string.IsNullOrWhiteSpace(_imagenKey)
                ? _imagenKey
                : ExtractKeyFromUrl(_imagenUrl);

            _imagenEliminadaManual = true;
            _imagenPath = null;
            _imagenUrl = null;
            _imagenKey = null;
            ImagenCargando = false;
            imgProducto.Source = _placeholder;
            imgProducto.InvalidateVisual();

            // The file that came with the product is only queued in _archivosPendientesDeBorrado
            // rather than discarded now. Any other path is treated as a session file and discarded
            // immediately.
            if (!string.IsNullOrWhiteSpace(pathAnterior))
            {
                if (string.Equals(pathAnterior, _imagenOriginal, StringComparison.OrdinalIgnoreCase))
                {
                    _archivosPendientesDeBorrado.Add(pathAnterior);
                }
                else
                {
                    DescartarArchivoSesion(pathAnterior);
                }
            }

            // The previous cloud key is handed to DescartarClaveNubeSesion whether it came from
            // this session or from the loaded product.
            if (!string.IsNullOrWhiteSpace(claveAnterior))
            {
                DescartarClaveNubeSesion(claveAnterior);
            }

            AppLog.Info(
                "Stock",
                "EliminarImagenProducto",
                "Imagen de producto marcada para eliminar al guardar.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["ProductoId"] = ProductoId?.ToString(CultureInfo.InvariantCulture) ?? "N/A",
                    ["Articulo"] = txtArticulo.Text.Trim()
                });
        }

        /// <summary>
        /// Reports whether another product row references the same key, or the same URL when one is
        /// given. A null excludeId makes the Id filter match every row. Without a real database
        /// helper it answers false.
        /// </summary>
        private async Task<bool> IsImageSharedAsync(string key, string url, int? excludeId)
        {
            if (_dbHelper == null || _dbHelper is NullDatabaseHelper)
            {
                return false;
            }

            var countKey = await _dbHelper.ExecuteScalarAsync<long>(
                "SELECT COUNT(1) FROM Productos WHERE ImagenKey = @Key AND (@Id IS NULL OR Id <> @Id)",
                new { Key = key, Id = excludeId });
            // The URL query runs only when no row matched the key and the URL is non-blank.
            if (countKey > 0)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            var countUrl = await _dbHelper.ExecuteScalarAsync<long>(
                "SELECT COUNT(1) FROM Productos WHERE ImagenUrl = @Url AND (@Id IS NULL OR Id <> @Id)",
                new { Url = url, Id = excludeId });
            return countUrl > 0;
        }

        /// <summary>
        /// Deletes the originally loaded remote image only when the picture was modified and cloud
        /// mode is configured.
        /// </summary>
        private async Task TryDeletePreviousCloudImageAsync(bool imagenModificada)
        {
            if (!IsCloudMode || !imagenModificada)
            {
                return;
            }

            if (_cloudImageService == null || !_cloudImageService.IsConfigured)
            {
                return;
            }

            // When no original key was stored, the original key is taken from the original URL's
            // path. Without either one there is nothing to delete.
            var previousKey = !string.IsNullOrWhiteSpace(_imagenKeyOriginal)
                ? _imagenKeyOriginal
                : ExtractKeyFromUrl(_imagenUrlOriginal);

            if (string.IsNullOrWhiteSpace(previousKey))
            {
                return;
            }

            var currentKey = !string.IsNullOrWhiteSpace(_imagenKey)
                ? _imagenKey
                : ExtractKeyFromUrl(_imagenUrl);
            // The picture counts as removed when both the URL and key are blank. It counts as
            // replaced when a current key exists and differs from the original, ignoring case. For
            // example, an original of "p/a.webp" and a current key of "p/b.webp" is a replacement,
            // while an identical key leads to no deletion.
            var removed = string.IsNullOrWhiteSpace(_imagenUrl) && string.IsNullOrWhiteSpace(_imagenKey);
            var replaced = !string.IsNullOrWhiteSpace(currentKey)
                            && !string.Equals(previousKey, currentKey, StringComparison.OrdinalIgnoreCase);

            if (!removed && !replaced)
            {
                return;
            }

            try
            {
                // An image that other products still reference is kept. Errors from the check or
                // the delete are logged and never rethrown.
                if (await IsImageSharedAsync(previousKey, _imagenUrlOriginal, ProductoId))
                {
                    return;
                }

                var deleted = await _cloudImageService.DeleteImageAsync(previousKey);
                if (deleted)
                {
                    AppLog.Info("Stock", "EliminarImagenCloud", "Imagen eliminada en S3.", "OK",
                        extra: new Dictionary<string, string> { ["Key"] = previousKey });
                }
                else
                {
                    AppLog.Advertencia("Stock", "EliminarImagenCloud", "No se pudo borrar imagen en S3.", "WARN",
                        extra: new Dictionary<string, string> { ["Key"] = previousKey });
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Stock", "EliminarImagenCloud", "Error al borrar imagen remota.", ex: ex,
                    extra: new Dictionary<string, string> { ["Key"] = previousKey });
            }
        }

        /// <summary>
        /// Blanks the image columns of the other standalone products that share the trimmed
        /// barcode. In cloud mode these are the URL and key, otherwise the path. A null excludeId
        /// is passed on as 0.
        /// </summary>
        private async Task ClearSharedImageAsync(string codigoBarra, string talle, string color, int? excludeId)
        {
            if (_dbHelper == null || _dbHelper is NullDatabaseHelper)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(codigoBarra))
            {
                return;
            }

            var codigo = codigoBarra.Trim();
            var talleNormalizado = (talle ?? string.Empty).Trim();
            var colorNormalizado = (color ?? string.Empty).Trim();

            var idsSueltos = await VarianteFamiliaHelper.FindStandaloneIdsWithCodeAsync(
                _dbHelper, codigo, excludeId ?? 0);

            if (idsSueltos.Count == 0)
            {
                return;
            }

            // With variants enabled, size and colour must also match when either one is given.
            // When both are blank, they are enforced only if some candidate row has a size or
            // colour. In that case COALESCE against '' makes only rows with empty size and colour
            // match.
            var enforceTalleColor = false;
            if (VariantModeHelper.AreVariantsEnabled())
            {
                if (!string.IsNullOrWhiteSpace(talleNormalizado) || !string.IsNullOrWhiteSpace(colorNormalizado))
                {
                    enforceTalleColor = true;
                }
                else
                {
                    var gestionaTalleColor = await _dbHelper.ExecuteScalarAsync<int>(@"SELECT COUNT(1)
                                                FROM Productos
                                                WHERE CodigoBarra = @CodigoBarra
                                                  AND Id IN @Ids
                                                  AND (COALESCE(Talle,'') <> '' OR COALESCE(Color,'') <> '')",
                        new
                        {
                            CodigoBarra = codigo,
                            Ids = idsSueltos
                        });

                    enforceTalleColor = gestionaTalleColor > 0;
                }
            }

            var setClause = IsCloudMode
                    ? "ImagenUrl = NULL, ImagenKey = NULL"
                    : "ImagenPath = NULL";

            var parametros = new
            {
                CodigoBarra = codigo,
                Ids = idsSueltos,
                Talle = talleNormalizado,
                Color = colorNormalizado
            };

            // The snapshot exists only for the trace line. If this query fails, the list stays
            // empty, the update still runs and no trace is written.
            var antes = new List<SharedRowSnapshot>();
            try
            {
                antes = await _dbHelper.QueryAsync<SharedRowSnapshot>(
                    "SELECT Id, Articulo, Marca, Categoria, PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5, ImagenPath, " +
                    "CASE WHEN COALESCE(ImagenUrl, '') <> '' THEN 1 ELSE 0 END AS TieneImagenUrl " +
                    "FROM Productos " +
                    "WHERE CodigoBarra = @CodigoBarra AND Id IN @Ids" +
                    (enforceTalleColor
                        ? " AND COALESCE(Talle,'') = COALESCE(@Talle,'') AND COALESCE(Color,'') = COALESCE(@Color,'')"
                        : string.Empty) +
                    " ORDER BY Id",
                    parametros);
            }
#pragma warning disable CA1031 // Catch general aceptable: trazabilidad best-effort.
            catch (Exception)
            {
            }
#pragma warning restore CA1031

            // The size and colour filter here must stay identical to the one in the snapshot
            // query, so that the trace lists exactly the rows that were updated.
            var sql = enforceTalleColor
                ? @"
                    UPDATE Productos
                    SET " + setClause + @"
                    WHERE CodigoBarra = @CodigoBarra
                      AND COALESCE(Talle,'') = COALESCE(@Talle,'')
                      AND COALESCE(Color,'') = COALESCE(@Color,'')
                      AND Id IN @Ids"
                : @"
                    UPDATE Productos
                    SET " + setClause + @"
                    WHERE CodigoBarra = @CodigoBarra
                      AND Id IN @Ids";

            await _dbHelper.ExecuteAsync(sql, parametros);

            if (antes.Count > 0)
            {
                SharedBarcodeTrace.WriteLine(excludeId ?? 0, codigo, "imagen quitada", antes.Count, antes, true);
            }
        }

        private static string? ExtractKeyFromUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return null;
            }

            var trimmed = uri.AbsolutePath.TrimStart('/');
            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                return trimmed;
            }

            return null;
        }
    }
}
