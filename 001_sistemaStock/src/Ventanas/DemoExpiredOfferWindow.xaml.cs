/*
 * Shows the offer window for an expired demo: a summary of the trial's totals, review and
 * guarantee text that depends on the country, buttons to buy, chat, activate or close, and an
 * embedded web preview of the offer page. On load it resizes the window to fit the work area,
 * starts reading the trial summary without waiting for it, and then loads the preview. The preview
 * moves between three panels using _browserContentReady and _browserFallbackShown: loading, web
 * content, or a fallback message. An 8-second timer forces the fallback if navigation never
 * finishes. Closing stops the timer and detaches and disposes the WebView2 control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using Microsoft.Web.WebView2.Core;

namespace sistemaStock.Ventanas
{
    public partial class DemoExpiredOfferWindow : Window
    {
        const string WhatsappUrl = "https://api.whatsapp.com/send/?phone=5400000000000&text&type=phone_number&app_absent=0";
        /// <summary>
        /// Set when the control is created, again after core initialization, and before each
        /// navigation, so the page is always shown at 70%.
        /// </summary>
        const double OfferZoomFactor = 0.70;
        /// <summary>
        /// Multiplier on the window's base size, capped by the work area. For example, an 800x600
        /// window becomes 1000x750 when that fits.
        /// </summary>
        const double InitialScaleFactor = 1.25;
        /// <summary>
        /// Subtracted only from the initial width, not from MaxWidth. A 1920-wide work area allows
        /// at most 1872 at start, but 1920 after resizing.
        /// </summary>
        const double HorizontalWorkAreaMargin = 48;
        /// <summary>
        /// Floors for the size limits, so MaxWidth and MaxHeight never fall below 640x480, even
        /// when the reported work area is smaller.
        /// </summary>
        const double MinimumSupportedWidth = 640;
        const double MinimumSupportedHeight = 480;

        /// <summary>
        /// Makes the initial sizing run once per window, even if Loaded is raised again.
        /// </summary>
        bool _initialSizeApplied;
        readonly DispatcherTimer _browserTimeoutTimer;
        Microsoft.Web.WebView2.Wpf.WebView2? _offerWebView;
        /// <summary>
        /// At most one of these two flags is true, because ShowBrowserContent and ShowFallbackState
        /// each clear the other. Both false means loading. Once either is set, NavigationStarting
        /// and the timer leave the panels alone until StartOfferPreviewLoadAsync resets the flags.
        /// </summary>
        bool _browserContentReady;
        bool _browserFallbackShown;
        /// <summary>Aviso de esta ventana (reemplazable en pruebas; por defecto CustomMessageBox.ShowInfo).</summary>
        internal Action<string, string> Avisar { get; set; } =
            (texto, titulo) => Helpers.CustomMessageBox.ShowInfo(texto, titulo);

        // País de la prueba: decide la calificación mostrada y el enlace de compra.
        string? _pais;

        public DemoExpiredOfferWindow()
        {
            InitializeComponent();
            Helpers.WindowChromeHelper.ApplySafeGlassFrame(this, new Thickness(1));
            // The timeout covers WebView2 creation, initialization and navigation. It is restarted
            // at each of these steps, not added up across them.
            _browserTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            _browserTimeoutTimer.Tick += BrowserTimeoutTimer_Tick;
            Loaded += DemoExpiredOfferWindow_Loaded;
            Closed += DemoExpiredOfferWindow_Closed;
            StateChanged += DemoExpiredOfferWindow_StateChanged;

            // Fills the review block with country-neutral text, so the window has content before
            // the summary read finishes. CargarResumenAsync calls it again with the real country.
            MostrarPrueba(null);
            BtnComprar.Content = "Comprar online";
            // Sets the initial icon and tooltip. StateChanged keeps them in sync after that.
            RefreshMaximizeRestoreButton();
        }

        async void DemoExpiredOfferWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyInitialWindowSize();
            // The summary read is discarded rather than awaited, so it runs alongside the preview
            // load. It catches its own exceptions and hides the summary on failure, so it cannot
            // break the Loaded handler.
            _ = CargarResumenAsync();
            await StartOfferPreviewLoadAsync();
        }

        /// <summary>
        /// Lee los totales de la prueba (esperando a lo sumo un momento) y arma el resumen final.
        /// Si no hay resumen o falla la lectura, deja el resumen oculto.
        /// </summary>
        async Task CargarResumenAsync()
        {
            try
            {
                var helper = App.ServiceProvider?.GetService<IDatabaseHelper>();
                // Without a database helper from the service provider, there is nothing to read,
                // so the summary is hidden.
                if (helper == null) { MostrarResumen(null); return; }

                var resumen = await DemoEjemplosStore.LeerResumenPruebaAsync(
                    helper, DemoBienvenidaPolicy.EsperaResumen);
                if (resumen == null) { MostrarResumen(null); return; }

                // Fills the review block again with the reported country, so the rating follows
                // it. The stored _pais also picks the purchase link later.
                MostrarPrueba(resumen.Pais);
                // Amounts in the summary are formatted for the trial's country through the
                // callback passed in.
                MostrarResumen(DemoBienvenidaPolicy.ResumenFinal(
                    resumen.Productos, resumen.Ventas, resumen.TotalVentas,
                    (importe) => DemoBienvenidaPolicy.FormatearImporte(importe, resumen.Pais)));
            }
            catch (Exception ex)
            {
                // Logs the exception type and message, then hides the summary instead of showing
                // partial text.
                AppLog.Advertencia("Licencia", "DemoResumenFinal", "No se pudo armar el resumen de la prueba; se oculta.",
                    "OMITIDO", extra: new Dictionary<string, string?> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
                MostrarResumen(null);
            }
        }

        /// <summary>Muestra el resumen de la prueba (si vino alguno) o lo deja oculto.</summary>
        internal void MostrarResumen(string? texto)
        {
            TxtResumen.Text = texto ?? string.Empty;
            // Text that is null, empty or only whitespace collapses the block, so no blank space
            // is left behind.
            TxtResumen.Visibility = string.IsNullOrWhiteSpace(texto) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Rellena el bloque de prueba (calificación, reseñas y garantía) según el país.</summary>
        void MostrarPrueba(string? pais)
        {
            // Kept for BtnComprar_Click, which reads it to choose the purchase link.
            _pais = pais;
            TxtPruebaCalificacion.Text = DemoBienvenidaPolicy.PruebaCalificacion(pais);
            TxtResena1.Text = DemoBienvenidaPolicy.PruebaResenas[0];
            TxtResena2.Text = DemoBienvenidaPolicy.PruebaResenas[1];
            TxtResenaPie1.Text = "Reseña en Mercado Libre";
            TxtResenaPie2.Text = "Reseña en Mercado Libre";
            TxtGarantiaTitulo.Text = "Garantía de funcionamiento";
            TxtGarantiaTexto.Text =
                "Si el sistema no funciona como debería, lo resolvemos sin costo para vos. " +
                "Esta garantía no vence.";
        }

        private void DemoExpiredOfferWindow_Closed(object? sender, EventArgs e)
        {
            _browserTimeoutTimer.Stop();
            if (_offerWebView == null)
                return;

            // Handlers are detached before Dispose, so events from the disposed control no longer
            // reach this window's panels or timer.
            _offerWebView.NavigationStarting -= OfferWebView_NavigationStarting;
            _offerWebView.NavigationCompleted -= OfferWebView_NavigationCompleted;
            _offerWebView.CoreWebView2InitializationCompleted -= OfferWebView_CoreWebView2InitializationCompleted;
            _offerWebView.Dispose();
            _offerWebView = null;
        }

        async Task StartOfferPreviewLoadAsync()
        {
            // Both flags are reset so a retry starts from the loading state. Otherwise
            // NavigationStarting and the timer would keep ignoring the new attempt.
            _browserContentReady = false;
            _browserFallbackShown = false;
            ShowLoadingState();

            Uri offerUri = GetOfferUri();

            // Versions below Windows 10 go straight to the fallback, without creating a WebView2
            // control.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0))
            {
                ShowFallbackState("La vista previa embebida no está disponible en este Windows. Podés abrir la página en tu navegador y continuar igual desde esta ventana.");
                return;
            }

            try
            {
                // The timer starts before creation and initialization, so an initialization that
                // never returns still ends in the fallback after 8 seconds.
                RestartBrowserTimeout();
                EnsureWebViewCreated();
                await EnsureWebViewInitializedAsync();

                // Covers initialization that finished without a core. Navigating then would have
                // no effect, so the fallback is shown instead.
                if (_offerWebView == null || _offerWebView.CoreWebView2 == null)
                {
                    ShowFallbackState("No se pudo inicializar la vista previa embebida. Podés abrir la página en tu navegador y continuar igual desde esta ventana.");
                    return;
                }

                _offerWebView.ZoomFactor = OfferZoomFactor;
                // Setting Source starts navigation. NavigationStarting restarts the timer, and
                // NavigationCompleted then decides between content and fallback.
                _offerWebView.Source = offerUri;
            }
            catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
            {
                ShowFallbackState("Este equipo no tiene disponible el componente necesario para mostrar la vista previa embebida. Podés abrir la página en tu navegador y continuar igual desde esta ventana.");
            }
            catch (Exception)
            {
                ShowFallbackState("No se pudo cargar la vista previa embebida en este equipo. Podés abrir la página en tu navegador y continuar igual desde esta ventana.");
            }
        }

        void EnsureWebViewCreated()
        {
            // The control is created once per window and reused by every retry.
            if (_offerWebView != null)
                return;

            _offerWebView = new Microsoft.Web.WebView2.Wpf.WebView2
            {
                ZoomFactor = OfferZoomFactor
            };
            _offerWebView.NavigationStarting += OfferWebView_NavigationStarting;
            _offerWebView.NavigationCompleted += OfferWebView_NavigationCompleted;
            _offerWebView.CoreWebView2InitializationCompleted += OfferWebView_CoreWebView2InitializationCompleted;

            // The host is cleared first, so it only ever holds this one control.
            EmbeddedPreviewHost.Children.Clear();
            EmbeddedPreviewHost.Children.Add(_offerWebView);
        }

        async Task EnsureWebViewInitializedAsync()
        {
            if (_offerWebView == null)
                return;

            // On a retry the core already exists, so only the settings are applied again.
            if (_offerWebView.CoreWebView2 != null)
            {
                ConfigureCoreWebView(_offerWebView.CoreWebView2);
                return;
            }

            // Successful initialization also raises CoreWebView2InitializationCompleted, which
            // configures the core too. ConfigureCoreWebView only sets flags, so running it twice
            // gives the same result.
            await _offerWebView.EnsureCoreWebView2Async();

            if (_offerWebView.CoreWebView2 != null)
                ConfigureCoreWebView(_offerWebView.CoreWebView2);
        }

        void OfferWebView_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // A failed initialization shows the fallback. Neither the zoom nor the settings are
            // applied.
            if (!e.IsSuccess)
            {
                ShowFallbackState("La vista previa embebida no pudo iniciarse en este equipo. Podés abrir la página en tu navegador y continuar igual desde esta ventana.");
                return;
            }

            if (_offerWebView?.CoreWebView2 != null)
            {
                _offerWebView.ZoomFactor = OfferZoomFactor;
                ConfigureCoreWebView(_offerWebView.CoreWebView2);
            }
        }

        void OfferWebView_NavigationStarting(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            // Navigations after the page is shown, such as links clicked inside it, do not bring
            // back the loading panel. Navigations after the fallback do not hide its message.
            if (_browserContentReady || _browserFallbackShown)
                return;

            ShowLoadingState();
            RestartBrowserTimeout();
        }

        void OfferWebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The timer is stopped before the fallback check. A completion that arrives after a
            // timeout fallback is then ignored, and the fallback stays until a retry.
            _browserTimeoutTimer.Stop();

            if (_browserFallbackShown)
                return;

            if (e.IsSuccess)
            {
                ShowBrowserContent();
                return;
            }

            ShowFallbackState("La vista previa embebida no pudo cargarse. Podés abrir la página en tu navegador y continuar igual desde esta ventana.");
        }

        void BrowserTimeoutTimer_Tick(object? sender, EventArgs e)
        {
            // The timer fires only once: it is stopped on every tick and restarted only by
            // RestartBrowserTimeout.
            _browserTimeoutTimer.Stop();

            if (_browserContentReady || _browserFallbackShown)
                return;

            ShowFallbackState("La vista previa tardó demasiado en responder en este equipo. Podés abrir la página en tu navegador y seguir desde acá.");
        }

        void RestartBrowserTimeout()
        {
            // Stopping before starting gives a full new 8-second interval, instead of keeping the
            // remaining time.
            _browserTimeoutTimer.Stop();
            _browserTimeoutTimer.Start();
        }

        /// <summary>
        /// Turns off the context menu, developer tools, script dialogs, status bar and zoom
        /// controls, so the preview can't be changed from inside the page.
        /// </summary>
        static void ConfigureCoreWebView(CoreWebView2 core)
        {
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
        }

        static Uri GetOfferUri()
        {
            // The path segment follows the ModoIndumentaria setting. The same URI is used for the
            // preview and for BtnOpenWebsite_Click.
            string rubro = Settings.Default.ModoIndumentaria ? "indumentaria" : "multirrubro";
            return new Uri($"https://teldatix.com/prirato/{rubro}");
        }

        void ApplyInitialWindowSize()
        {
            // Skipped when the window is maximized or minimized, so the normal size is not
            // overwritten. The flag is set before the work-area check, so a work area with zero
            // size disables the sizing for good.
            if (_initialSizeApplied || WindowState != WindowState.Normal)
                return;

            _initialSizeApplied = true;

            var workArea = WindowWorkAreaHelper.GetWorkAreaInDips(this);
            if (workArea.Width <= 0 || workArea.Height <= 0)
                return;

            // Example: work area 1366x728 with a 900x600 window gives a target of min(1125, 1318)
            // = 1125 wide and min(750, 728) = 728 high, with MaxWidth 1366 and MaxHeight 728.
            double availableWidth = Math.Max(MinimumSupportedWidth, workArea.Width - HorizontalWorkAreaMargin);
            double availableHeight = Math.Max(MinimumSupportedHeight, workArea.Height);
            double maxWidth = Math.Max(MinimumSupportedWidth, workArea.Width);
            double maxHeight = Math.Max(MinimumSupportedHeight, workArea.Height);
            // A Width that is NaN or 0 fails the > 0 test, so the base falls back to the rendered
            // size or MinWidth, whichever is larger.
            double baseWidth = Width > 0 ? Width : Math.Max(ActualWidth, MinWidth);
            double baseHeight = Height > 0 ? Height : Math.Max(ActualHeight, MinHeight);
            double targetWidth = Math.Min(baseWidth * InitialScaleFactor, availableWidth);
            double targetHeight = Math.Min(baseHeight * InitialScaleFactor, availableHeight);

            // MinWidth and MinHeight are lowered when they exceed the work area, so the minimum
            // never exceeds the maximum set next.
            MinWidth = Math.Min(MinWidth, maxWidth);
            MinHeight = Math.Min(MinHeight, maxHeight);
            MaxWidth = maxWidth;
            MaxHeight = maxHeight;

            Width = targetWidth;
            Height = targetHeight;

            // Runs after the resize, so the larger window is placed within the work area.
            WindowWorkAreaHelper.EnsureVisible(this, preservePreferredSize: false);
        }

        /// <summary>
        /// Runs on every state change. It recomputes the maximums from the current work area
        /// without changing Width or Height.
        /// </summary>
        void RefreshWindowSizeLimits()
        {
            var workArea = WindowWorkAreaHelper.GetWorkAreaInDips(this);
            if (workArea.Width <= 0 || workArea.Height <= 0)
                return;

            double maxWidth = Math.Max(MinimumSupportedWidth, workArea.Width);
            double maxHeight = Math.Max(MinimumSupportedHeight, workArea.Height);

            MaxWidth = maxWidth;
            MaxHeight = maxHeight;
            MinWidth = Math.Min(MinWidth, maxWidth);
            MinHeight = Math.Min(MinHeight, maxHeight);
        }

        void ShowLoadingState()
        {
            EmbeddedPreviewHost.Visibility = Visibility.Collapsed;
            BrowserLoadingPanel.Visibility = Visibility.Visible;
            BrowserFallbackPanel.Visibility = Visibility.Collapsed;
        }

        void ShowBrowserContent()
        {
            _browserContentReady = true;
            _browserFallbackShown = false;
            _browserTimeoutTimer.Stop();

            BrowserLoadingPanel.Visibility = Visibility.Collapsed;
            BrowserFallbackPanel.Visibility = Visibility.Collapsed;
            EmbeddedPreviewHost.Visibility = Visibility.Visible;
        }

        void ShowFallbackState(string message)
        {
            _browserFallbackShown = true;
            _browserContentReady = false;
            _browserTimeoutTimer.Stop();

            TxtBrowserFallbackMessage.Text = message;
            EmbeddedPreviewHost.Visibility = Visibility.Collapsed;
            BrowserLoadingPanel.Visibility = Visibility.Collapsed;
            BrowserFallbackPanel.Visibility = Visibility.Visible;
        }

        private static void OpenExternalUrl(string url)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser. Without
                // it, .NET treats FileName as an executable and Start fails.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                CustomMessageBox.Show(
                    "No se pudo abrir el enlace en el navegador predeterminado.",
                    "PRIRATO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeRestoreButton_Click(object sender, RoutedEventArgs e)
        {
            // Any state other than Maximized, including Minimized, switches to Maximized.
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void DemoExpiredOfferWindow_StateChanged(object? sender, EventArgs e)
        {
            RefreshWindowSizeLimits();
            RefreshMaximizeRestoreButton();
        }

        private void RefreshMaximizeRestoreButton()
        {
            if (MaximizeRestoreImage == null || MaximizeRestoreButton == null)
                return;

            string iconResourceKey = WindowState == WindowState.Maximized ? "IconoRestaurar" : "IconoMaximizar";
            MaximizeRestoreButton.ToolTip = WindowState == WindowState.Maximized ? "Restaurar" : "Maximizar";

            // If the resource is missing or is not a BitmapImage, the current icon stays and only
            // the tooltip changes.
            if (TryFindResource(iconResourceKey) is BitmapImage icon)
                MaximizeRestoreImage.Source = icon;
        }

        private void OfferViewport_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (OfferLayout == null || OfferActionsCard == null || OfferPreviewCard == null)
                return;

            // Below 1000 DIPs the preview moves under the actions card in one column, at a fixed
            // height of 500. At 1200x800, the columns split 1.05* and 1.95* around a 24-pixel gap,
            // and both cards are 760 high.
            bool stack = e.NewSize.Width < 1000;

            OfferActionsColumn.Width = new GridLength(stack ? 1 : 1.05, GridUnitType.Star);
            OfferGapColumn.Width = new GridLength(stack ? 0 : 24);
            OfferPreviewColumn.Width = stack ? new GridLength(0) : new GridLength(1.95, GridUnitType.Star);

            Grid.SetRow(OfferPreviewCard, stack ? 1 : 0);
            Grid.SetColumn(OfferPreviewCard, stack ? 0 : 2);

            OfferPreviewCard.Margin = new Thickness(0, stack ? 16 : 0, 0, 0);
            OfferPreviewCard.Height = stack
                ? 500
                : Math.Max(420, e.NewSize.Height - 40);
            // NaN lets the actions card size to its content when stacked. Side by side, it matches
            // the preview's height.
            OfferActionsCard.Height = stack ? double.NaN : OfferPreviewCard.Height;
        }

        /// <summary>
        /// Modo prueba: el botón de activar solo avisa y no cierra la ventana con resultado.
        /// </summary>
        internal bool ModoPrueba { get; set; }

        private void BtnActivateFull_Click(object sender, RoutedEventArgs e)
        {
            // In test mode, DialogResult is left unset, so the window stays open and the caller
            // gets no activation result.
            if (ModoPrueba)
            {
                AppLog.Info("DemoPrueba", "ActivarLicencia", "En el modo prueba la ventana final no activa la licencia: se avisa y no se hace nada más.", "OK");
                Avisar("Modo prueba: acá se pediría tu licencia.", "Modo prueba");
                return;
            }

            // Setting DialogResult closes a window shown with ShowDialog, which then returns true
            // to the caller.
            DialogResult = true;
        }

        private void BtnComprar_Click(object sender, RoutedEventArgs e)
        {
            // The Uruguay link is used when either the trial's country is "UY" or the business
            // region is Uruguay.
            bool paisUy = _pais == "UY" || BusinessRegion.IsUruguay;
            OpenExternalUrl(DemoBienvenidaPolicy.UrlCompra(Settings.Default.ModoIndumentaria, paisUy));
        }

        private void BtnWhatsapp_Click(object sender, RoutedEventArgs e)
        {
            OpenExternalUrl(WhatsappUrl);
        }

        private void BtnOpenWebsite_Click(object sender, RoutedEventArgs e)
        {
            OpenExternalUrl(GetOfferUri().AbsoluteUri);
        }

        private async void BtnRetryPreview_Click(object sender, RoutedEventArgs e)
        {
            // A retry resets the flags and reuses the existing control, if there is one.
            await StartOfferPreviewLoadAsync();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            // A double click toggles maximize and restore instead of starting a drag.
            if (e.ClickCount == 2)
            {
                MaximizeRestoreButton_Click(sender, e);
                return;
            }

            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // pressed. The catch ignores that case and any other error.
                DragMove();
            }
            catch
            {
            }
        }
    }
}
