/*
 * Opens the named printer through winspool, wraps the bytes in one RAW document with one page,
 * writes them in a single WritePrinter call and closes everything in reverse order.
 * SendStringToPrinter only encodes the text and hands the bytes to SendBytesToPrinter.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Envía comandos crudos (ZPL, TSPL, ESC/POS) a una impresora de Windows por el spooler, sin
    /// pasar por el driver gráfico.
    /// </summary>
    internal static class RawPrinterHelper
    {
        /// <summary>
        /// Managed mirror of the spooler's level-1 document info: field order and Unicode strings
        /// must match because StartDocPrinter is called with level 1. The RAW data type makes the
        /// spooler pass the bytes to the printer unchanged, and a null output file sends them to
        /// the printer's port.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DOCINFOW
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName = "Etiquetas";
            [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDataType = "RAW";
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFOW di);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Codifica el texto y lo manda como un solo trabajo RAW. Sin codificación se usa ASCII.
        /// Lanza <see cref="Win32Exception"/> si el spooler rechaza el trabajo.
        /// </summary>
        public static void SendStringToPrinter(string printerName, string data, Encoding? encoding = null)
        {
            if (string.IsNullOrWhiteSpace(printerName))
                throw new ArgumentException("No hay una impresora elegida.", nameof(printerName));

            // Encoding.ASCII turns characters outside ASCII into "?", so accented text needs an
            // explicit encoding; null data is sent as an empty array.
            var bytes = (encoding ?? Encoding.ASCII).GetBytes(data ?? string.Empty);
            SendBytesToPrinter(printerName, bytes);
        }

        private static void SendBytesToPrinter(string printerName, byte[] bytes)
        {
            // The name is Unicode-normalized before the lookup. Each failure reads the last Win32
            // error right after the failing call, before another API call can overwrite it.
            if (!OpenPrinter(printerName.Normalize(), out var hPrinter, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"No se pudo abrir la impresora '{printerName}'.");

            try
            {
                if (!StartDocPrinter(hPrinter, 1, new DOCINFOW()))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "La impresora rechazó el trabajo.");
                try
                {
                    if (!StartPagePrinter(hPrinter))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "La impresora rechazó la página.");
                    try
                    {
                        // A short write counts as a failure even when WritePrinter returns true.
                        if (!WritePrinter(hPrinter, bytes, bytes.Length, out var written) || written != bytes.Length)
                            throw new Win32Exception(Marshal.GetLastWin32Error(), "No se pudieron enviar todos los datos a la impresora.");
                    }
                    finally
                    {
                        // The nested finally blocks end the page, then the document, then close
                        // the handle, each only after its start call succeeded, so a failed write
                        // still releases the job and the handle.
                        EndPagePrinter(hPrinter);
                    }
                }
                finally
                {
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
        }
    }
}
