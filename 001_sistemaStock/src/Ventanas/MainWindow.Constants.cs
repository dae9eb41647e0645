/*
 * Part of the main window that holds fixed timing values and reacts to two events: when new
 * content is shown, it matches the view type to a guide section and asks for a tip, and when a
 * product changes, it passes the change to the stock views and refreshes the low-stock
 * notifications. The low-stock refresh goes through the shared _lowStockNotificationsEnabled flag,
 * the deferred refresh timer and the notifications popup.
 */
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Win32; // Si no lo tienes ya incluido
using MySqlConnector;
using Newtonsoft.Json;
using PdfiumViewer;
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using PointF = System.Drawing.PointF; // Define un alias para PointF
using Size = System.Drawing.Size; // Define un alias para Size
using Window = System.Windows.Window;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxImage = System.Windows.MessageBoxImage;
using IOPath = System.IO.Path;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Helpers;
using sistemaStock.Ventanas;
using MaterialDesignThemes.Wpf;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Text.Encodings.Web;
using System.ServiceModel;
using NPOI.HSSF.Record.Chart;
using LiveCharts.Wpf.Charts.Base;
using NPOI.SS.UserModel;
using System.Net.NetworkInformation;
using Color = System.Windows.Media.Color;
using Binding = System.Windows.Data.Binding;
using ColorConverter = System.Windows.Media.ColorConverter;
using Image = System.Windows.Controls.Image;
using Brushes = System.Windows.Media.Brushes;
using Bitmap = System.Drawing.Bitmap;
using Exception = System.Exception;
// Agregá el alias
using ControlImg = System.Windows.Controls.Image;
using PixelFormat = System.Windows.Media.PixelFormat;
using ProgressBar = System.Windows.Controls.ProgressBar;
using System.Net.Http.Json;
using ComboBox = System.Windows.Controls.ComboBox;
using Application = System.Windows.Application;
using System.Net.Security;
using System.ServiceProcess;
using Microsoft.Data.Sqlite;


namespace sistemaStock.Ventanas
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fixed durations for this partial class; static readonly, so each is built once for the
        /// type and never reassigned.
        /// </summary>
        private static readonly TimeSpan ActualizacionesAvisoIntervalo = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan DemoBarraIntervalo = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan GuiaEsperaMaxima = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan GuiaReintentoNavegacion = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan OtherNotificationsPeriod = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan OtherNotificationsDebounce = TimeSpan.FromMilliseconds(1500);
        private static readonly TimeSpan NavigationPermissionTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan SupresionPorGesto = TimeSpan.FromSeconds(1);

        private void Guia_ContenidoMostrado(object? sender, EventArgs e)
        {
            // Only four view types map to a guide section; any other content, including null,
            // gives a null section.
            var seccion = MainContent.Content switch
            {
                BuscadorPrecios => GuiaSeccion.Precios,
                Ventanas.Informes => GuiaSeccion.Informes,
                GeminiChatControl => GuiaSeccion.Gemini,
                NotasControl => GuiaSeccion.Notas,
                _ => (GuiaSeccion?)null
            };

            // With no matching section there is no tip to show, so the handler ends here.
            if (!seccion.HasValue)
            {
                return;
            }

            if (MainContent.Content is FrameworkElement vistaActual)
            {
                // The tip request is started without being awaited, so the handler returns at
                // once.
                _ = MostrarConsejoSiCorrespondeAsync(seccion.Value, vistaActual);
            }
        }

        /// <summary>
        /// Wraps a low-stock item with a flag for whether it is new; the display and key properties
        /// read straight from Item, so Item must be set before they are read.
        /// </summary>
        private sealed class LowStockPreviewEntry
        {
            public LowStockItem Item { get; init; }
            public bool IsNew { get; init; }
            public string DisplayName => Item.DisplayName;
            public string SecondaryText => Item.SecondaryText;
            public string QuantityDisplay => Item.QuantityDisplay;
            public string StableKey => Item.StableKey;
        }

        private void OnShellProductUpdated(object? sender, ProductUpdatedEventArgs e)
        {
            // Stock views are told only when the event asks for a stock refresh.
            if (e.RefreshStockView)
            {
                // Propaga la mutacion externa a la instancia cacheada de VerStock: no esta
                // en el visual tree y nunca recibia el evento de su propia ventana modal.
                _stockView?.NotifyExternalProductMutation(e.ProductId);

                // The view on screen may be a different instance from the cached one;
                // ReferenceEquals stops the same instance from being told twice.
                if (MainContent?.Content is VerStock currentStockView
                    && !ReferenceEquals(currentStockView, _stockView))
                {
                    currentStockView.NotifyExternalProductMutation(e.ProductId);
                }
            }

            // When low-stock notifications are off, only the stock-view update above runs.
            if (!_lowStockNotificationsEnabled)
            {
                return;
            }

            // The refresh is interactive for internal changes or while the popup is open; for
            // example, an external change (RefreshStockView true) with the popup closed gives
            // false.
            var interactiveReconcile = !e.RefreshStockView || popupLowStockNotifications?.IsOpen == true;
            if (!e.RefreshStockView)
            {
                // Solo mutaciones internas: se cancela el refresco diferido pendiente.
                _lowStockDeferredRefreshTimer.Stop();
            }

            // The refresh is started without being awaited, and it runs for both internal and
            // external changes.
            _ = RefreshLowStockNotificationsAsync(interactiveReconcile);
        }
    }
}
