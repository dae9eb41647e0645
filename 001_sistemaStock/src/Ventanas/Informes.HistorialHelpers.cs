/*
 * Holds part of the Informes report control: registering sales-history grid columns, shared
 * constants for chart colours and page sizes, a small state key for offline mirror snapshots, and
 * static helpers for sales totals, text and date parsing, voucher letters and merging PDFs. The
 * only shared mutable state touched here is the _historialColumnOptions list, which
 * RegistrarColumnaHistorial appends to. The remaining helpers are static and independent, so they
 * can be called in any order and without an instance.
 */
using LiveCharts;
using LiveCharts.Wpf;
using System.Collections.Generic;
using System.Collections;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
    #region Sistema de Columnas del Historial de Ventas
        
        /// <summary>
        /// Adds the column to _historialColumnOptions in call order. A null column is ignored, and
        /// the id is not checked, so registering the same id twice adds two entries.
        /// </summary>
        private void RegistrarColumnaHistorial(DataGridColumn column, string id, string displayName, bool defaultVisible = true)
        {
            if (column == null) return;
            
            _historialColumnOptions.Add(new HistorialColumnOption(id, displayName, column, defaultVisible));
        }
        
    #endregion
        
        /// <summary>
        /// A ConditionalWeakTable does not keep its keys alive, so a filter attached to a snapshot
        /// is dropped once that snapshot is garbage-collected.
        /// </summary>
        private static readonly ConditionalWeakTable<HistorialReadSnapshot, LinkedHistoryFilter> LinkedFilters = new ConditionalWeakTable<HistorialReadSnapshot, LinkedHistoryFilter>();

        private sealed record LinkedHistoryFilter(string? Sale, string? OriginSale, string? Remito);
        
        // Colores de series de gráficos basados en tema
        private static readonly string[] ChartSeriesBrushKeys = new[]
        {
            "ChartSeriesBrush1", "ChartSeriesBrush2", "ChartSeriesBrush3", "ChartSeriesBrush4",
            "ChartSeriesBrush5", "ChartSeriesBrush6", "ChartSeriesBrush7", "ChartSeriesBrush8",
            "ChartSeriesBrush9", "ChartSeriesBrush10", "ChartSeriesBrush11", "ChartSeriesBrush12"
        };
        private static readonly IReadOnlyList<PageSizeOption> RotacionPageSizeOptions = new[]
        {
            new PageSizeOption(50, "50"),
            new PageSizeOption(100, "100"),
            new PageSizeOption(200, "200"),
            new PageSizeOption(0, "Todo")
        };
        private static readonly IReadOnlyList<PageSizeOption> GraficosSinVentasPageSizeOptions = new[]
        {
            new PageSizeOption(50, "50"),
            new PageSizeOption(100, "100"),
            new PageSizeOption(200, "200"),
            new PageSizeOption(0, "Todo")
        };

        /// <summary>
        /// Built once and reused, so every amount formatted with it uses the es-AR number and
        /// currency conventions.
        /// </summary>
        private static readonly CultureInfo CulturaArs = CultureInfo.CreateSpecificCulture("es-AR");

        // Intervalos de verificación de carga del historial
        private static readonly TimeSpan HistorialLoadCheckInterval = TimeSpan.FromMilliseconds(50);
        private static readonly TimeSpan HistorialLoadTimeout = TimeSpan.FromSeconds(5);
        internal static bool EsOpcionFiltrada(string opcion)
        {
            return !string.IsNullOrWhiteSpace(opcion) && opcion != "Todos";
        }

        /// <summary>
        /// The ticket is the net total divided by the sale count. For example, 1500 over 3 sales
        /// gives 500. With zero sales the ticket is 0, which avoids a division by zero. A null
        /// profit report yields a profit of 0.
        /// </summary>
        internal static (decimal TotalVentas, int CantidadVentas, decimal Ticket, decimal Ganancia) CalcularResumenVentas(
            VentasAnalyticsResumen rows,
            (decimal Total, decimal Cantidad) notas,
            GananciaReporte? ganancia)
        {
            var totalVentas = FinancialMetricsHelper.NetSales(rows.TotalArs, notas.Total);
            var cantidadVentas = rows.Cantidad;
            return (totalVentas,
                cantidadVentas,
                cantidadVentas > 0 ? totalVentas / cantidadVentas : 0m,
                ganancia?.Totales.Ganancia ?? 0m);
        }

        /// <summary>
        /// Value equality over all six fields means two keys compare equal only when mode,
        /// readiness, sync flag, both command counters and the last seed time all match.
        /// </summary>
        internal sealed record HistoryStateKey(
            CloudOfflineMode Mode,
            bool MirrorReady,
            bool Synchronizing,
            int Pending,
            int Blocked,
            DateTime? Seed)
        {
            internal static HistoryStateKey From(CloudOfflineSnapshot s) =>
                new(s.Mode, s.MirrorReady, s.IsSynchronizing, s.PendingCommands, s.BlockedCommands, s.LastMirrorSeedUtc);
        }

        internal sealed partial record HistorialQuery(
            DateTime Desde, DateTime Hasta, HistorialFilter Filter,
            string? SortKey, bool Descending,
            HistorialReadSnapshot Snapshot, HistorialSources Sources,
            object? OriginReference = null, VentaHistorialItem? Selection = null, bool IncludeAnchor = false,
            HistorialReadSnapshot? TransitionFrom = null);

    #region Helpers Internos

        internal static string? FiltrarTextoComparacion(string? texto)
        {
            // Blank input maps to null, the same result as the unwanted message, so callers only
            // need to check for null.
            if (string.IsNullOrWhiteSpace(texto))
                return null;

            // Ocultar el mensaje cuando no existe un período anterior comparable.
            if (texto.Contains("sin período anterior", StringComparison.OrdinalIgnoreCase))
                return null;

            return texto;
        }

        #region Helpers Externos

        /// <summary>
        /// Returns the first argument with real content, trimmed. For example, ("  ", null, " abc
        /// ") gives "abc". If no argument has content, the result is an empty string rather than
        /// null.
        /// </summary>
        internal static string PrimerValorNoVacio(params string?[] valores)
        {
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    return valor.Trim();
                }
            }

            return string.Empty;
        }

        internal static DateTime? ParsearFecha(string? valor)
        {
            // Uses the current culture, so the same text can parse differently on machines with
            // other regional settings.
            return DateTime.TryParse(valor, out var parsed) ? (DateTime?)parsed : null;
        }

        internal static DateTime? ParsearFechaCompacta(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return null;
            }

            // The strict eight-digit form is tried first. Only if it fails is a general
            // invariant-culture parse attempted, with unzoned results treated as local time.
            if (DateTime.TryParseExact(valor, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
            {
                return exact;
            }

            if (DateTime.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
            {
                return parsed;
            }

            return null;
        }

        internal static DateTime ConvertirAHoraArgentina(DateTime fecha)
        {
            // Values whose Kind is Unspecified are returned unchanged, because their time zone
            // cannot be known.
            return fecha.Kind != DateTimeKind.Unspecified
                ? ArgentinaTimeHelper.ToArgentinaTime(fecha)
                : fecha;
        }

        /// <summary>
        /// Any code not listed, including null, yields an empty string.
        /// </summary>
        internal static string ObtenerLetraComprobante(int? tipo) => tipo switch
        {
            1 => "A",
            6 => "B",
            11 => "C",
            3 => "NCA",
            8 => "NCB",
            13 => "NCC",
            _ => string.Empty
        };

        internal static void CombinarPdfs(string salida, IEnumerable<string> archivos)
        {
            using var output = new PdfSharp.Pdf.PdfDocument();
            foreach (var archivo in archivos)
            {
                if (string.IsNullOrWhiteSpace(archivo) || !File.Exists(archivo))
                    continue;
                try
                {
                    // Import mode is required so the pages can be added to another document.
                    using var doc = PdfSharp.Pdf.IO.PdfReader.Open(archivo, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                    foreach (PdfSharp.Pdf.PdfPage page in doc.Pages)
                        output.AddPage(page);
                }
                catch (Exception)
                {
                }
            }

            // If three paths are given and one is missing and one is unreadable, the output
            // contains only the third file's pages. If none of the files contribute pages, nothing
            // is saved.
            if (output.PageCount == 0)
                throw new InvalidOperationException("No se pudo combinar ninguno de los archivos solicitados.");

            output.Save(salida);
        }
        #endregion
    }

    #endregion
}
