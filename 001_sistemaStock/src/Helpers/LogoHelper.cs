using System;
using System.IO;
using System.Windows.Controls;
using sistemaStock.Models;
using SkiaSharp;

namespace sistemaStock.Helpers;

/// <summary>
/// Helper para gestionar el logo del negocio.
/// Valida formato (PNG/JPG/WebP/BMP), máx 2 MB y dimensiones mínimas.
/// SaveProcessed: redimensiona al ancho del papel a 203 dpi y guarda en Producto.ImgDir.
/// La ruta se guarda en Settings.Default.BusinessLogoPath.
/// </summary>
public static class LogoHelper
{
    public const long MaxBytes = 2L * 1024 * 1024;
    public const int MinWidth = 100, MinHeight = 100;

    /// <summary>Emitted when the business logo is added, replaced or removed.</summary>
    public static event EventHandler? LogoChanged;

    /// <summary>
    /// Checks the extension first, then the size, then a full decode, so oversized or wrongly named
    /// files are never decoded.
    /// </summary>
    public static bool Validate(string path, out string error)
    {
        error = string.Empty;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".webp" && ext != ".bmp")
        { error = "Formato no soportado"; return false; }

        var fi = new FileInfo(path);
        // MaxBytes is 2 MiB (2,097,152 bytes); a file of exactly that size passes.
        if (fi.Length > MaxBytes) { error = "El logo excede 2 MB"; return false; }

        try
        {
            using var stream = File.OpenRead(path);
            using var image = SKBitmap.Decode(stream);
            if (image is null) { error = "Imagen inválida"; return false; }
            if (image.Width < MinWidth || image.Height < MinHeight)
            { error = $"Dimensiones mínimas {MinWidth}x{MinHeight}px"; return false; }
        }
        catch { error = "Imagen inválida"; return false; }

