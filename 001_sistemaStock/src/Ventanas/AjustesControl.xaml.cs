/*
 * Settings screen for the point-of-sale app, shown as a tabbed user control. The constructor
 * builds the tabs, and Loaded then asks the permission service about every tab at once and hides
 * or removes the tabs the user may not see. Once that is done, the search box, the compact section
 * selector and the lazily built tab contents only offer tabs that are still present and visible.
 * The integrations page and its Gemini card are built in code, and references to their parts are
 * kept in fields so later refreshes can update them. The size, colour and payment-method lists
 * live in bound ObservableCollections that are saved through settings helpers after each edit.
 * Flags such as _loadingThemeChoice, _updatingSettingsNavigation,
 * _variantSuggestionsRefreshInProgress and _abrirAsistenteNubeAlCargar stop handlers from
 * re-entering or from running before the control has loaded.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using sistemaStock.Services;
using sistemaStock.Services.Catalogo;

namespace sistemaStock.Ventanas;

public partial class AjustesControl : UserControl
{
    /// <summary>
    /// Set in the constructor, either from the service provider or from a fallback built from app
    /// settings over a NullDatabaseHelper. It answers every tab-visibility and action permission
    /// check in this control.
    /// </summary>
    private readonly PermissionService _permissionService;
    /// <summary>
    /// Becomes a NullDatabaseHelper when no real helper is registered. The variant-suggestion
    /// backfill and the cash-tolerance card test for that type and switch themselves off.
    /// </summary>
    private readonly IDatabaseHelper _dbHelper;
    /// <summary>
    /// Stays null when the service provider has no ConnectionMonitor, so every use goes through ?.
    /// .
    /// </summary>
    private readonly ConnectionMonitor? _connectionMonitor;
    /// <summary>
    /// Set while EnsureVariantSuggestionsInitializedAsync awaits its database read. Loaded, the App
    /// event and both variant checkboxes can start that method, and a second call made during the
    /// read returns at once instead of queuing.
    /// </summary>
    private bool _variantSuggestionsRefreshInProgress;
    /// <summary>
    /// True while SyncThemeChoice writes the combo selections. ThemeChoice_Changed and
    /// TextSizeChoice_Changed then do nothing, so syncing never re-applies or re-saves the same
    /// value.
    /// </summary>
    private bool _loadingThemeChoice;
    /// <summary>
    /// Re-entry guard for UpdateSettingsNavigationLayout. Its forced UpdateLayout can raise
    /// SizeChanged, which would call the method again in the middle of a pass.
    /// </summary>
    private bool _updatingSettingsNavigation;
    /// <summary>
    /// Set by AbrirAsistenteNube when it is called before Loaded. AjustesControl_Loaded reads it
    /// once, clears it and opens the cloud wizard.
    /// </summary>
    private bool _abrirAsistenteNubeAlCargar;
    /// <summary>
    /// Last positive total width of the visible tab headers, with 0 meaning not measured yet.
    /// RefreshSettingsSectionOptions resets it so the next layout pass measures again.
    /// </summary>
    private double _settingsTabHeadersRequiredWidth;
    /// <summary>
    /// This field and the next two stay null until CrearContenidoIntegraciones runs the first time
    /// the integrations tab opens. That is why RefrescarIntegracionesAsync checks each one for
    /// null.
    /// </summary>
    private PointIntegrationControl? _pointIntegraciones;
    private MpQrIntegrationControl? _mpQrIntegraciones;
    private TiendaNubeIntegrationControl? _tiendaNubeIntegraciones;
    /// <summary>
    /// These four Gemini card parts are filled by CrearTarjetaGemini. ActualizarTarjetaGemini does
    /// nothing while any of them is still null.
    /// </summary>
    private Border? _geminiEstado;
    private TextBlock? _geminiEstadoTexto;
    private StackPanel? _geminiBeneficios;
    private Button? _geminiAbrirChat;

    /// <summary>
    /// One entry in the compact section combo: the tab's header text and the TabItem that is
    /// selected when the user picks it.
    /// </summary>
    private sealed record SettingsSectionOption(string Header, TabItem Tab);

    /// <summary>
    /// One search target. Route is both shown and searched, Keywords are extra searchable words,
    /// and Inner is the index of a sub-tab inside tabExtraSub, where -1 means no sub-tab.
    /// </summary>
    private sealed record SettingsDestination(
        string Route,
        string Keywords,
        TabItem Tab,
        int Inner = -1);

    /// <summary>
    /// Lists every search target in the order the results will appear. It only encodes the regional
    /// differences; whether a tab is still present and visible is checked by UpdateSettingsSearch.
    /// </summary>
    private IEnumerable<SettingsDestination> SettingsDestinations()
    {
        // In Uruguay one entry covers the non-fiscal data and there is no fiscal tab. Elsewhere
        // the fiscal and non-fiscal tabs each get their own entry.
        if (BusinessRegion.IsUruguay)
            yield return new("Datos no fiscales · País, moneda y comprobantes", "pais moneda razon social domicilio logo comprobante carpeta ticket", tabDatosNoFiscales);
        else
        {
            yield return new("Datos ARCA · Identificación y facturación", "cuit fiscal certificado punto venta impuestos", tabDatosArca);
            yield return new("Datos no fiscales · Comprobantes", "ticket negocio logo direccion razon social", tabDatosNoFiscales);
        }
        yield return new("Periféricos · Impresora y balanza", "papel imprimir prueba puerto kilos peso dispositivo", tabPerifericos);
        yield return new("Gemini IA · Habilitación y clave", "api key inteligencia artificial", tabClaveApiGemini);
        yield return new("Base de datos · Conexión", "sqlite mysql nube servidor internet", tabBaseDatos);
        // The integrations route and keywords depend on the region, so a search for a fiscal term
        // finds this tab only where the fiscal card exists.
        yield return new(
            BusinessRegion.IsUruguay
                ? "Integraciones · Mercado Pago Point, QR y PRIRATO Nube"
                : "Integraciones · Mercado Pago Point, ARCA y PRIRATO Nube",
            BusinessRegion.IsUruguay
                ? "mercado pago point terminal cobro tarjeta qr vincular cuenta nube planes servicio configurar"
                : "mercado pago point terminal cobro tarjeta vincular arca certificado nube planes tiendanube tienda online",
            tabIntegraciones);
        yield return new("Respaldo · Crear o restaurar", "backup copia seguridad recuperar", tabRespaldo);
        // The Inner values 0 to 3 are positions in tabExtraSub. If the sub-tabs are reordered in
        // XAML, these indexes must be changed to match.
        yield return new("Preferencias → Catálogo y variantes", "talle color ropa indumentaria stock", tabExtra, 0);
        yield return new("Preferencias → Ventas y precios", "lista pago metodo ticket cambio marca generado prirato impresion caja diferencia faltante sobrante cierre", tabExtra, 1);
        yield return new("Preferencias → Apariencia", "tema colores claro oscuro menu menú lateral sidebar barra horizontal navegacion tamaño tamano texto letra fuente grande pequeño zoom", tabExtra, 2);
        yield return new("Preferencias → Actualizaciones", "actualizar actualizacion pausar pausa reanudar buscar frecuencia version instalar administradores empleados pc", tabExtra, 3);
    }

    /// <summary>
    /// Runs the search again on every text change, which includes the Clear done after a result is
    /// opened.
    /// </summary>
    private void SettingsSearch_Changed(object sender, TextChangedEventArgs e) => UpdateSettingsSearch();

    /// <summary>
    /// An empty or blank query yields no results and hides the status line. Otherwise the query is
    /// split on spaces, and every term must appear somewhere in Route + " " + Keywords, compared
    /// ignoring case and diacritics with the current culture. For example, "impresora prueba"
    /// matches the peripherals entry: "Impresora" is in its route when case is ignored, and
    /// "prueba" is in its keywords.
    /// </summary>
    private void UpdateSettingsSearch()
    {
        // Guards against the result list or the status text not being assigned yet when this runs.
        if (SettingsSearchResults is null || SettingsSearchStatus is null) return;
        var query = SettingsSearch.Text.Trim();
        // Only offers tabs that are still in tabControl and currently Visible. This drops tabs
        // hidden by permissions and the backup tab when Loaded has removed it.
        var results = query.Length == 0
            ? Array.Empty<SettingsDestination>()
            : SettingsDestinations().Where(x => tabControl.Items.Contains(x.Tab)
                && x.Tab.Visibility == Visibility.Visible
                && query.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(term =>
                    System.Globalization.CultureInfo.CurrentCulture.CompareInfo.IndexOf(x.Route + " " + x.Keywords, term,
                        System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0)).ToArray();
        SettingsSearchResults.ItemsSource = results;
        // The "not found" status appears only when something was typed and nothing matched.
        var empty = query.Length > 0 && results.Length == 0;
        SettingsSearchStatus.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        SettingsSearchStatus.Text = empty
            ? "No encontramos ese ajuste. Probá con otra palabra entre las opciones disponibles para tu usuario."
            : "";
    }

    /// <summary>
    /// The clicked element's Tag holds the SettingsDestination bound from the results list. The tab
    /// is checked again with the same rules as the search, so a hidden or removed tab is never
    /// selected.
    /// </summary>
    private void OpenSettingsResult_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: SettingsDestination destination })
            return;
        if (destination.Tab.Visibility != Visibility.Visible || !tabControl.Items.Contains(destination.Tab))
            return;

        tabControl.SelectedItem = destination.Tab;
        // Sub-tab selection applies only to the preference entries, which carry an Inner index of
        // 0 or more.
        if (destination.Inner >= 0) tabExtraSub.SelectedIndex = destination.Inner;
        // Clearing the box raises TextChanged, which empties the result list through
        // UpdateSettingsSearch.
        SettingsSearch.Clear();
        destination.Tab.Focus();
        destination.Tab.BringIntoView();
    }

    /// <summary>
    /// Passes the Tag string of the chosen item to the host window, which applies the theme.
    /// Nothing happens before Loaded, while SyncThemeChoice is running, or when the control is not
    /// hosted in a MainWindow.
    /// </summary>
    private void ThemeChoice_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingThemeChoice || !IsLoaded) return;
        if (ThemeChoice.SelectedItem is not ComboBoxItem { Tag: string theme }) return;
        if (Window.GetWindow(this) is MainWindow owner) owner.AplicarTemaDesdeAjustes(theme);
    }

    /// <summary>
    /// Saves the normalized size key to the user settings first and then applies the zoom. That
    /// order means a failed zoom change still leaves the choice stored.
    /// </summary>
    private void TextSizeChoice_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingThemeChoice || !IsLoaded) return;
        if (TextSizeChoice.SelectedItem is not ComboBoxItem { Tag: string zoom }) return;
        Settings.Default.TamanoTexto = UiZoom.NormalizeKey(zoom);
        UserSettingsSaveHelper.TrySaveFromCaller();
        UiZoom.ChangeTo(zoom);
    }

    /// <summary>
    /// Runs the index-based constructor with the first tab, then moves to the requested
    /// destination.
    /// </summary>
    public AjustesControl(AjustesDestino destino) : this(0)
    {
        SeleccionarDestino(destino);
    }

    /// <summary>
    /// Maps the destination to a tab, and any value not listed falls back to the non-fiscal data
    /// tab. The NubeConexion destination also asks for the cloud wizard, and ListasPrecios also
    /// opens the sales sub-tab and scrolls to the price-list section.
    /// </summary>
    public void SeleccionarDestino(AjustesDestino destino)
    {
        var objetivo = destino switch
        {
            AjustesDestino.DatosNoFiscales => tabDatosNoFiscales,
            AjustesDestino.Impresora => tabPerifericos,
            AjustesDestino.Integraciones => tabIntegraciones,
            AjustesDestino.ListasPrecios => tabExtra,
            AjustesDestino.NubeConexion => tabBaseDatos,
            _ => tabDatosNoFiscales
        };

        // Before Loaded, visibility has not yet been decided by permissions. If this tab is later
        // hidden, Loaded moves the selection to the first visible tab.
        if (tabControl.Items.Contains(objetivo)) tabControl.SelectedItem = objetivo;
        if (destino == AjustesDestino.NubeConexion) AbrirAsistenteNube();

        if (destino == AjustesDestino.ListasPrecios)
        {
            tabExtraSub.SelectedItem = tabPreferenciasVentasPrecios;
            // Deferred to Loaded priority so the section has been laid out inside the sub-tab
            // before BringIntoView runs.
            Dispatcher.BeginInvoke(() => seccionListasPrecios.BringIntoView(),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Does nothing if the preferences tab is no longer in tabControl.
    /// </summary>
    public void SeleccionarSubpestanaActualizaciones()
    {
        if (!tabControl.Items.Contains(tabExtra)) return;
        tabControl.SelectedItem = tabExtra;
        tabExtraSub.SelectedItem = tabPreferenciasActualizaciones;
    }

    /// <summary>
    /// These three collections are bound from XAML and are only changed in place through Clear,
    /// Add, Remove, Move or the indexer. The bindings therefore keep seeing the same instances.
    /// </summary>
    public ObservableCollection<string> TallesSugeridos { get; } = new();
    public ObservableCollection<string> ColoresSugeridos { get; } = new();
    public ObservableCollection<string> MetodosPagoPersonalizados { get; } = new();

    /// <summary>
    /// InitializeComponent must run first because every later line uses named XAML elements.
    /// Setting SelectedIndex can raise SelectionChanged, but EnsureSelectedTabContent returns until
    /// the control is loaded, so tab contents are built later in Loaded.
    /// </summary>
    public AjustesControl(int selectedIndex = 0)
    {
        InitializeComponent();
        if (BusinessRegion.IsUruguay) tabDatosArca.Visibility = Visibility.Collapsed;
        tabControl.SelectionChanged += (_, e) =>
        {
            // SelectionChanged also bubbles up from nested selectors such as tabExtraSub and the
            // combos, so only the main TabControl's own changes are handled here.
            if (!ReferenceEquals(e.OriginalSource, tabControl)) return;
            EnsureSelectedTabContent();
            // The integrations tab is refreshed on every selection as a fire-and-forget call.
            // RefrescarIntegracionesAsync catches its own exceptions.
            if (ReferenceEquals(tabControl.SelectedItem, tabIntegraciones))
                _ = RefrescarIntegracionesAsync();
        };
        tabControl.SizeChanged += SettingsTabControl_SizeChanged;

        tabControl.SelectedIndex = selectedIndex;
        // Wraps the preference sub-tabs in scroll viewers before any of them is shown.
        AsegurarScrollExtra();
        CargarMetodosPago();
        CargarSugerenciasVariantes();
        RefrescarEstadoSoporteVariantes();

        // Opciones del combo de rubro del catálogo.
        CmbCatalogoRubro.ItemsSource = CatalogoRubroInfo.Disponibles;
        // Starts with the first available category selected so the catalog button always has a
        // category to use.
        CmbCatalogoRubro.SelectedIndex = 0;

        // DB helper
        _dbHelper = App.ServiceProvider?.GetService<IDatabaseHelper>()
                    ?? new NullDatabaseHelper();

        // Inicializar permisos
        try
        {
            // GetRequiredService throws when PermissionService is not registered, and a null
            // provider reaches the explicit throw. The catch below handles both cases.
            _permissionService = App.ServiceProvider?.GetRequiredService<PermissionService>()
                                 ?? throw new InvalidOperationException("ServiceProvider no esta inicializado.");
        }
        catch (Exception ex)
        {
            AppLog.Error("Ajustes", "InicializarPermisos", "Error al cargar permisos de ajustes.", ex);
            // The fallback still answers permission checks from the access settings in app
            // settings, with no database behind it.
            var fallbackSettings = AccessControlHelper.LoadFromAppSettings();
            _permissionService = new PermissionService(new NullDatabaseHelper(), Options.Create(fallbackSettings));
        }

        // Los permisos de cada pestaña se evalúan en `AjustesControl_Loaded`.
        Loaded += AjustesControl_Loaded;
        // Unloaded removes the handlers that Loaded adds to Settings.Default and to the static App
        // event, so those long-lived sources do not keep calling a control that is no longer
        // shown.
        Unloaded += AjustesControl_Unloaded;

        _connectionMonitor = App.ServiceProvider?.GetService<ConnectionMonitor>();
        // Called only when a ConnectionMonitor could be resolved.
        _connectionMonitor?.BindToControl(this);
    }

    /// <summary>
    /// Every resize decides again whether the full tab headers fit or the compact combo is needed.
    /// </summary>
    private void SettingsTabControl_SizeChanged(object? sender, SizeChangedEventArgs e)
        => UpdateSettingsNavigationLayout();

    /// <summary>
    /// Template parts are looked up by name. The result is null when the template has not been
    /// applied or has no element with that name.
    /// </summary>
    private System.Windows.Controls.Primitives.TabPanel? GetSettingsTabHeaderPanel()
        => tabControl.Template?.FindName("SettingsMainTabHeaderPanel", tabControl)
            as System.Windows.Controls.Primitives.TabPanel;

    private System.Windows.Controls.ComboBox? GetCompactSettingsSectionSelector()
        => tabControl.Template?.FindName("SettingsCompactSectionSelector", tabControl)
            as System.Windows.Controls.ComboBox;

    /// <summary>
    /// Rebuilds the compact combo from the tabs visible at that moment. It then resets the cached
    /// header width and shows the header panel again, because headers inside a collapsed panel
    /// measure to zero and would keep the old width.
    /// </summary>
    private void RefreshSettingsSectionOptions()
    {
        // ApplyTemplate makes sure the template parts exist before FindName looks for them.
        tabControl.ApplyTemplate();
        var selector = GetCompactSettingsSectionSelector();
        if (selector is null) return;

        selector.ItemsSource = tabControl.Items
            .OfType<TabItem>()
            .Where(tab => tab.Visibility == Visibility.Visible)
            .Select(tab => new SettingsSectionOption(tab.Header?.ToString() ?? string.Empty, tab))
            .ToArray();

        // Forzar que el siguiente cálculo mida los encabezados completos sin el
        // selector compacto.
        _settingsTabHeadersRequiredWidth = 0;
        var panel = GetSettingsTabHeaderPanel();
        if (panel is not null) panel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shows either the full header strip or the compact combo, never both. For example, with
    /// visible headers summing to 900 and a control width of 880, 900 &gt; 881 selects the combo.
    /// At a width of 899.5, 900 &gt; 900.5 is false, so the headers stay.
    /// </summary>
    private void UpdateSettingsNavigationLayout()
    {
        if (_updatingSettingsNavigation) return;
        _updatingSettingsNavigation = true;
        try
        {
            tabControl.ApplyTemplate();
            var panel = GetSettingsTabHeaderPanel();
            var selector = GetCompactSettingsSectionSelector();
            if (panel is null || selector is null) return;

            var visibleTabs = tabControl.Items.OfType<TabItem>()
                .Where(tab => tab.Visibility == Visibility.Visible)
                .ToArray();
            // When no tab is visible, the (empty) header panel is kept and the combo is hidden.
            if (visibleTabs.Length == 0)
            {
                panel.Visibility = Visibility.Visible;
                selector.Visibility = Visibility.Collapsed;
                return;
            }

            // Fills the combo on first use if Loaded has not done it yet.
            if (selector.ItemsSource is null) RefreshSettingsSectionOptions();
            // Before the first layout pass the width is 0 and nothing can be decided, so the
            // current state is kept.
            if (tabControl.ActualWidth <= 0) return;
            // Forces a layout pass so each tab's DesiredSize is up to date. That pass can raise
            // SizeChanged, which the re-entry guard absorbs.
            if (!tabControl.IsMeasureValid || !tabControl.IsArrangeValid) tabControl.UpdateLayout();

            // While the combo is showing, the headers are collapsed and measure to 0, so the last
            // positive width stays cached.
            var measuredWidth = visibleTabs.Sum(tab => tab.DesiredSize.Width);
            if (measuredWidth > 0) _settingsTabHeadersRequiredWidth = measuredWidth;
            // If a real width was never measured, the current arrangement is left as it is.
            if (_settingsTabHeadersRequiredWidth <= 0) return;

            // Hay una pequeña diferencia entre la medición lógica del encabezado y
            // el ancho real del TabPanel. Mantener este margen fijo evita que vuelva
            // a aparecer el combo.
            var useCompactSelector = _settingsTabHeadersRequiredWidth > tabControl.ActualWidth + 1;
            panel.Visibility = useCompactSelector ? Visibility.Collapsed : Visibility.Visible;
            selector.Visibility = useCompactSelector ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            _updatingSettingsNavigation = false;
        }
    }

    /// <summary>
    /// Builds a tab's content the first time it is shown, and only for a visible, selected tab with
    /// null content after Loaded. Once content is assigned, later selections skip the tab. A tab
    /// with no DataTemplate Tag that is not the backup or integrations tab keeps whatever content
    /// it already has.
    /// </summary>
    private void EnsureSelectedTabContent()
    {
        if (!IsLoaded || tabControl.SelectedItem is not TabItem selectedTab
            || selectedTab.Visibility != Visibility.Visible || selectedTab.Content is not null)
            return;

        // El contenido de cada pestaña se crea recién al abrirla, para no demorar
        // la apertura inicial de Ajustes.
        if (BusinessRegion.IsUruguay && ReferenceEquals(selectedTab, tabDatosArca))
            return;

        // A tab whose Tag holds a DataTemplate gets its content from that template.
        if (selectedTab.Tag is DataTemplate tabTemplate)
        {
            // LoadContent creates a new element tree from the template, and it is kept as the
            // tab's content from then on.
            selectedTab.Content = tabTemplate.LoadContent();
        }
        else if (ReferenceEquals(selectedTab, tabRespaldo))
        {
            // Only the MySql engine with the Host role, compared as exact strings, gets the MySQL
            // backup control. Every other combination gets the general BackupControl.
            selectedTab.Content = Settings.Default.DbEngine == "MySql" && Settings.Default.DbRole == "Host"
                ? new MySqlBackupControl()
                : new BackupControl();
        }
        else if (ReferenceEquals(selectedTab, tabIntegraciones))
        {
            selectedTab.Content = CrearContenidoIntegraciones();
        }
    }

    /// <summary>
    /// Builds the integrations page top to bottom. It holds the card-payment controls in one
    /// surface, a fiscal card in fiscal regions, the Gemini card and the cloud section. Then comes
    /// either the online-store control or, where the plan does not allow it, a promotional card in
    /// fiscal regions. The controls are stored in fields so RefrescarIntegracionesAsync can reach
    /// them later.
    /// </summary>
    private FrameworkElement CrearContenidoIntegraciones()
    {
        var contenido = new StackPanel
        {
            Margin = new Thickness(16),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };

        contenido.Children.Add(CrearSeccionIntegraciones(
            "Para la operación del negocio",
            "Estas funciones no requieren una suscripción a PRIRATO Nube."));
        _pointIntegraciones = new PointIntegrationControl();

        // The QR control starts collapsed, and the assignment stores the same instance in the
        // field and in the local used by the lambdas below.
        var mpQr = _mpQrIntegraciones = new MpQrIntegrationControl
        {
            Visibility = Visibility.Collapsed
        };
        var cobros = new StackPanel();
        cobros.Children.Add(_pointIntegraciones);
        cobros.Children.Add(mpQr);
        contenido.Children.Add(new Border
        {
            Style = (Style)FindResource("ModernSurface"),
            Margin = new Thickness(0, 0, 0, 16),
            Child = cobros
        });

        // Whenever the Point control reports a link change or asks for an update, the QR control
        // reloads so both show the same account state.
        _pointIntegraciones.VinculoCambiado += async (_, _) =>
            await mpQr.RefrescarAsync();
        _pointIntegraciones.ActualizacionSolicitada += async (_, _) =>
            await mpQr.RefrescarAsync();

        // The fiscal card only exists in regions with fiscal invoicing enabled.
        if (BusinessRegion.FiscalEnabled)
        {
            var logoArca = new Border
            {
                Width = 148,
                Height = 68,
                Margin = new Thickness(0, 0, 14, 0),
            };
            logoArca.SetResourceReference(Border.BackgroundProperty, "DialogForegroundBrush");
            // The PNG is used as an opacity mask over a themed brush, so the logo takes the
            // current theme's foreground colour instead of the image's own colours.
            logoArca.OpacityMask = new System.Windows.Media.ImageBrush(
                new System.Windows.Media.Imaging.BitmapImage(new Uri(
                    Path.Combine(AppContext.BaseDirectory, "Imagenes", "arca-logo.png"))))
            {
                Stretch = System.Windows.Media.Stretch.Uniform
            };
            System.Windows.Automation.AutomationProperties.SetName(logoArca, "ARCA");

            contenido.Children.Add(CrearTarjetaIntegracion(
                "Facturación electrónica con ARCA",
                "Emití comprobantes fiscales desde PRIRATO. Requiere certificado PFX, CUIT y punto de venta configurados.",
                "Certificado y punto de venta requeridos",
                logoArca,
                CrearAccionIntegracion("Configurar ARCA",
                    async (_, _) => await AbrirConfiguracionIntegracionAsync(tabDatosArca, "Ajustes.DatosArca"))));
        }

        contenido.Children.Add(CrearTarjetaGemini());

        contenido.Children.Add(CrearSeccionIntegraciones(
            "PRIRATO Nube y servicios asociados",
            "Nube es un servicio opcional con suscripción. Las prestaciones dependen del plan."));
        var iconoNube = new MaterialDesignThemes.Wpf.PackIcon
        {
            Kind = MaterialDesignThemes.Wpf.PackIconKind.Cloud,
            Width = 46,
            Height = 46,
            Margin = new Thickness(0, 0, 14, 0)
        };
        iconoNube.SetResourceReference(Control.ForegroundProperty, "IconoNube");

        contenido.Children.Add(CrearTarjetaIntegracion(
            "Tu negocio cerca, aunque estés lejos",
            "Consultá ventas, caja y stock desde el navegador, sin volver al local. La PC sigue siendo el lugar donde vendés y editás; la web muestra la información de la última sincronización.",
            "PRIRATO Nube · Requiere licencia de PC y suscripción",
            iconoNube,
            CrearAccionIntegracion("Conocer planes", (_, _) => AbrirPlanesNube()),
            CrearAccionIntegracion("Configurar Nube",
                async (_, _) =>
                {
                    // Moves to the database tab if the permission check passes, and opens the
                    // cloud wizard only when the app is not already in cloud mode (compared
                    // ignoring case).
                    if (await AbrirConfiguracionIntegracionAsync(tabBaseDatos, "Ajustes.BaseDeDatos") &&
                        !string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase))
                        AbrirAsistenteNube();
                })));

        _tiendaNubeIntegraciones = new TiendaNubeIntegrationControl();
        // The plan check decides both whether the store control is active and whether it is shown.
        // Without the plan, a fiscal region gets a promotional card with a plans link, and other
        // regions show nothing beyond the collapsed control.
        var tiendaNubeDisponible = PlanGatingHelper.PlanPermiteIntegracionTiendaNube();
        _tiendaNubeIntegraciones.IsIntegrationAvailable = tiendaNubeDisponible;
        _tiendaNubeIntegraciones.Visibility = tiendaNubeDisponible
            ? Visibility.Visible
            : Visibility.Collapsed;
        contenido.Children.Add(_tiendaNubeIntegraciones);

        if (!tiendaNubeDisponible && BusinessRegion.FiscalEnabled)
        {
            var logoTiendaNube = new Image
            {
                Width = 150,
                Height = 32,
                Margin = new Thickness(0, 0, 14, 0),
                Stretch = System.Windows.Media.Stretch.Uniform
            };
            logoTiendaNube.SetResourceReference(Image.SourceProperty, "TiendaNubeLogo");
            contenido.Children.Add(CrearTarjetaIntegracion(
                "Conectá tu tienda online",
                "Sincronizá productos, stock y precios con TiendaNube. La conexión se configura al contar con PRIRATO Nube y un plan compatible.",
                "Disponible en planes Corporativo y Personalizado",
                logoTiendaNube,
                CrearAccionIntegracion("Ver planes compatibles", (_, _) => AbrirPlanesNube())));
        }

        // Horizontal scrolling is disabled so the wrapped texts of the cards follow the page
        // width.
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = contenido
        };
        scroller.SetResourceReference(Control.BackgroundProperty, "InicioPageBrush");
        return scroller;
    }

    /// <summary>
    /// Builds the Gemini card: logo and texts in the header, a status badge, a benefits list and
    /// action buttons. The changing parts are stored in fields, and ActualizarTarjetaGemini is
    /// called at once so the card is filled when it first appears.
    /// </summary>
    private Border CrearTarjetaGemini()
    {
        var contenido = new StackPanel();
        var encabezado = new DockPanel { LastChildFill = true };
        var logo = CrearLogoGemini();
        DockPanel.SetDock(logo, Dock.Left);
        encabezado.Children.Add(logo);

        var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var titulo = new TextBlock
        {
            Text = "Gemini (IA de Google)",
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "InicioTitleBrush");
        var detalle = new TextBlock
        {
            Text = "Incluido sin costo de JalraFen Sistemas. El uso lo cobra Google según tu clave.",
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        detalle.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedTextBrush");
        textos.Children.Add(titulo);
        textos.Children.Add(detalle);
        encabezado.Children.Add(textos);
        contenido.Children.Add(encabezado);

        _geminiEstadoTexto = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        _geminiEstado = new Border
        {
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(12, 6, 12, 6),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Child = _geminiEstadoTexto
        };
        System.Windows.Automation.AutomationProperties.SetName(_geminiEstado, "Estado de Gemini");
        contenido.Children.Add(_geminiEstado);

        _geminiBeneficios = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        contenido.Children.Add(_geminiBeneficios);

        var acciones = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        acciones.Children.Add(CrearAccionIntegracion("Configurar Gemini",
            async (_, _) => await AbrirConfiguracionIntegracionAsync(tabClaveApiGemini, "Ajustes.ClaveApiGemini")));
        // Kept in a field because its visibility follows the Gemini state computed in
        // ActualizarTarjetaGemini.
        _geminiAbrirChat = CrearAccionIntegracion("Abrir Centro de consultas IA", (_, _) =>
        {
            if (Window.GetWindow(this) is MainWindow owner)
                owner.AbrirCentroConsultasIa();
        });
        acciones.Children.Add(_geminiAbrirChat);
        contenido.Children.Add(acciones);

        ActualizarTarjetaGemini();

        return new Border
        {
            Style = (Style)FindResource("ModernSurface"),
            Margin = new Thickness(0, 0, 0, 16),
            Child = contenido
        };
    }

    // Refleja el estado de Gemini según la preferencia y la clave guardada en este equipo.
    private void ActualizarTarjetaGemini()
    {
        // Does nothing until the card exists; the integrations refresh can run before the card has
        // been built.
        if (_geminiEstado is null || _geminiEstadoTexto is null
            || _geminiBeneficios is null || _geminiAbrirChat is null)
            return;

        bool hasKey;
        try
        {
            // A failure to read the key counts as having no key. Only the exception's type name is
            // logged.
            hasKey = CloudSecretsConfig.HasGeminiApiKey();
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Ajustes", "EstadoGeminiIntegraciones", "No se pudo leer la clave de Gemini.", ex.GetType().Name);
            hasKey = false;
        }

        // Describe turns the enabled setting, the key's presence and the apparel mode into a
        // state, a status text, a list of benefits and whether the chat may open.
        var paquete = GeminiIntegrationInfo.Describe(
            Settings.Default.GeminiHabilitado, hasKey, Settings.Default.ModoIndumentaria);

        // The state picks a resource-key prefix, and the brushes are resolved as that prefix plus
        // a suffix. For example, MissingKey gives "AppWarningBackgroundBrush" for the background.
        // SetResourceReference keeps them in step with theme changes, and those keys must exist in
        // the theme resources.
        var colorBase = paquete.State switch
        {
            GeminiIntegrationState.Active => "AppSuccess",
            GeminiIntegrationState.MissingKey => "AppWarning",
            _ => "AppInfo"
        };
        _geminiEstado.SetResourceReference(Border.BackgroundProperty, colorBase + "BackgroundBrush");
        _geminiEstado.SetResourceReference(Border.BorderBrushProperty, colorBase + "BorderBrush");
        _geminiEstadoTexto.SetResourceReference(TextBlock.ForegroundProperty, colorBase + "ForegroundBrush");
        _geminiEstadoTexto.Text = paquete.StatusText;

        // The benefits list is rebuilt from scratch on each refresh so lines from an earlier state
        // do not pile up.
        _geminiBeneficios.Children.Clear();
        foreach (var beneficio in paquete.Benefits)
        {
            var texto = new TextBlock
            {
                Text = "• " + beneficio,
                Margin = new Thickness(0, 0, 0, 4),
                TextWrapping = TextWrapping.Wrap
            };
            texto.SetResourceReference(TextBlock.ForegroundProperty, "DialogForegroundBrush");
            _geminiBeneficios.Children.Add(texto);
        }

        _geminiAbrirChat.Visibility = paquete.CanOpenChat
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Draws the logo as a vector Path filled with a three-stop gradient at offsets 0, 0.6 and 1.
    /// The brush is frozen so it is an immutable WPF object, and the geometry is scaled uniformly
    /// into 40x40.
    /// </summary>
    private static FrameworkElement CrearLogoGemini()
    {
        var brush = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint = new Point(0, 1),
            EndPoint = new Point(1, 0)
        };
        brush.GradientStops.Add(new System.Windows.Media.GradientStop(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4285F4"), 0.0));
        brush.GradientStops.Add(new System.Windows.Media.GradientStop(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#9B72CB"), 0.6));
        brush.GradientStops.Add(new System.Windows.Media.GradientStop(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D96570"), 1.0));
        brush.Freeze();
        var icono = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse(
                "M12 24A14.304 14.304 0 0 0 0 12 14.304 14.304 0 0 0 12 0a14.304 14.304 0 0 0 12 12 14.304 14.304 0 0 0-12 12"),
            Fill = brush,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Width = 40,
            Height = 40,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        System.Windows.Automation.AutomationProperties.SetName(icono, "Gemini");
        return icono;
    }

    /// <summary>
    /// Heading block used to separate groups of cards on the integrations page.
    /// </summary>
    private StackPanel CrearSeccionIntegraciones(string titulo, string detalle)
    {
        var seccion = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        var tituloTexto = new TextBlock
        {
            Text = titulo,
            FontSize = 17.1,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        tituloTexto.SetResourceReference(TextBlock.ForegroundProperty, "InicioTitleBrush");
        var detalleTexto = new TextBlock
        {
            Text = detalle,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        detalleTexto.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedTextBrush");
        seccion.Children.Add(tituloTexto);
        seccion.Children.Add(detalleTexto);
        return seccion;
    }

    /// <summary>
    /// Generic card layout: the logo docked left, the title and detail beside it, a condition line,
    /// then the buttons in a wrap panel. The logo and buttons become children here, so each must
    /// not already have a parent, since a WPF element can have only one.
    /// </summary>
    private Border CrearTarjetaIntegracion(string titulo, string detalle, string condicion,
        FrameworkElement logo, params Button[] acciones)
    {
        var contenido = new StackPanel();
        var encabezado = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(logo, Dock.Left);
        encabezado.Children.Add(logo);

        var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var tituloTexto = new TextBlock
        {
            Text = titulo,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        tituloTexto.SetResourceReference(TextBlock.ForegroundProperty, "InicioTitleBrush");
        var detalleTexto = new TextBlock
        {
            Text = detalle,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        detalleTexto.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedTextBrush");
        textos.Children.Add(tituloTexto);
        textos.Children.Add(detalleTexto);
        encabezado.Children.Add(textos);
        contenido.Children.Add(encabezado);

        var condicionTexto = new TextBlock
        {
            Text = condicion,
            Margin = new Thickness(0, 10, 0, 0),
            FontWeight = FontWeights.Medium,
            TextWrapping = TextWrapping.Wrap
        };
        condicionTexto.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedTextBrush");
        contenido.Children.Add(condicionTexto);

        var panelAcciones = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var accion in acciones) panelAcciones.Children.Add(accion);
        contenido.Children.Add(panelAcciones);

        return new Border
        {
            Style = (Style)FindResource("ModernSurface"),
            Margin = new Thickness(0, 0, 0, 16),
            Child = contenido
        };
    }

    /// <summary>
    /// Builds an outlined action button whose automation name matches its text, so screen readers
    /// announce the same label.
    /// </summary>
    private Button CrearAccionIntegracion(string texto, RoutedEventHandler accion)
    {
        var boton = new Button
        {
            Content = texto,
            MinHeight = 40,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0)
        };
        boton.SetResourceReference(FrameworkElement.StyleProperty, "PriratoOutlinedButtonStyle");
        System.Windows.Automation.AutomationProperties.SetName(boton, texto);
        boton.Click += accion;
        return boton;
    }

    /// <summary>
    /// Returns true only when the tab was selected. Because &amp;&amp; binds tighter than ||, the
    /// fiscal tab is refused outright in non-fiscal regions without awaiting the permission, and
    /// every other case depends on HasPermissionAsync. Exceptions are logged by type name, reported
    /// to the user, and return false.
    /// </summary>
    private async Task<bool> AbrirConfiguracionIntegracionAsync(TabItem tab, string permiso)
    {
        try
        {
            // La ficha fiscal no se abre si la región no es fiscal ni si el usuario
            // no tiene el permiso correspondiente.
            if (ReferenceEquals(tab, tabDatosArca) && !BusinessRegion.FiscalEnabled ||
                !await _permissionService.HasPermissionAsync(permiso))
            {
                CustomMessageBox.Show("Esta configuración no está disponible para tu usuario.", "Integraciones",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            // Selecting the tab raises SelectionChanged, which builds its content on first use.
            tabControl.SelectedItem = tab;
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Ajustes", "AbrirConfiguracionIntegracion",
                "No se pudo abrir la configuración solicitada.", ex.GetType().Name);
            CustomMessageBox.Show("No se pudo abrir la configuración. Intentá nuevamente.", "Integraciones",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// After Loaded it builds the selected tab's content and looks for the database settings view
    /// in the database tab. If that view is loaded, the wizard opens at Background priority after
    /// pending work; otherwise the view is flagged to open it on its own Loaded. If the database
    /// tab holds no such view, nothing happens.
    /// </summary>
    private void AbrirAsistenteNube()
    {
        // Before Loaded the tab content cannot be built yet, so the request is kept for Loaded.
        if (!IsLoaded)
        {
            _abrirAsistenteNubeAlCargar = true;
            return;
        }
        EnsureSelectedTabContent();
        if (tabBaseDatos.Content is not ConfigurarBaseDatosControl settingsView) return;
        if (settingsView.IsLoaded)
        {
            Dispatcher.BeginInvoke(settingsView.OpenCloudConnectionWizard,
                System.Windows.Threading.DispatcherPriority.Background);
        }
        else settingsView.OpenCloudWizardOnLoad = true;
    }

    /// <summary>
    /// Opens a region-specific address with the shell's default handler. If starting the process
    /// throws, a message with other ways to reach the plans is shown instead.
    /// </summary>
    private void AbrirPlanesNube()
    {
        var destino = BusinessRegion.IsUruguay
            ? "https://wa.me/5491155550100?text=" + Uri.EscapeDataString(
                "Hola, quisiera conocer los planes de PRIRATO Nube para Uruguay.")
            : "https://teldatix.example/prirato/nube";
        try { Process.Start(new ProcessStartInfo(destino) { UseShellExecute = true }); }
        catch
        {
            CustomMessageBox.Show("No se pudo abrir el navegador. Podés consultar los planes en teldatix.example o por WhatsApp al 11-5555-0100.",
                "PRIRATO Nube", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Refreshes the integrations in a fixed order: Point, QR, the Gemini card, then the online
    /// store only when it is visible. The first exception stops the remaining steps and is
    /// discarded, since callers do not await this method.
    /// </summary>
    private async Task RefrescarIntegracionesAsync()
    {
        try
        {
            if (_pointIntegraciones is not null) await _pointIntegraciones.RefrescarAsync();
            if (_mpQrIntegraciones is not null) await _mpQrIntegraciones.RefrescarAsync();
            ActualizarTarjetaGemini();
            if (_tiendaNubeIntegraciones is { Visibility: Visibility.Visible } tiendaNube)
                await tiendaNube.RefreshAsync();
        }
        catch { }
    }

    /// <summary>
    /// Wraps each preference sub-tab's UIElement content in a vertical ScrollViewer once. Content
    /// that is already a ScrollViewer, or is not a UIElement, is left as it is, so calling this
    /// again changes nothing.
    /// </summary>
    private void AsegurarScrollExtra()
    {
        foreach (var tabInterna in tabExtraSub.Items.OfType<TabItem>())
        {
            if (tabInterna.Content is ScrollViewer) continue;
            if (tabInterna.Content is not UIElement contenido) continue;
            tabInterna.Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = contenido
            };
        }
    }

    /// <summary>
    /// Each subscription is removed before it is added, so a control that is loaded again after
    /// Unloaded ends up with exactly one handler.
    /// </summary>
    private async void AjustesControl_Loaded(object sender, RoutedEventArgs e)
    {
        Settings.Default.PropertyChanged -= ThemePreferenceChanged;
        Settings.Default.PropertyChanged += ThemePreferenceChanged;

        App.VariantSuggestionsChanged -= App_VariantSuggestionsChanged;
        App.VariantSuggestionsChanged += App_VariantSuggestionsChanged;

        // Ejecutar las comprobaciones independientes de forma simultanea.
        var permDatosArca = _permissionService.HasPermissionAsync("Ajustes.DatosArca");
        var permDatosNoFiscales = _permissionService.HasPermissionAsync("Ajustes.DatosNoFiscales");
        var permImpresora = _permissionService.HasPermissionAsync("Ajustes.Impresora");
        var permClaveApiGemini = _permissionService.HasPermissionAsync("Ajustes.ClaveApiGemini");
        var permBaseDeDatos = _permissionService.HasPermissionAsync("Ajustes.BaseDeDatos");
        var permExtra = _permissionService.HasPermissionAsync("Ajustes.Extra");
        var permRespaldo = _permissionService.HasPermissionAsync("Ajustes.Respaldo");
        var permIntegraciones = _permissionService.HasPermissionAsync("Ajustes.Integraciones");

        await Task.WhenAll(permDatosArca, permDatosNoFiscales,
            permImpresora, permClaveApiGemini, permBaseDeDatos, permExtra, permRespaldo,
            permIntegraciones);

        // Nunca mostrar la ficha fiscal a un usuario sin permiso o en una región no fiscal.
        var puedeVerDatosArca = permDatosArca.Result && !BusinessRegion.IsUruguay;
        // The fiscal tab needs the permission and a non-Uruguay region. The constructor has
        // already collapsed it in Uruguay.
        tabDatosArca.Visibility = puedeVerDatosArca ? Visibility.Visible : Visibility.Collapsed;
        tabDatosNoFiscales.Visibility = permDatosNoFiscales.Result ? Visibility.Visible : Visibility.Collapsed;
        tabPerifericos.Visibility = permImpresora.Result ? Visibility.Visible : Visibility.Collapsed;
        tabClaveApiGemini.Visibility = permClaveApiGemini.Result ? Visibility.Visible : Visibility.Collapsed;
        tabBaseDatos.Visibility = permBaseDeDatos.Result ? Visibility.Visible : Visibility.Collapsed;
        tabExtra.Visibility = permExtra.Result ? Visibility.Visible : Visibility.Collapsed;
        tabIntegraciones.Visibility = permIntegraciones.Result ? Visibility.Visible : Visibility.Collapsed;
        // Backup is offered only with the permission, not on a MySql install whose role is
        // anything other than Host, and not in cloud mode on an engine other than SQLite. For
        // example, SQLite in cloud mode keeps the tab, while MySql Host in cloud mode loses it.
        var puedeVerRespaldo = permRespaldo.Result
            && !(Settings.Default.DbEngine == "MySql" && Settings.Default.DbRole != "Host")
            && !(!string.Equals(Settings.Default.DbEngine, "SQLite", StringComparison.OrdinalIgnoreCase)
                 && string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase));
        if (!puedeVerRespaldo)
        {
            // The tab is removed from Items rather than collapsed, so the search, the compact
            // combo and every Contains check treat it as absent. Nothing in this control adds it
            // back.
            tabControl.Items.Remove(tabRespaldo);
        }
        else
        {
            tabRespaldo.Visibility = Visibility.Visible;
            // El control de copias se crea recién cuando el usuario selecciona esta pestaña.
        }

        AppLog.Info("Ajustes", "CargarPestanas", "Se cargaron las pestanas de ajustes.", "OK", extra: new Dictionary<string, string>
        {
            { "Perifericos", tabPerifericos.Visibility == Visibility.Visible ? "Visible" : "Oculto" },
            { "Respaldo", tabControl.Items.Contains(tabRespaldo) ? "Visible" : "Oculto" },
            { "BaseDatos", tabBaseDatos.Visibility == Visibility.Visible ? "Visible" : "Oculto" }
        });

        // Evita que el TabControl quede en una pestaña sin permiso visible.
        if (tabControl.SelectedItem is TabItem selected && selected.Visibility != Visibility.Visible)
        {
            // If the tab selected at startup became hidden, the selection moves to the first
            // visible tab. If no tab is visible, the selection is left unchanged.
            var firstVisible = tabControl.Items.OfType<TabItem>()
                .FirstOrDefault(t => t.Visibility == Visibility.Visible);
            if (firstVisible is not null)
                tabControl.SelectedItem = firstVisible;
        }

        // Fire-and-forget: the tolerance load handles its own errors, and the steps below do not
        // wait for it.
        _ = CargarToleranciaDiferenciaAsync();
        // Now that the control is loaded, the content of the selected tab can be built.
        EnsureSelectedTabContent();
        // Carries out a cloud wizard request that arrived before Loaded, once only.
        if (_abrirAsistenteNubeAlCargar)
        {
            _abrirAsistenteNubeAlCargar = false;
            AbrirAsistenteNube();
        }
        // This order matters. The search and the combo must see the final tab visibility, and the
        // layout pass must come before the header width is measured. The database read for variant
        // suggestions runs last.
        UpdateSettingsSearch();
        SyncThemeChoice();
        RefreshSettingsSectionOptions();
        if (tabControl.ActualWidth > 0) tabControl.UpdateLayout();
        UpdateSettingsNavigationLayout();
        await EnsureVariantSuggestionsInitializedAsync();
    }

    /// <summary>
    /// Only the theme and text-size settings matter here. When the change is raised off the UI
    /// thread, the combo update is sent to the Dispatcher.
    /// </summary>
    private void ThemePreferenceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not ("Tema" or "TamanoTexto"))
            return;

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(SyncThemeChoice);
            return;
        }

        SyncThemeChoice();
    }

    /// <summary>
    /// Points both combos at the saved values under the loading guard, so their change handlers do
    /// not apply or save anything. When no item's Tag matches, the combo is left with no selection.
    /// </summary>
    private void SyncThemeChoice()
    {
        _loadingThemeChoice = true;
        try
        {
            var currentTheme = (Application.Current as App)?.ObtenerTemaGuardado();
            ThemeChoice.SelectedItem = ThemeChoice.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(item => Equals(item.Tag, currentTheme));
            // The stored size is normalized first so it compares equal to the items' Tag keys.
            var currentSize = UiZoom.NormalizeKey(Settings.Default.TamanoTexto);
            TextSizeChoice.SelectedItem = TextSizeChoice.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(item => Equals(item.Tag, currentSize));
        }
        finally
        {
            _loadingThemeChoice = false;
        }
    }

    /// <summary>
    /// Removes the same handlers that Loaded added.
    /// </summary>
    private void AjustesControl_Unloaded(object sender, RoutedEventArgs e)
    {
        Settings.Default.PropertyChanged -= ThemePreferenceChanged;
        App.VariantSuggestionsChanged -= App_VariantSuggestionsChanged;
    }

    /// <summary>
    /// Ignored while the control is unloaded. The refresh always runs on the UI thread because it
    /// changes collections bound to the UI.
    /// </summary>
    private void App_VariantSuggestionsChanged()
    {
        if (!IsLoaded) return;
        if (Dispatcher.CheckAccess())
        {
            _ = EnsureVariantSuggestionsInitializedAsync();
            return;
        }

        _ = Dispatcher.InvokeAsync(EnsureVariantSuggestionsInitializedAsync);
    }

    /// <summary>
    /// Loads the suggestions stored for the current mode, apparel or generic, replacing the current
    /// lists.
    /// </summary>
    private void CargarSugerenciasVariantes()
    {
        var isApparelMode = VariantModeHelper.IsApparelMode();
        ReemplazarItems(TallesSugeridos, VariantSuggestionSettingsHelper.LoadTalles(isApparelMode));
        ReemplazarItems(ColoresSugeridos, VariantSuggestionSettingsHelper.LoadColores(isApparelMode));
    }

    private void CargarMetodosPago()
    {
        // Replaces the bound list with what the payment-methods helper loads.
        ReemplazarItems(MetodosPagoPersonalizados, PaymentMethodsSettingsHelper.LoadPaymentMethods(true));
    }

    /// <summary>
    /// Clears and then adds items one by one, keeping the same collection instance so the bindings
    /// stay attached.
    /// </summary>
    private static void ReemplazarItems(ObservableCollection<string> destino, IEnumerable<string> origen)
    {
        destino.Clear();
        foreach (var item in origen)
            destino.Add(item);
    }

    /// <summary>
    /// Appends each normalized source value that is not already in the list, ignoring case, and
    /// keeps the existing order. Blank values are skipped. Returns true only if something was
    /// added; for example, a value that normalizes to "rojo" is skipped when "Rojo" is already
    /// listed.
    /// </summary>
    private static bool AgregarItemsFaltantes(
        ObservableCollection<string> destino,
        IEnumerable<string> origen,
        bool isAttribute1)
    {
        var huboCambios = false;
        foreach (var raw in origen)
        {
            if (!TryNormalizeSuggestion(raw, isAttribute1, out var normalized))
                continue;

            if (!destino.Any(existing => string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                destino.Add(normalized);
                huboCambios = true;
            }
        }

        return huboCambios;
    }

    /// <summary>
    /// Normalizes each value for its attribute, drops blanks, removes duplicates ignoring case
    /// (Distinct keeps the first one seen), and sorts with the current culture ignoring case.
    /// </summary>
    private static List<string> BuildVariantSuggestionValues(IEnumerable<string> values, bool isAttribute1)
    {
        return values
            .Select(value => isAttribute1
                ? VariantValueNormalizer.NormalizeAttribute1(value)
                : VariantValueNormalizer.NormalizeAttribute2(value))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Saves both lists for the current mode. A failure is logged and shown, and the in-memory
    /// lists stay as edited.
    /// </summary>
    private void GuardarSugerenciasVariantes()
    {
        try
        {
            var isApparelMode = VariantModeHelper.IsApparelMode();
            VariantSuggestionSettingsHelper.SaveTalles(TallesSugeridos, isApparelMode);
            VariantSuggestionSettingsHelper.SaveColores(ColoresSugeridos, isApparelMode);
        }
        catch (Exception ex)
        {
            AppLog.Error("Ajustes", "GuardarTallesColores", "Error al guardar talles o colores personalizados.", ex);
            CustomMessageBox.Show(
                "No se pudieron guardar los talles y colores personalizados. Intenta nuevamente.",
                "Modo indumentaria",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// After saving, the list is reloaded from the helper so the screen shows what was stored.
    /// </summary>
    private void GuardarMetodosPago()
    {
        try
        {
            PaymentMethodsSettingsHelper.SavePaymentMethods(MetodosPagoPersonalizados);
            CargarMetodosPago();
        }
        catch (Exception ex)
        {
            AppLog.Error("Ajustes", "GuardarMetodosPago", "Error al guardar los métodos de pago personalizados.", ex);
            CustomMessageBox.Show(
                "No se pudieron guardar los métodos de pago. Intenta nuevamente.",
                "Métodos de pago",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Adds to the suggestion lists any distinct variant values already used in stock, and saves
    /// only if something was added. It is skipped when variants are off, when there is no real
    /// database, or while another run is waiting on its read.
    /// </summary>
    private async Task EnsureVariantSuggestionsInitializedAsync()
    {
        if (!VariantModeHelper.AreVariantsEnabled() || _dbHelper is NullDatabaseHelper)
            return;

        if (_variantSuggestionsRefreshInProgress)
            return;

        // The flag is set before the first await, so a call that arrives while the read is pending
        // returns at the check above.
        _variantSuggestionsRefreshInProgress = true;
        try
        {
            // Read the small DISTINCT filter lists directly, instead of paging through
            // every row of Productos just to extract the already-distinct
            // Variante1/Variante2 values.
            var options = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.GetStockFilterOptionsAsync(true, ct),
                "AjustesControl.FiltrosStock");

            // The filter options are read as strings and pass through the same normalization as
            // values typed by hand, so they merge into the lists without duplicates that differ
            // only by case.
            var talles = BuildVariantSuggestionValues(options.Variantes1.Cast<string>(), isAttribute1: true);
            var colores = BuildVariantSuggestionValues(options.Variantes2.Cast<string>(), isAttribute1: false);

            var huboCambios = AgregarItemsFaltantes(TallesSugeridos, talles, isAttribute1: true);
            huboCambios |= AgregarItemsFaltantes(ColoresSugeridos, colores, isAttribute1: false);

            if (huboCambios)
                GuardarSugerenciasVariantes();
        }
        catch (Exception ex)
        {
            // Errors only produce a warning with the exception message, and the lists keep
            // whatever they held before.
            AppLog.Advertencia("Ajustes", "ReconstruirSugerenciasVariantes", "No se pudieron reconstruir automaticamente las sugerencias de variantes desde productos.", "FALLA", extra: new Dictionary<string, string> { { "Detalle", ex.Message } });
        }
        finally
        {
            _variantSuggestionsRefreshInProgress = false;
        }
    }

    /// <summary>
    /// Normalizes by attribute and turns a null result into an empty string. Returns true only when
    /// something non-blank is left.
    /// </summary>
    private static bool TryNormalizeSuggestion(string? raw, bool isAttribute1, out string value)
    {
        value = isAttribute1
            ? VariantValueNormalizer.NormalizeAttribute1(raw) ?? string.Empty
            : VariantValueNormalizer.NormalizeAttribute2(raw) ?? string.Empty;

        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Invalid input returns before the box is cleared, so the user can correct it. A duplicate
    /// (ignoring case) is not saved again, but the box is still cleared.
    /// </summary>
    private void BtnAgregarTalle_Click(object sender, RoutedEventArgs e)
    {
        if (!TryNormalizeSuggestion(TxtNuevoTalle.Text, isAttribute1: true, out var talle))
            return;

        if (!TallesSugeridos.Any(item => string.Equals(item, talle, StringComparison.OrdinalIgnoreCase)))
        {
            TallesSugeridos.Add(talle);
            GuardarSugerenciasVariantes();
        }

        TxtNuevoTalle.Clear();
        TxtNuevoTalle.Focus();
    }

    /// <summary>
    /// Same flow as adding a size, with the second-attribute normalization written out here.
    /// </summary>
    private void BtnAgregarColor_Click(object sender, RoutedEventArgs e)
    {
        var color = VariantValueNormalizer.NormalizeAttribute2(TxtNuevoColor.Text) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(color))
            return;

        if (!ColoresSugeridos.Any(item => string.Equals(item, color, StringComparison.OrdinalIgnoreCase)))
        {
            ColoresSugeridos.Add(color);
            GuardarSugerenciasVariantes();
        }

        TxtNuevoColor.Clear();
        TxtNuevoColor.Focus();
    }

    /// <summary>
    /// The row button's DataContext is the string item itself. Remove deletes the first equal
    /// entry, and the list is saved even if nothing matched.
    /// </summary>
    private void BtnEliminarTalle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is string talle)
        {
            TallesSugeridos.Remove(talle);
            GuardarSugerenciasVariantes();
        }
    }

    private void BtnEliminarColor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is string color)
        {
            ColoresSugeridos.Remove(color);
            GuardarSugerenciasVariantes();
        }
    }

    /// <summary>
    /// Moves one step in the given direction. For example, in [S, M, L], moving L by -1 goes from
    /// index 2 to 1 and gives [S, L, M]. At either end, or when the value is missing, it returns
    /// false so the caller does not save.
    /// </summary>
    private static bool TryMoveItem(ObservableCollection<string> items, string value, int direction)
    {
        var currentIndex = items.IndexOf(value);
        if (currentIndex < 0)
            return false;

        var targetIndex = currentIndex + direction;
        if (targetIndex < 0 || targetIndex >= items.Count)
            return false;

        items.Move(currentIndex, targetIndex);
        return true;
    }

    /// <summary>
    /// This handler and the other move handlers below save only when TryMoveItem actually moved
    /// something.
    /// </summary>
    private void BtnSubirTalle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is string talle && TryMoveItem(TallesSugeridos, talle, -1))
            GuardarSugerenciasVariantes();
    }

    private void BtnBajarTalle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is string talle && TryMoveItem(TallesSugeridos, talle, 1))
            GuardarSugerenciasVariantes();
    }

    private void BtnSubirColor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is string color && TryMoveItem(ColoresSugeridos, color, -1))
            GuardarSugerenciasVariantes();
    }

    private void BtnBajarColor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is string color && TryMoveItem(ColoresSugeridos, color, 1))
            GuardarSugerenciasVariantes();
    }

    /// <summary>
    /// Replaces both lists with the defaults for the current mode and saves them at once, without
    /// asking first.
    /// </summary>
    private void BtnRestaurarTallesColores_Click(object sender, RoutedEventArgs e)
    {
        ReemplazarItems(TallesSugeridos, VariantSuggestionSettingsHelper.GetDefaultTallesForCurrentMode());
        ReemplazarItems(ColoresSugeridos, VariantSuggestionSettingsHelper.GetDefaultColoresForCurrentMode());
        GuardarSugerenciasVariantes();
    }

    /// <summary>
    /// Uses the helper's normalization, ignores duplicates (ignoring case) and saves only when a
    /// method was added.
    /// </summary>
    private void BtnAgregarMetodoPago_Click(object sender, RoutedEventArgs e)
    {
        if (!PaymentMethodsSettingsHelper.TryNormalizePaymentMethod(TxtNuevoMetodoPago.Text, out var metodo))
            return;

        if (!MetodosPagoPersonalizados.Any(item => string.Equals(item, metodo, StringComparison.OrdinalIgnoreCase)))
        {
            MetodosPagoPersonalizados.Add(metodo);
            GuardarMetodosPago();
        }

        TxtNuevoMetodoPago.Clear();
        TxtNuevoMetodoPago.Focus();
    }

    /// <summary>
    /// System methods marked as required cannot be removed; the user is told and the list is left
    /// unchanged.
    /// </summary>
    private void BtnEliminarMetodoPago_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not string metodo)
            return;

        if (PaymentMethodsSettingsHelper.IsRequiredPaymentMethod(metodo))
        {
            CustomMessageBox.Show(
                "Este método de pago es parte del sistema y no se puede eliminar.",
                "Métodos de pago",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        MetodosPagoPersonalizados.Remove(metodo);
        GuardarMetodosPago();
    }

    /// <summary>
    /// Renames a custom payment method after several checks: the current and new names must not be
    /// system methods, the input must normalize, and no other entry may already use the name. The
    /// current item is left out of the duplicate check, so changing only the case of the same name
    /// is allowed. A null answer from the prompt means the user cancelled.
    /// </summary>
    private void BtnEditarMetodoPago_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not string metodoActual)
            return;

        if (PaymentMethodsSettingsHelper.IsRequiredPaymentMethod(metodoActual))
        {
            CustomMessageBox.Show(
                "Este método de pago es parte del sistema y no se puede modificar.",
                "Métodos de pago",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var nuevoNombre = InputDialog.Prompt(
            "Editar método de pago",
            "Ingresá el nuevo nombre del método de pago:",
            metodoActual);

        if (nuevoNombre == null)
            return;

        if (!PaymentMethodsSettingsHelper.TryNormalizePaymentMethod(nuevoNombre, out var metodoNuevo))
        {
            CustomMessageBox.Show(
                "Ingresá un nombre válido para el método de pago.",
                "Métodos de pago",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (PaymentMethodsSettingsHelper.IsRequiredPaymentMethod(metodoNuevo))
        {
            CustomMessageBox.Show(
                "Ese nombre está reservado para un método de pago del sistema.",
                "Métodos de pago",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // If the method is no longer in the list, nothing is changed.
        var index = MetodosPagoPersonalizados.IndexOf(metodoActual);
        if (index < 0)
            return;

        if (MetodosPagoPersonalizados.Where((_, i) => i != index)
                .Any(item => string.Equals(item, metodoNuevo, StringComparison.OrdinalIgnoreCase)))
        {
            CustomMessageBox.Show(
                "Ya existe un método de pago con ese nombre.",
                "Métodos de pago",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Replacing through the indexer keeps the item's position in the list.
        MetodosPagoPersonalizados[index] = metodoNuevo;
        GuardarMetodosPago();
    }

    private void BtnSubirMetodoPago_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is string metodo && TryMoveItem(MetodosPagoPersonalizados, metodo, -1))
            GuardarMetodosPago();
    }

    private void BtnBajarMetodoPago_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is string metodo && TryMoveItem(MetodosPagoPersonalizados, metodo, 1))
            GuardarMetodosPago();
    }

    /// <summary>
    /// Restores the default payment methods and saves them at once.
    /// </summary>
    private void BtnRestaurarMetodosPago_Click(object sender, RoutedEventArgs e)
    {
        ReemplazarItems(MetodosPagoPersonalizados, PaymentMethodsSettingsHelper.DefaultPaymentMethods);
        GuardarMetodosPago();
    }

    /// <summary>
    /// Enter adds the typed value, and marking the key handled stops it from going on to parent
    /// elements. The two handlers below work the same way.
    /// </summary>
    private void TxtNuevoMetodoPago_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        BtnAgregarMetodoPago_Click(sender, new RoutedEventArgs());
        e.Handled = true;
    }

    private void TxtNuevoTalle_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        BtnAgregarTalle_Click(sender, new RoutedEventArgs());
        e.Handled = true;
    }

    private void TxtNuevoColor_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        BtnAgregarColor_Click(sender, new RoutedEventArgs());
        e.Handled = true;
    }

    /// <summary>
    /// A null current user counts as not an administrator. The role name is compared ignoring case.
    /// </summary>
    private static bool EsAdministrador()
        => string.Equals(App.CurrentUser?.Role, "Administrador", StringComparison.OrdinalIgnoreCase);

    /// <summary>Carga la tolerancia vigente o la oculta si no corresponde.</summary>
    internal async Task CargarToleranciaDiferenciaAsync()
    {
        // Sólo tiene sentido con la base disponible: si el repositorio es el vacío,
        // no hay nada desde donde leer ni donde guardar el ajuste.
        bool puedeVerla = EsAdministrador() && _dbHelper is not NullDatabaseHelper;
        // The card is hidden for non-administrators or without a real database. The save button
        // stays disabled until a stored value has been loaded, so an unloaded text box cannot be
        // saved over the stored value.
        CajaDiferenciasCard.Visibility = puedeVerla ? Visibility.Visible : Visibility.Collapsed;
        BtnGuardarToleranciaDiferencia.IsEnabled = false;
        if (!puedeVerla) return;

        try
        {
            // La tolerancia se lee de las excepciones de permisos del rol Empleado.
            var permisos = await _dbHelper.GetPermisosExcepcionesParaRolAsync("Empleado");
            // Permission aliases are normalized before the tolerance is parsed from the same
            // dictionary.
            PermissionAliasHelper.NormalizeDictionary(permisos);
            // The value is shown with the "0" format in the invariant culture, so the box holds a
            // whole number with no decimals.
            TxtToleranciaDiferencia.Text = CajaDifferenceSettings.ParseTolerancia(
                permisos).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            BtnGuardarToleranciaDiferencia.IsEnabled = true;
            // Called with no text, so it hides any earlier error.
            MostrarEstadoTolerancia();
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Ajustes", "ToleranciaDiferencia", "No se pudo leer la tolerancia de diferencias de caja.", "FALLA", extra: new Dictionary<string, string> { { "Error", ex.Message } });
            // The save button stays disabled, so a failed read cannot be followed by a save.
            MostrarEstadoTolerancia("No se pudo leer el valor guardado. Volvé a abrir Ajustes para intentar de nuevo.", esError: true);
        }
    }

    /// <summary>
    /// Requires a category to be selected, and checks the Stock permission only at click time. The
    /// catalog then opens as a modal dialog owned by this window and shares the same database
    /// helper.
    /// </summary>
    private async void BtnVerCatalogoRubro_Click(object sender, RoutedEventArgs e)
    {
        if (CmbCatalogoRubro.SelectedItem is not CatalogoRubroInfo rubro) return;

        // El control no se esconde si no tiene el permiso, simplemente no deja usarlo.
        if (!await _permissionService.HasPermissionAsync("Stock"))
        {
            CustomMessageBox.ShowInfo("Tu usuario no tiene permiso para agregar productos a Stock.",
                "Catálogo por rubro");
            return;
        }

        AppLog.Info("Ajustes", "CatalogoRubro", "Se abre el catálogo del rubro.", "OK",
            extra: new Dictionary<string, string> { ["Rubro"] = rubro.Clave });
        var ventana = new CatalogoRubroWindow(rubro, _dbHelper)
        {
            Owner = Window.GetWindow(this)
        };
        ventana.ShowDialog();
    }

    /// <summary>
    /// The IsEnabled check also ignores clicks made while a save is running, because the button is
    /// disabled during the save. Invalid input shows an error and selects the text; the button is
    /// enabled again in finally, whether the save worked or failed.
    /// </summary>
    private async void BtnGuardarToleranciaDiferencia_Click(object sender, RoutedEventArgs e)
    {
        if (!EsAdministrador() || !BtnGuardarToleranciaDiferencia.IsEnabled) return;

        if (!CajaDifferenceSettings.TryParseToleranciaEntrada(TxtToleranciaDiferencia.Text, out var tolerancia))
        {
            MostrarEstadoTolerancia("Ingresá la diferencia a ignorar como un número entero de pesos, de 0 en adelante.", esError: true);
            TxtToleranciaDiferencia.Focus();
            TxtToleranciaDiferencia.SelectAll();
            return;
        }

        BtnGuardarToleranciaDiferencia.IsEnabled = false;
        try
        {
            await new CajaDifferenceSettings(_dbHelper).GuardarToleranciaAsync(tolerancia);
            // Clears the cached permission entry so the next read returns the value just saved.
            _permissionService.InvalidateCache("Ajustes.ToleranciaDiferencia");
            // Shows the saved value rounded down; for example, 150.7 is displayed as "150".
            TxtToleranciaDiferencia.Text = Math.Floor(tolerancia).ToString(
                "0", System.Globalization.CultureInfo.InvariantCulture);
            MostrarEstadoTolerancia("Guardado.");
            AppLog.Info("Ajustes", "ToleranciaDiferencia", "Tolerancia de diferencias de caja actualizada.", "OK",
                extra: new Dictionary<string, string> { ["Tolerancia"] = TxtToleranciaDiferencia.Text });
        }
        catch (Exception ex)
        {
            AppLog.Error("Ajustes", "ToleranciaDiferencia", "No se pudo guardar la tolerancia de diferencias de caja.", ex);
            MostrarEstadoTolerancia("No se pudo guardar. Revisá la conexión e intentá de nuevo.", esError: true);
        }
        finally
        {
            BtnGuardarToleranciaDiferencia.IsEnabled = true;
        }
    }

    /// <summary>
    /// Null or empty text hides the status line. Errors use the danger brush, and otherwise
    /// ClearValue lets the colour come from the style again.
    /// </summary>
    private void MostrarEstadoTolerancia(string? texto = null, bool esError = false)
    {
        TxtToleranciaDiferenciaEstado.Text = texto ?? string.Empty;
        TxtToleranciaDiferenciaEstado.Visibility = string.IsNullOrEmpty(texto) ? Visibility.Collapsed : Visibility.Visible;
        if (esError) TxtToleranciaDiferenciaEstado.SetResourceReference(TextBlock.ForegroundProperty, "AppDangerForegroundBrush");
        else TxtToleranciaDiferenciaEstado.ClearValue(TextBlock.ForegroundProperty);
    }

    /// <summary>
    /// An indeterminate checkbox is saved as false.
    /// </summary>
    private void MostrarMarcaPrirato_Click(object sender, RoutedEventArgs e)
    {
        Settings.Default.MostrarMarcaPriratoEnDocumentos = ChkMostrarMarcaPrirato.IsChecked ?? false;
        UserSettingsSaveHelper.TrySaveFromCaller();
    }

    /// <summary>
    /// Saves the user settings when the legend box loses focus, and reports a failure to the user.
    /// The legend text itself is not assigned in this handler.
    /// </summary>
    private void TxtLeyendaTicketCambio_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            UserSettingsSaveHelper.TrySaveFromCaller();
        }
        catch (Exception ex)
        {
            AppLog.Error("Ajustes", "GuardarLeyendaTicketCambio", "Error al guardar la leyenda del ticket de cambio.", ex);
            CustomMessageBox.Show(
                "No se pudo guardar la leyenda del ticket de cambio. Intente nuevamente.",
                "Ticket de cambio",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Ignored before Loaded. Apparel mode forces variant support on, and turning apparel mode off
    /// also turns variant support off. Then it saves, refreshes the checkbox and labels, reloads
    /// the suggestions for the new mode and fills them in from the database.
    /// </summary>
    private async void ChkModoIndumentaria_OnChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
            return;

        try
        {
            if (Settings.Default.ModoIndumentaria && !Settings.Default.SoporteVariantes)
                Settings.Default.SoporteVariantes = true;
            else if (!Settings.Default.ModoIndumentaria && Settings.Default.SoporteVariantes)
                Settings.Default.SoporteVariantes = false;

            UserSettingsSaveHelper.TrySaveFromCaller();
            RefrescarEstadoSoporteVariantes();
            CargarSugerenciasVariantes();
            await EnsureVariantSuggestionsInitializedAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Ajustes", "GuardarModoIndumentaria", "Error al guardar el modo indumentaria.", ex);
            CustomMessageBox.Show(
                "No se pudo guardar la configuración de modo indumentaria. Intenta nuevamente.",
                "Modo indumentaria",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Variant support cannot be turned off while apparel mode is on; it is set back to true before
    /// saving.
    /// </summary>
    private async void ChkSoporteVariantes_OnChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
            return;

        try
        {
            if (Settings.Default.ModoIndumentaria && !Settings.Default.SoporteVariantes)
                Settings.Default.SoporteVariantes = true;

            UserSettingsSaveHelper.TrySaveFromCaller();
            RefrescarEstadoSoporteVariantes();
            CargarSugerenciasVariantes();
            await EnsureVariantSuggestionsInitializedAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Ajustes", "GuardarSoporteVariantes", "Error al guardar el soporte de variantes.", ex);
            CustomMessageBox.Show(
                "No se pudo guardar la configuración de soporte de variantes. Intenta nuevamente.",
                "Soporte de variantes",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Makes sure apparel mode always implies variant support. The checkbox is then disabled in
    /// apparel mode so it cannot be unchecked.
    /// </summary>
    private void RefrescarEstadoSoporteVariantes()
    {
        if (ChkSoporteVariantes == null) return;
        var isApparel = Settings.Default.ModoIndumentaria;
        if (isApparel && !Settings.Default.SoporteVariantes)
            Settings.Default.SoporteVariantes = true;
        ChkSoporteVariantes.IsChecked = Settings.Default.SoporteVariantes;
        ChkSoporteVariantes.IsEnabled = !isApparel;
        RefrescarTextosGestionVariantes();
    }

    /// <summary>
    /// Switches the suggestion labels between apparel wording and generic variant wording. In
    /// generic mode the restore button is labelled "Limpiar sugerencias".
    /// </summary>
    private void RefrescarTextosGestionVariantes()
    {
        if (TxtTituloSugerenciasVariantes == null || TxtEtiquetaSugerenciasAtributo1 == null
            || TxtEtiquetaSugerenciasAtributo2 == null || TxtDescripcionSugerenciasVariantes == null
            || BtnRestaurarSugerenciasVariantes == null)
            return;

        var isApparel = VariantModeHelper.IsApparelMode();
        TxtTituloSugerenciasVariantes.Text = isApparel ? "Talles y colores sugeridos" : "Valores sugeridos para variantes";
        TxtEtiquetaSugerenciasAtributo1.Text = isApparel ? "Talles" : "Variante 1";
        TxtEtiquetaSugerenciasAtributo2.Text = isApparel ? "Colores" : "Variante 2";
        TxtDescripcionSugerenciasVariantes.Text = isApparel ? "Estos valores se usan al cargar variantes." : "Estos valores se usan como sugerencias para variantes genéricas.";
        BtnRestaurarSugerenciasVariantes.Content = isApparel ? "Restaurar predeterminados" : "Limpiar sugerencias";
    }

    /// <summary>
    /// Ignored before Loaded. Saves the settings and asks the host window to apply the navigation
    /// layout; any exception is discarded.
    /// </summary>
    private void LayoutNavegacion_OnChecked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        try
        {
            UserSettingsSaveHelper.TrySaveFromCaller();
            if (Window.GetWindow(this) is MainWindow owner)
                owner.AplicarLayoutNavegacionPublico();
        }
        catch
        {
        }
    }
}
