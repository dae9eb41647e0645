/*
 * Opens a PDF file in the in-app preview window after checking the path and loading the native
 * pdfium library once per process. If loading or building the window throws, it warns the user and
 * hands the file to the operating system's default handler. Failures are shown in a message box
 * and returned as false rather than thrown. A lock and a shared flag guard the native load across
 * all calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using sistemaStock.Ventanas;

namespace sistemaStock.Helpers;

public static class PdfViewerHelper
{
    private static readonly object SyncRoot = new();
    private static bool _pdfiumLoaded;

    /// <summary>
    /// Opens at zoom 1.0 with fit-to-width enabled.
    /// </summary>
    public static bool ShowPdf(
        string pdfPath,
        string? windowTitle = null,
        Window? owner = null,
        Action<PdfPreviewWindow>? onViewerCreated = null)
        => ShowPdf(pdfPath, windowTitle, owner, 1.0, true, onViewerCreated);

    public static bool ShowPdf(
        string pdfPath,
        string? windowTitle,
        Window? owner,
        double initialZoom,
        bool fitToWidthOnLoad,
        Action<PdfPreviewWindow>? onViewerCreated = null)
    {
        // Null or whitespace paths stop here with a warning, before any file or library access.
        if (string.IsNullOrWhiteSpace(pdfPath))
        {
            CustomMessageBox.Show(
                "No recibimos una ruta válida para abrir el PDF.",
                "Visor de PDF",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        // A missing file is reported directly, so the system-viewer fallback is never tried for
        // it.
        if (!File.Exists(pdfPath))
        {
            CustomMessageBox.Show(
                $"No encontramos el archivo PDF en:\n{pdfPath}",
                "Visor de PDF",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        try
        {
            // Must run before the window is built; if no library loads it throws
            // DllNotFoundException, which the catch below routes to the system viewer.
            EnsurePdfiumLoaded();

            var viewer = new PdfPreviewWindow(
                pdfPath,
                windowTitle ?? Path.GetFileName(pdfPath),
                initialZoom,
                fitToWidthOnLoad);
            // Falls back to the application's main window; stays null when there is no current
            // Application.
            viewer.Owner = owner ?? Application.Current?.MainWindow;
            // The callback runs before Show, so callers can configure the window before it
            // appears.
            onViewerCreated?.Invoke(viewer);
            viewer.Show();
            return true;
        }
        catch (Exception ex)
        {
            return TryOpenWithSystemViewer(pdfPath, ex);
        }
    }

    private static void EnsurePdfiumLoaded()
    {
        // Fast path without locking once a load has succeeded.
        if (_pdfiumLoaded)
        {
            return;
        }

        lock (SyncRoot)
        {
            // Checked again inside the lock so threads racing past the first check load only once.
            if (_pdfiumLoaded)
            {
                return;
            }

            string baseDirectory = AppContext.BaseDirectory;
            // Probed in order; the first existing file that loads wins.
            string[] candidatePaths =
            [
                Path.Combine(baseDirectory, "pdfium.dll"),
                Path.Combine(baseDirectory, "x64", "pdfium.dll"),
                Path.Combine(baseDirectory, "runtimes", "win-x64", "native", "pdfium.dll"),
                Path.Combine(baseDirectory, "runtimes", "win7-x64", "native", "pdfium.dll")
            ];

            foreach (string candidatePath in candidatePaths)
            {
                if (!File.Exists(candidatePath))
                {
                    continue;
                }

                // TryLoad returns false instead of throwing, so a present but unloadable file just
                // moves on to the next candidate.
                if (NativeLibrary.TryLoad(candidatePath, out _))
                {
                    _pdfiumLoaded = true;
                    return;
                }
            }

            // Reached only when no candidate loaded; the message lists every path checked.
            throw new DllNotFoundException(
                $"No se pudo cargar pdfium.dll. Revisamos: {string.Join("; ", candidatePaths)}");
        }
    }

    private static bool TryOpenWithSystemViewer(string pdfPath, Exception error)
    {
        const string viewerFallbackMessage =
            "No se pudo iniciar el visor integrado de PDF." +
            " Intentaremos abrir el archivo con el visor predeterminado.";

        string message = viewerFallbackMessage;
        if (!string.IsNullOrWhiteSpace(error.Message))
        {
            message += $"\n\nDetalle: {error.Message}";
        }

        CustomMessageBox.Show(message, "Visor de PDF", MessageBoxButton.OK, MessageBoxImage.Warning);

        try
        {
            // UseShellExecute lets the shell open the path with the application registered for
            // .pdf files; true means only that the launch succeeded.
            Process.Start(new ProcessStartInfo(pdfPath) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show(
                $"Tampoco se pudo abrir el archivo con el visor predeterminado: {ex.Message}",
                "Visor de PDF",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }
}