        return true;
    }

    public static string SaveProcessed(string sourcePath)
    {
        var outDir = Producto.ImgDir;
        Directory.CreateDirectory(outDir);
        var outPath = Path.Combine(outDir, "business-logo.webp");

        using var source = SKBitmap.Decode(sourcePath);
        if (source is null)
            throw new InvalidOperationException("No se pudo interpretar la imagen seleccionada.");

        // Transparent pixels are drawn on white because the output is opaque; without this,
        // transparent areas could turn black.
        using var flat = FlattenOnWhite(source);

        // Downscale to the paper width at 203dpi, keeping aspect ratio
        var paperWidthMm = Settings.Default.PaperWidth;
        const float dpi = 203f;
        // Converts millimetres to pixels at 203 dpi; for 80 mm paper, 80 / 25.4 × 203 ≈ 639 px.
        var maxWidthPixels = (int)Math.Round((paperWidthMm / 25.4) * dpi);
        // Only downscales: an image narrower than the paper keeps its width.
        var resizedWidth = Math.Min(maxWidthPixels, flat.Width);
        // Height follows the same ratio; a 1278×400 image at 639 px wide becomes 639×200.
        var resizedHeight = (int)Math.Round(flat.Height * (resizedWidth / (double)flat.Width));
        var info = new SKImageInfo(resizedWidth, resizedHeight, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using var resized = flat.Resize(info, new SKSamplingOptions(SKCubicResampler.Mitchell));
        if (resized is null)
            throw new InvalidOperationException("No se pudo redimensionar el logo seleccionado.");

        using var image = SKImage.FromBitmap(resized);
        using var data = image.Encode(SKEncodedImageFormat.Webp, 90);
        if (data is null)
            throw new InvalidOperationException("No se pudo generar el archivo del logo.");

        // Escribir primero en archivo temporal y reemplazar al final.
        var tempPath = Path.Combine(outDir, $"business-logo-{Guid.NewGuid():N}.tmp");
        try
        {
            using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                data.SaveTo(fs);

            ReplaceFileSafely(tempPath, outPath);
        }
        catch (Exception ex) when (IsFileInUse(ex))
        {
            TryDeleteQuietly(tempPath);
            throw new IOException(BuildFriendlyFileInUseMessage(outPath), ex);
        }
        catch
        {
            TryDeleteQuietly(tempPath);
            throw;
        }

        // Tambien espejar el logo junto al ejecutable. La fuente de verdad
        // del logo sigue siendo el que vive bajo Producto.ImgDir (mas arriba).
        try
        {
            var exeDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Imagenes");
            Directory.CreateDirectory(exeDir);
            var exeLogoPath = Path.Combine(exeDir, "business-logo.webp");
            // The mirror is copied, not moved, so the internal file stays the source of truth;
            // mirror failures are ignored.
            ReplaceFileSafely(outPath, exeLogoPath, copySource: true);
        }
        catch
        {
            // El logo interno ya quedo guardado; este espejo es de mejor esfuerzo.
        }

        // The setting and the LogoChanged event are only updated after the internal file has been
        // written.
        Settings.Default.BusinessLogoPath = outPath;
        LogoChanged?.Invoke(null, EventArgs.Empty);
        return outPath;
    }

    public static void DeleteLogo()
    {
        // Eliminar el archivo interno (fuente de verdad)
        var internalPath = Path.Combine(Producto.ImgDir, "business-logo.webp");
        if (File.Exists(internalPath))
        {
            try { File.Delete(internalPath); }
            catch { /* best-effort */ }
        }

        // Limpiar versiones anteriores del logo interno, por si se habia guardado como PNG
        var legacyInternalPath = Path.Combine(Producto.ImgDir, "business-logo.png");
        if (File.Exists(legacyInternalPath))
        {
            try { File.Delete(legacyInternalPath); }
            catch { /* best-effort */ }
        }

        // Eliminar también la copia junto al .exe
        var exeLogoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Imagenes", "business-logo.webp");
        if (File.Exists(exeLogoPath))
        {
            try { File.Delete(exeLogoPath); }
            catch { /* best-effort */ }
        }

        Settings.Default.BusinessLogoPath = string.Empty;
        LogoChanged?.Invoke(null, EventArgs.Empty);
    }

    public static string BuildFriendlySaveErrorMessage(Exception ex)
    {
        if (IsFileInUse(ex))
        {
            return BuildFriendlyFileInUseMessage(Settings.Default.BusinessLogoPath);
        }

        return "No se pudo guardar el logo. " + ex.Message;
    }

    /// <summary>
    /// Reemplaza el archivo de destino por el de origen, moviéndolo o copiándolo.
    /// Si el destino esta bloqueado (UnauthorizedAccessException / IOException HResult), se propaga
    /// para que <see cref="BuildFriendlySaveErrorMessage"/> genere el mensaje amigable.
    /// </summary>
    private static void ReplaceFileSafely(string sourcePath, string destinationPath, bool copySource = false)
    {
        // The destination is deleted first because File.Move without overwrite throws if the
        // target exists; that delete is where a locked target fails.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        if (copySource)
        {
            File.Copy(sourcePath, destinationPath, overwrite: true);
        }
        else
        {
            File.Move(sourcePath, destinationPath);
        }
    }

    private static bool IsFileInUse(Exception ex)
    {
        if (ex is UnauthorizedAccessException)
        {
            return true;
        }

        if (ex is IOException ioEx)
        {
            // HResults for sharing and lock violations (Win32 32 and 33); other IOExceptions are
            // not treated as "in use".
            return unchecked((uint)ioEx.HResult) is 0x80070020 or 0x80070021;
        }

        // Recurses into inner exceptions, so a wrapped lock error is still recognised.
        return ex.InnerException != null && IsFileInUse(ex.InnerException);
    }

    private static string BuildFriendlyFileInUseMessage(string path)
    {
        var fileName = string.IsNullOrWhiteSpace(path) ? "el archivo del logo" : Path.GetFileName(path);
        return $"No se pudo actualizar el logo porque '{fileName}' está siendo usado por otra aplicación. " +
               "Cerrá la vista previa, el editor de imágenes o el Explorador de archivos y volvé a intentarlo.";
    }

    private static SKBitmap FlattenOnWhite(SKBitmap source)
    {
        var flattened = new SKBitmap(new SKImageInfo(
            source.Width,
            source.Height,
            SKColorType.Bgra8888,
            SKAlphaType.Opaque));

        using var canvas = new SKCanvas(flattened);
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(source, 0, 0);
        canvas.Flush();
        return flattened;
    }

    private static void TryDeleteQuietly(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch
        {
            // Si el temporal sigue bloqueado, se ignora.
        }
    }
}
