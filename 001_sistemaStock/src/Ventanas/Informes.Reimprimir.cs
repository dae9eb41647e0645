/*
 * Reprints a sale chosen from the history list as a PDF, either an 80 mm ticket or an A4 sheet.
 * Each shorter overload fills in one default and hands off to the next longer one, so every call
 * ends in the last overload. That overload maps the history format to a PdfHelper format, returns
 * if no row was given, and forwards everything to ShowVentaPdfAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl
    {
        /// <summary>
        /// Simplest entry point: an 80 mm ticket, and the next overload then sets soloCopia to
        /// true.
        /// </summary>
        public async Task ReimprimirDesdeHistorialAsync(VentaHistorialItem? item)
        {
            await ReimprimirDesdeHistorialAsync(item, FormatoHistorial.Ticket80mm, copiasA4: 1);
        }

        public async Task ReimprimirDesdeHistorialAsync(
            VentaHistorialItem? item,
            FormatoHistorial formatoHistorial,
            int copiasA4 = 1,
            bool soloCopia = true)
        {
            await ReimprimirDesdeHistorialAsync(item, formatoHistorial, copiasA4, soloCopia, null);
        }

        /// <summary>
        /// Passes false for incluirTicketCompra, so reprints leave out the purchase ticket unless a
        /// caller asks for it.
        /// </summary>
        public async Task ReimprimirDesdeHistorialAsync(
            VentaHistorialItem? item,
            FormatoHistorial formatoHistorial,
            int copiasA4,
            bool soloCopia,
            List<string>? capturarArchivos)
        {
            await ReimprimirDesdeHistorialAsync(item, formatoHistorial, copiasA4, soloCopia, capturarArchivos, false);
        }

        /// <summary>
        /// Passes false for incluirTicketCambio.
        /// </summary>
        public async Task ReimprimirDesdeHistorialAsync(
            VentaHistorialItem? item,
            FormatoHistorial formatoHistorial,
            int copiasA4,
            bool soloCopia,
            List<string>? capturarArchivos,
            bool incluirTicketCompra)
        {
            await ReimprimirDesdeHistorialAsync(
                item,
                formatoHistorial,
                copiasA4,
                soloCopia,
                capturarArchivos,
                incluirTicketCompra,
                false);
        }

        /// <summary>
        /// Passes null for fechaVentaOverride, and numeroInterno and printerName stay null through
        /// their defaults.
        /// </summary>
        public async Task ReimprimirDesdeHistorialAsync(
            VentaHistorialItem? item,
            FormatoHistorial formatoHistorial,
            int copiasA4,
            bool soloCopia,
            List<string>? capturarArchivos,
            bool incluirTicketCompra,
            bool incluirTicketCambio)
        {
            await ReimprimirDesdeHistorialAsync(item, formatoHistorial, copiasA4, soloCopia, capturarArchivos, incluirTicketCompra, incluirTicketCambio, null);
        }

        public async Task ReimprimirDesdeHistorialAsync(
            VentaHistorialItem? item,
            FormatoHistorial formatoHistorial,
            int copiasA4,
            bool soloCopia,
            List<string>? capturarArchivos,
            bool incluirTicketCompra,
            bool incluirTicketCambio,
            DateTime? fechaVentaOverride,
            string? numeroInterno = null,
            string? printerName = null)
        {
            // Only A4 maps to the A4 layout; any other FormatoHistorial value, Ticket80mm
            // included, falls back to T80.
            var formato = formatoHistorial == FormatoHistorial.A4
                ? PdfHelper.TicketFormato.A4
                : PdfHelper.TicketFormato.T80;

            // Copies only count for A4 and are raised to at least one, so 0 or a negative number
            // prints one copy; the 80 mm ticket always gets a single copy whatever copiasA4 says.
            // Without a row there is nothing to reprint.
            if (item == null)
                return;

            // Arguments are passed by position, so their order must follow ShowVentaPdfAsync's
            // parameter list. The sale id and the full history row are both passed on.
            await ShowVentaPdfAsync(
                item.VentaId,
                formato,
                soloCopia,
                numeroInterno,
                fechaVentaOverride,
                incluirTicketCompra,
                incluirTicketCambio,
                formatoHistorial == FormatoHistorial.A4 ? Math.Max(1, copiasA4) : 1,
                printerName,
                item,
                null,
                capturarArchivos);
        }
    }
}
