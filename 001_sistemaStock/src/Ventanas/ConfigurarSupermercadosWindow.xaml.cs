/*
 * Lets the user choose which markets the app queries, with one layout for Uruguay and another for
 * everywhere else. Outside Uruguay, a SupermarketSelectionState read from settings is the single
 * source of truth: each market becomes one shared SuperOption, placed in every RubroGrupo that
 * lists it, and every toggle is written back into that state. Saving flattens the groups into an
 * ordered key list and stores what the state returns. In Uruguay one group is built from the
 * stored configuration, service capabilities are loaded after the window appears, and the same
 * serialized configuration is saved for both clothing and regular modes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using sistemaStock.Helpers;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class ConfigurarSupermercadosWindow : Window
    {
        public static string ObtenerLogoUri(string marketKey) => MarketLogoCatalog.GetLogoUri(marketKey);

        /// <summary>
        /// Assigned only by LoadRubros, so it stays null in the Uruguay layout. Every SuperOption
        /// toggle and every rubro switch goes through it.
        /// </summary>
        private SupermarketSelectionState _estado;
        /// <summary>
        /// Bound to LstGrupos. The order of markets inside these groups is the order that
        /// BtnGuardar_Click saves.
        /// </summary>
        private readonly ObservableCollection<RubroGrupo> _grupos = new();
        /// <summary>
        /// One option per market key, compared ordinally. A market that belongs to several rubros
        /// is the same object in each group, so toggling it anywhere updates every view.
        /// </summary>
        private readonly Dictionary<string, SuperOption> _opcionesPorKey = new(StringComparer.Ordinal);
        /// <summary>
        /// Kept out of every group and out of the individual list. It is shown in its own panel and
        /// placed first when saving.
        /// </summary>
        private SuperOption _mercadoLibre;
        /// <summary>
        /// Set only in the Uruguay layout. The up/down buttons also use it as their fallback group.
        /// </summary>
        private RubroGrupo _uyGrupo;
        /// <summary>
        /// Stays null until the bridge capabilities finish loading; while null, a "querying" text
        /// is shown.
        /// </summary>
        private UruguayBridgeAvailabilityResult _estadoServicio;
        /// <summary>
        /// Stops overlapping capability loads when LoadBridgeCapabilitiesAsync is called again
        /// before the previous call finishes.
        /// </summary>
        private bool _cargandoCapacidades;

        // Nombres de despliegue conocidos de cada mercado.
        private static readonly Dictionary<string, string> DisplayNames =
            new(StringComparer.Ordinal)
            {
                ["Coto"] = "Coto",
                ["Carrefour"] = "Carrefour",
                ["Masonline"] = "Changomás",
                ["Jumbo"] = "Jumbo",
                ["Vea"] = "Vea",
                ["Disco"] = "Disco",
                ["Easy"] = "Easy",
                ["Blaisten"] = "Blaisten",
                ["Farmacity"] = "Farmacity",
                ["Norauto"] = "Norauto",
                ["Fravega"] = "Frávega",
                ["Dia"] = "Día",
                ["LaAnonima"] = "La Anónima",
                ["MercadoLibre"] = "Mercado Libre",
                ["Sportline"] = "Sportline",
                ["Coppel"] = "Coppel",
                ["SoloDeportes"] = "Solo Deportes",
                ["Todo"] = "Supermercados Todo",
                ["Pigmento"] = "Perfumerías Pigmento",
                ["GetTheLook"] = "Get The Look",
                ["Juleriaque"] = "Juleriaque",
                ["Rouge"] = "Perfumerías Rouge",
                ["Puppis"] = "Puppis",
                ["Maximus"] = "Maximus Gaming",
                ["Cetrogar"] = "Cetrogar",
                ["OnCity"] = "On City",
                ["Naldo"] = "Naldo",
                ["Cebra"] = "Cebra",
                ["ElMundoDelJuguete"] = "El Mundo del Juguete",
                ["Colorshop"] = "Colorshop",
                ["Prestigio"] = "Prestigio",
                ["SBS"] = "SBS Librerías",
                ["Venex"] = "Venex",
                ["Bulonfer"] = "Bulonfer",
                ["Vital"] = "Vital",
                ["Buscalibre"] = "Buscalibre",
                ["Cuspide"] = "Cúspide",
                ["ElNuevoPalacio"] = "El Nuevo Palacio",
            };

        /// <summary>
        /// One market row; only IsEnabled can change after construction and raise PropertyChanged.
        /// </summary>
        private sealed class SuperOption : INotifyPropertyChanged
        {
            private bool _isEnabled;

            public string Key { get; }
            public string Nombre { get; }
            public string Rubro { get; }
            public string LogoUri { get; }
            public string Descripcion { get; }
            public bool Disponible { get; }
            public bool IsEnabled
            {
                get => _isEnabled;
                set
                {
                    // A repeated value raises no event, so no needless write reaches the selection
                    // state through the handler added in CrearOpcion.
                    if (_isEnabled == value)
                        return;
                    _isEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public SuperOption(
                string key,
                string nombre,
                string rubro,
                bool enabled,
                string descripcion = null,
                bool disponible = true)
            {
                Key = key;
                Nombre = nombre;
                Rubro = rubro;
                // Set before any handler is attached, so construction never notifies anyone.
                IsEnabled = enabled;
                LogoUri = MarketLogoCatalog.GetLogoUri(key);
                // When no description is passed, RubrosHelper decides the text: barcode (EAN)
                // search or site-internal code search.
                Descripcion = descripcion ?? (RubrosHelper.BuscaPorEan(key)
                    ? "Busca por código de barras (EAN)."
                    : "Busca por código interno / SKU del sitio.");
                Disponible = disponible;
            }
        }

        /// <summary>
        /// A switchable rubro holding its markets, with counts and a status text that track the
        /// markets' IsEnabled changes.
        /// </summary>
        private sealed class RubroGrupo : INotifyPropertyChanged
        {
            private bool _isChecked;

            public string Key { get; }
            public string Nombre { get; }
            public string Descripcion { get; }
            public bool EsOtro { get; }
            public bool IsExpanded { get; set; }
            public ObservableCollection<SuperOption> Mercados { get; } = new();
            public bool TieneMercados => Mercados.Count > 0;
            /// <summary>
            /// Recounted on every read. A shared option enabled through another rubro also counts
            /// here.
            /// </summary>
            public int MercadosActivos => Mercados.Count(m => m.IsEnabled);
            /// <summary>
            /// For an active group with 5 markets, 3 of them enabled, this gives "3 de 5
            /// supermercados activos". An inactive group with 2 enabled gives "2 activos
            /// globalmente", and with 0 enabled it gives "Rubro no seleccionado". The "Otro" group
            /// ignores the counts.
            /// </summary>
            public string EstadoMercados => EsOtro
                ? IsActive ? "Sin filtro por rubro" : "Rubro no seleccionado"
                : IsActive ? $"{MercadosActivos} de {Mercados.Count} supermercados activos"
                           : MercadosActivos > 0
                               ? $"{MercadosActivos} activos globalmente"
                               : "Rubro no seleccionado";

            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    // The setter announces the change under the names IsActive and EstadoMercados,
                    // because the status text depends on it.
                    if (_isChecked == value) return;
                    _isChecked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EstadoMercados)));
                }
            }

            /// <summary>
            /// An alias for IsChecked; reading and writing it behaves exactly like IsChecked.
            /// </summary>
            public bool IsActive
            {
                get => IsChecked;
                set => IsChecked = value;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public RubroGrupo(string key, string nombre, string descripcion, bool esOtro, bool isChecked, bool isExpanded)
            {
                Key = key;
                Nombre = nombre;
                Descripcion = descripcion;
                EsOtro = esOtro;
                IsChecked = isChecked;
                IsExpanded = isExpanded;
            }

            /// <summary>
            /// Every group that receives a shared option attaches its own handler, so each group
            /// refreshes its counts when that option changes. The handlers are never removed.
            /// </summary>
            public void AgregarMercado(SuperOption mercado)
            {
                mercado.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(SuperOption.IsEnabled))
                    {
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MercadosActivos)));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EstadoMercados)));
                    }
                };
                Mercados.Add(mercado);
            }
        }

        public ConfigurarSupermercadosWindow()
        {
            InitializeComponent();
            // The Uruguay branch returns early, so _grupos, the Argentine lists and _estado are
            // never filled. Capabilities are loaded on Loaded, once the controls exist, and
            // ConfigureAwait(true) keeps the continuation on the UI thread.
            if (BusinessRegion.IsUruguay)
            {
                LoadUyMarkets();
                Loaded += async (_, _) => await LoadBridgeCapabilitiesAsync().ConfigureAwait(true);
                return;
            }
            LoadRubros();
            LstGrupos.ItemsSource = _grupos;
            // This is a snapshot sorted by name. It shares option objects with the groups, so
            // toggles stay in sync, but moves made inside a group don't change this list.
            LstIndividual.ItemsSource = _opcionesPorKey.Values
                .Where(o => o.Key != "MercadoLibre")
                .OrderBy(o => o.Nombre)
                .ToList();
            PanelMercadoLibre.DataContext = _mercadoLibre;
        }

        /// <summary>
        /// Each call builds a new group and rebinds the lists, so LoadBridgeCapabilitiesAsync can
        /// call it again to refresh availability. Only the stored non-clothing configuration is
        /// read, because GuardarUy writes the same value to both.
        /// </summary>
        private void LoadUyMarkets()
        {
            PanelUy.Visibility = Visibility.Visible;
            PanelArNota.Visibility = Visibility.Collapsed;
            PanelMercadoLibre.Visibility = Visibility.Collapsed;
            PanelArMercados.Visibility = Visibility.Collapsed;
            TxtSubtituloConfig.Text = "Activá los comercios que quieras consultar";
            var stored = SupermarketSettingsHelper.ReadStoredConfiguration(esIndumentaria: false);
            var parsed = SupermarketSettingsHelper.Parse(stored, esIndumentaria: false);
            // The single group starts checked and expanded.
            _uyGrupo = new RubroGrupo("Uy", "Disponibles", "Comercios con integración probada del comparador.", false, true, true);
            foreach (var item in parsed.Where(c => SupermarketSettingsHelper.IsUyMarket(c.Item1)))
            {
                var market = item.Item1;
                var enabled = item.Item2;
                var approved = UruguayMarketCatalog.IsApproved(market);
                var requiresService = UruguayMarketCatalog.RequiresService(market);
                // An approved market is available. One that needs the service keeps its stored
                // enabled flag but is shown as unavailable, and anything else is simply
                // unavailable.
                var description = approved
                    ? "Compara por EAN global; el precio se muestra en la moneda que publica el comercio y no se mezcla con códigos internos del sitio."
                    : requiresService
                        ? "Depende del servicio de comercios del comparador y no está disponible por ahora; se conserva tu preferencia guardada."
                        : "No está disponible por ahora.";
                _uyGrupo.AgregarMercado(new SuperOption(market, SupermarketSettingsHelper.GetDisplayName(market), "General", enabled, description, approved));
            }
            LstUyMercados.ItemsSource = _uyGrupo.Mercados;
            LstUyPendientes.ItemsSource = SupermarketSettingsHelper.GetPendingUyMarkets();
            TxtUyModoConfig.Text = Settings.Default.ModoIndumentaria
                ? "El modo Indumentaria y calzado usa los mismos comercios."
                : "Los mismos comercios se usan en todos los modos del negocio.";
            ActualizarAvisoServicioUy();
        }

        /// <summary>
        /// The catalog revision is captured before loading. If the loader changed it, the market
        /// list is rebuilt so availability and descriptions change too; otherwise only the notice
        /// is refreshed. The finally block clears the flag on the cancellation path as well, and a
        /// cancelled load leaves _estadoServicio as it was. Other exceptions are not caught here.
        /// </summary>
        internal async Task LoadBridgeCapabilitiesAsync()
        {
            if (_cargandoCapacidades)
                return;
            _cargandoCapacidades = true;
            var revisionAnterior = UruguayMarketCatalog.ServiceAvailabilityRevision;
            try
            {
                _estadoServicio = await UruguayBridgeCapabilitiesLoader.LoadAsync().ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                _cargandoCapacidades = false;
            }
            if (UruguayMarketCatalog.ServiceAvailabilityRevision != revisionAnterior)
                LoadUyMarkets();
            else
                ActualizarAvisoServicioUy();
        }

        private void ActualizarAvisoServicioUy()
        {
            // A null or whitespace status text from BuildStatusText hides the notice instead of
            // showing an empty line.
            var texto = _estadoServicio == null ? "Consultando comercios del servicio..." : UruguayBridgeCapabilitiesLoader.BuildStatusText(_estadoServicio);
            TxtUyServicio.Text = texto ?? string.Empty;
            TxtUyServicio.Visibility = string.IsNullOrWhiteSpace(texto) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// _estado must be assigned first, because CrearOpcion reads it to set each option's
        /// initial state.
        /// </summary>
        private void LoadRubros()
        {
            _estado = SupermarketSelectionState.Load(
                Settings.Default.RubrosNegocio,
                Settings.Default.SupermarketsOrder,
                Settings.Default.SupermarketsOrderIndumentaria);
            _mercadoLibre = CrearOpcion("MercadoLibre", "Transversal");
            var rubros = RubrosHelper.GetRubros();
            foreach (var r in rubros)
            {
                var esOtro = RubrosHelper.EsRubroOtro(r.Key);
                var mercadosTexto = esOtro
                    ? "Sin filtro por rubro: se consultan los supermercados que tengas activados."
                    : "Supermercados: " + string.Join(", ", RubrosHelper.GetMercadosDeRubro(r.Key)
                        .Select(GetDisplayName));
                // One active flag drives two things: a group starts expanded exactly when its
                // rubro is active.
                var grupo = new RubroGrupo(r.Key, r.Nombre, mercadosTexto, esOtro, _estado.IsRubroActive(r.Key), _estado.IsRubroActive(r.Key));
                // The "Otro" rubro gets no markets, only the explanatory text.
                if (!esOtro)
                {
                    foreach (var m in RubrosHelper.GetMercadosDeRubro(r.Key)
                        .Where(m => m != "MercadoLibre")
                        .OrderBy(GetDisplayName))
                    {
                        // An existing option is reused. Its Rubro therefore stays the name of the
                        // first rubro that created it.
                        if (!_opcionesPorKey.TryGetValue(m, out var opcion))
                            opcion = CrearOpcion(m, r.Nombre);
                        grupo.AgregarMercado(opcion);
                    }
                }
                _grupos.Add(grupo);
            }
        }

        /// <summary>
        /// The initial enabled flag comes from _estado, and the handler pushes later toggles back
        /// into it. The option is registered under its key, replacing any earlier entry for that
        /// key.
        /// </summary>
        private SuperOption CrearOpcion(string market, string rubro)
        {
            var opcion = new SuperOption(
                market,
                GetDisplayName(market),
                rubro,
                _estado.IsMarketEnabled(market));
            opcion.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(SuperOption.IsEnabled))
                    _estado.SetMarketEnabled(opcion.Key, opcion.IsEnabled);
            };
            _opcionesPorKey[market] = opcion;
            return opcion;
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (BusinessRegion.IsUruguay)
            {
                GuardarUy();
                return;
            }

            // The state decides whether any enabled market sits inside an active rubro; if none
            // does, nothing is saved.
            if (!_estado.HasSearchableMarket)
            {
                CustomMessageBox.Show(
                    "Activá al menos un supermercado dentro de los rubros activos.",
                    "Configurar supermercados",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Distinct keeps the first occurrence, so a market shared by rubros takes its place
            // from the first group that lists it. With A=[Coto, Dia] and B=[Dia, Easy], this gives
            // Coto, Dia, Easy, and the Insert below gives MercadoLibre, Coto, Dia, Easy.
            var orden = _grupos
                .SelectMany(g => g.Mercados)
                .Select(o => o.Key)
                .Distinct()
                .ToList();
            if (_mercadoLibre != null)
                orden.Insert(0, _mercadoLibre.Key); // Mercado Libre: transversal, va primero

            // Save returns three values: the rubros text, the general order and the clothing
            // order. Each is copied into settings before they are persisted.
            var saved = _estado.Save(orden);
            Settings.Default.RubrosNegocio = saved.Item1;
            Settings.Default.RubrosConfigurados = true;
            Settings.Default.SupermarketsOrder = saved.Item2;
            Settings.Default.SupermarketsOrderIndumentaria = saved.Item3;
            UserSettingsSaveHelper.TrySaveFromCaller();
            AppLog.Info("Supermercados", "GuardarConfiguracion", "Configuracion de supermercados guardada.", "OK", null, null, null, null,
                new Dictionary<string, string> { ["Rubros"] = Settings.Default.RubrosNegocio });
            DialogResult = true;
        }

        private void GuardarUy()
        {
            // A null group yields an empty list. The empty list then fails the check below and
            // shows the message.
            var enabled = (_uyGrupo?.Mercados.Where(o => SupermarketSettingsHelper.IsUyMarket(o.Key)) ?? Enumerable.Empty<SuperOption>()).ToList();
            // Only options that are both enabled and available count toward the check. Enabled but
            // unavailable options are still serialized with their flag.
            if (!enabled.Any(o => o.IsEnabled && o.Disponible))
            {
                CustomMessageBox.Show(
                    "Activá al menos un comercio disponible para comparar precios. Los comercios del servicio sin capacidades confirmadas se conservan con su preferencia guardada.",
                    "Configurar supermercados",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            // The order in Mercados, including any up/down moves, is the order that gets
            // serialized.
            var configuration = SupermarketSettingsHelper.Serialize(enabled.Select(o => (o.Key, o.IsEnabled)));
            SupermarketSettingsHelper.StoreConfiguration(false, configuration);
            SupermarketSettingsHelper.StoreConfiguration(true, configuration);
            UserSettingsSaveHelper.TrySaveFromCaller();
            AppLog.Info("Supermercados", "GuardarConfiguracionUy", "Configuracion de mercados de Uruguay guardada.", "OK", null, null, null, null,
                new Dictionary<string, string> { ["Mercados"] = configuration });
            DialogResult = true;
        }

        // El clic del switch del rubro se marca como manejado para que no lo
        // procese el Expander ancestro; solo se pliega/expande el Expander
        // que contiene el switch donde se hizo clic.
        private void RubroSwitch_Click(object sender, RoutedEventArgs e)
        {
            // The event is marked handled before any check, so it never reaches the ancestor
            // Expander, even if the sender is unexpected.
            e.Handled = true;
            if (!(sender is ToggleButton tb) || !(tb.DataContext is RubroGrupo grupo))
                return;
            var nuevo = tb.IsChecked == true;
            // This snapshot is taken before the state changes, so the loop below can find groups
            // that have just been switched off.
            var estadoAnterior = _grupos.Where(g => g.IsActive).ToList();
            _estado.SetRubroActive(grupo.Key, nuevo);
            // Every group is re-read from _estado, not just the clicked one, because the state
            // decides each rubro's resulting activity. Groups that were active and are no longer
            // get collapsed.
            foreach (var item in _grupos)
            {
                var active = _estado.IsRubroActive(item.Key);
                item.IsActive = active;
                if (!active && estadoAnterior.Contains(item))
                    item.IsExpanded = false;
            }
            var expander = FindVisualParent<Expander>(tb);
            if (expander != null)
                expander.IsExpanded = nuevo;
        }

        private void BtnActivarTodos_Click(object sender, RoutedEventArgs e) => CambiarMercadosDelRubro(sender, true);
        private void BtnDesactivarTodos_Click(object sender, RoutedEventArgs e) => CambiarMercadosDelRubro(sender, false);

        /// <summary>
        /// The state applies the bulk change. Each option is then re-read from it, and because
        /// options are shared, the counts of other groups holding the same market refresh too.
        /// </summary>
        private void CambiarMercadosDelRubro(object sender, bool habilitar)
        {
            if ((sender as FrameworkElement)?.DataContext is not RubroGrupo grupo)
                return;
            _estado.SetRubroMarkets(grupo.Key, habilitar);
            foreach (var mercado in grupo.Mercados)
                mercado.IsEnabled = _estado.IsMarketEnabled(mercado.Key);
        }

        private void ChkAgrupar_Changed(object sender, RoutedEventArgs e)
        {
            if (BusinessRegion.IsUruguay)
                return;
            // The named lists are checked because this handler can run before they are assigned.
            if (LstGrupos == null || LstIndividual == null)
                return;
            var agrupar = chkAgrupar.IsChecked == true;
            LstGrupos.Visibility = agrupar ? Visibility.Visible : Visibility.Collapsed;
            LstIndividual.Visibility = agrupar ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The group comes from the nearest Expander's DataContext, or else from _uyGrupo. When
        /// neither yields a group, nothing moves.
        /// </summary>
        private void BtnUpRow_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SuperOption opt)
                return;
            var grupo = (FindVisualParent<Expander>(sender as DependencyObject)?.DataContext as RubroGrupo) ?? _uyGrupo;
            if (grupo != null)
                MoveOption(grupo, opt, -1);
        }

        private void BtnDownRow_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SuperOption opt)
                return;
            var grupo = (FindVisualParent<Expander>(sender as DependencyObject)?.DataContext as RubroGrupo) ?? _uyGrupo;
            if (grupo != null)
                MoveOption(grupo, opt, 1);
        }

        /// <summary>
        /// With 3 markets, moving index 0 up gives target -1, which is ignored. Moving index 1 down
        /// gives target 2, which is applied. An option that isn't in the group has index -1 and is
        /// ignored, and only a real move is logged.
        /// </summary>
        private void MoveOption(RubroGrupo grupo, SuperOption opt, int offset)
        {
            var idx = grupo.Mercados.IndexOf(opt);
            var target = idx + offset;
            if (idx < 0 || target < 0 || target >= grupo.Mercados.Count)
                return;
            grupo.Mercados.Move(idx, target);
            AppLog.Info("Supermercados", "Reordenar", "Supermercado reordenado.", "OK", null, null, null, null,
                new Dictionary<string, string> { ["Supermercado"] = opt.Nombre });
        }

        /// <summary>
        /// The search starts at the child itself, so the child is returned if it is already of type
        /// T. Otherwise it walks up the visual tree and returns null at the root.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T result)
                    return result;
                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        /// <summary>
        /// Display names come from SupermarketSettingsHelper; the local DisplayNames table is not
        /// consulted here.
        /// </summary>
        private static string GetDisplayName(string key) => SupermarketSettingsHelper.GetDisplayName(key);
    }
}
