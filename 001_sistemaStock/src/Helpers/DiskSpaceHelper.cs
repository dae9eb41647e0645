using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace sistemaStock.Helpers;

/// <summary>
/// Trata el disco lleno como un caso normal: se reconoce el error del sistema
/// operativo y el operador recibe un aviso claro con el nombre de la unidad
/// para liberarla a tiempo.
///
/// Criterio ante disco lleno al guardar un comprobante: la venta queda
/// registrada y el aviso indica a qué disco hay que hacerle lugar; el
/// comprobante puede volver a imprimirse después desde el historial.
/// </summary>
internal static class DiskSpaceHelper
{
    /// <summary>HRESULT de la IOException producida por "No hay espacio suficiente en el disco" (ERROR_DISK_FULL).</summary>
    private const int DiskFullHResult = unchecked((int)0x80070070);

    /// <summary>
    /// HRESULT de ERROR_HANDLE_DISK_FULL (0x80070027), otra forma en que
    /// Windows informa que el disco está lleno.
    /// </summary>
    private const int HandleDiskFullHResult = unchecked((int)0x80070027);

    /// <summary>
    /// Umbral por debajo del cual el espacio libre de un disco se considera
    /// escaso (500 MB).
    /// </summary>
    internal const long LowSpaceThresholdBytes = 500L * 1024 * 1024;

    /// <summary>
    /// Indica si la excepción —o alguna de sus causas— es el error del sistema
    /// operativo por disco lleno, en lugar de un fallo del programa.
    /// </summary>
    public static bool IsDiskFull(Exception ex)
    {
        // The inner-exception chain is walked because the disk-full IOException can arrive wrapped
        // in another exception.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            // Only an IOException with one of the two disk-full HRESULTs matches, so another
            // exception type carrying the same code is not reported as a full disk.
            if (current is IOException && (current.HResult == DiskFullHResult || current.HResult == HandleDiskFullHResult))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Nombre de la unidad (por ejemplo <c>C:</c>) a partir de un archivo o
    /// carpeta; o <c>de la PC</c> si no se puede determinar.
    /// </summary>
    public static string DriveName(string? path)
    {
        try
        {
            var root = string.IsNullOrWhiteSpace(path) ? null : Path.GetPathRoot(Path.GetFullPath(path));
            // "C:\" becomes "C:". A path with no root falls back to the same text used when an
            // exception is caught.
            return string.IsNullOrWhiteSpace(root) ? "de la PC" : root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return "de la PC";
        }
    }

    /// <summary>Aviso de disco lleno cuando el comprobante no pudo guardarse; el registro de la venta no se toca.</summary>
    public static string ReceiptNotSavedMessage(string? path, bool imprimir)
    {
        var drive = DriveName(path);
        var que = imprimir ? "No se pudo guardar ni imprimir el comprobante" : "No se pudo guardar el comprobante";
        return $"{que} porque el disco {drive} está lleno. La venta quedó registrada.\n\n" +
               $"Liberá espacio en el disco {drive} y volvé a imprimirlo desde Informes → Historial.";
    }

    /// <summary>
    /// Arma el aviso de poco espacio para las unidades de <paramref name="paths"/>
    /// cuyo espacio libre, medido con <paramref name="freeBytes"/>, está por
    /// debajo del umbral; devuelve null si sobra espacio en todas.
    /// </summary>
    public static string? LowSpaceMessage(IEnumerable<string> paths, Func<string, long?> freeBytes, long thresholdBytes = LowSpaceThresholdBytes)
    {
        var low = new List<(string Drive, long FreeBytes)>();
        // Paths that resolve to no drive are skipped, and drives are de-duplicated ignoring case,
        // so "c:" and "C:" are measured once.
        foreach (var drive in paths.Select(DriveName).Where(d => d != "de la PC").Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Adds the separator back so the callback gets a root such as "C:\" and not "C:". A
            // null result means unknown, and that drive is left out of the warning.
            var free = freeBytes(drive + Path.DirectorySeparatorChar);
            if (free is { } bytes && bytes < thresholdBytes)
            {
                low.Add((drive, bytes));
            }
        }

        if (low.Count == 0)
        {
            return null;
        }

        // For example, drives C: and D: with 300 MB and 120 MB free give "C: (300 MB libres) y D:
        // (120 MB libres)".
        var detalle = string.Join(" y ", low.Select(l => $"{l.Drive} ({FormatMegabytes(l.FreeBytes)} libres)"));
        return (low.Count == 1 ? "Al disco" : "A los discos") + " " + detalle +
               " le queda poco espacio.\n\n" +
               "Si se llena, PRIRATO no va a poder guardar comprobantes ni imprimir tickets, y puede " +
               "fallar al guardar ventas. Liberá espacio (por ejemplo, vaciando la papelera o borrando " +
               "archivos que no uses).";
    }

    /// <summary>Bytes libres de la unidad <paramref name="root"/>, o null si no se puede determinar.</summary>
    public static long? TryGetFreeBytes(string root)
    {
        try
        {
            var drive = new DriveInfo(root);
            // A drive that is not ready, such as an empty card reader, returns null instead of
            // throwing when its space is read.
            return drive.IsReady ? drive.AvailableFreeSpace : null;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Muestra un aviso pasivo de disco lleno, como mucho uno cada diez minutos.</summary>
    public static void NotifyReceiptNotSaved(string? path, bool imprimir)
    {
        lock (NoticeLock)
        {
            // Checking and updating the timestamp under one lock lets only one of several threads
            // that fail together show the notice in each ten-minute window.
            if (DateTime.UtcNow - lastNoticeUtc < NoticeInterval)
            {
                return;
            }
            lastNoticeUtc = DateTime.UtcNow;
        }

        // Shown outside the lock so displaying the notice cannot hold up other threads waiting on
        // the lock.
        CustomMessageBox.ShowPassiveNotice(ReceiptNotSavedMessage(path, imprimir), "Disco lleno", TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// Integer division truncates, so 1,572,863 bytes shows as "1 MB".
    /// </summary>
    private static string FormatMegabytes(long bytes) => $"{bytes / (1024 * 1024):N0} MB";

    private static readonly TimeSpan NoticeInterval = TimeSpan.FromMinutes(10);
    private static readonly object NoticeLock = new();
    /// <summary>
    /// MinValue makes the first notice always show.
    /// </summary>
    private static DateTime lastNoticeUtc = DateTime.MinValue;
}
