/*
 * Drives a modal first-run wizard of eight panels, or, in appearance-only mode, a short tour
 * limited to theme, navigation layout and text size. MostrarPaso is the single place that switches
 * panels: it skips the supermarket step for Uruguay and the recovery email step for
 * non-administrators, and it recomputes the "Paso N de M" counter. Theme, layout and size picks
 * are applied and stored as soon as they are clicked. Rubro, supermarket, business, printer and
 * backup choices stay in controls and fields until GuardarTodo writes them all when the user
 * presses Finalizar. The email step runs a one-time code round trip through the database helper
 * and a mail sender, with a shared in-flight counter deciding which buttons work. If the final
 * settings save fails, every touched setting is rolled back in memory and the window stays open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using Settings = sistemaStock.Properties.Settings;

namespace sistemaStock.Ventanas
{
    public partial class OnboardingWindow : Window
    {
        // ─────────────────────────────────────────────────────────────────────
        //  Estado
        // ─────────────────────────────────────────────────────────────────────
        private const int PasoBienvenidaIdx = 0;
        /// <summary>
        /// Indices match the panel order that MostrarPaso toggles and the order BtnSiguiente_Click
        /// walks by adding one, so inserting a step means renumbering every later index and
        /// TotalPasos.
        /// </summary>
        private const int PasoAspectoIdx = 1;
        private const int PasoRubroIdx = 2;
        private const int PasoSupermercadosIdx = 3;
        private const int PasoNegocioIdx = 4;
        private const int PasoRespaldoIdx = 5;
        private const int PasoEmailIdx = 6;
        private const int PasoResumenIdx = 7;
        /// <summary>
        /// Count of all panels before any skipping; MostrarPaso subtracts one for Uruguay and one
        /// for non-administrators to get the total shown to the user.
        /// </summary>
        private const int TotalPasos = 8;

        /// <summary>
        /// True while the user has chosen to set the recovery email later; it hides the email form
        /// and changes the summary text, and a successful verification clears it.
        /// </summary>
        private bool _emailOmitido;
        /// <summary>
        /// Ensures the printer query starts at most once on its own, on the first visit to the
        /// business step; later lookups come only from the refresh button.
        /// </summary>
        private bool _impresorasSolicitadas;
        /// <summary>
        /// Raised while AplicarImpresoras rebuilds the combo box, so the SelectionChanged events
        /// caused by clearing and refilling it are not taken as a user choice.
        /// </summary>
        private bool _poblandoImpresora;
        /// <summary>
        /// Becomes true on the first real user selection in the printer combo box; from then on
        /// refreshes keep that pick and GuardarTodo is allowed to save it.
        /// </summary>
        private bool _impresoraElegidaPorUsuario;
        /// <summary>
        /// Number of send, resend or confirm operations still awaiting the database or mail
        /// service; while above zero the email controls and the skip button are disabled.
        /// </summary>
        private int _operacionesEmailEnCurso;

        // 0: Bienvenida | 1: Aspecto | 2: Rubro del negocio | 3: Supermercados | 4: Tu negocio | 5: Copias de seguridad | 6: Email de recuperación | 7: Resumen y finalizar
        internal bool CargarImpresorasAlMostrarPaso { get; set; } = true;
        /// <summary>
        /// Index of the panel on screen; MostrarPaso reads its old value to tell whether the user
        /// is moving forward or back before overwriting it.
        /// </summary>
        private int _pasoActual = 0;

        // Datos del onboarding
        private bool _esAdmin;
        /// <summary>
        /// When true the window is the short redesign tour: it opens on the appearance step,
        /// Siguiente closes it, and OnClosing records the tour as seen.
        /// </summary>
        private readonly bool _appearanceOnly;
        /// <summary>
        /// Filled only for Argentina and shared by the three supermarket lists, so toggling an item
        /// in any list changes the same MarketOption that GuardarTodo serializes.
        /// </summary>
        private readonly List<MarketOption> _mercados = new();
        /// <summary>
        /// Card lists for the appearance step; each item's Seleccionado flag is what the cards
        /// display, what the summary shows and what GuardarTodo writes.
        /// </summary>
        private readonly List<TemaOption> _temas = new();
        private readonly List<LayoutOption> _layouts = new();
        private readonly List<TamanoOption> _tamanos = new();
        private string _emailVerificado = string.Empty; // queda vacío si todavía no se verificó o el usuario omite
        private string _emailDelCodigo = string.Empty; // correo exacto al que se envió el último código

        // ─────────────────────────────────────────────────────────────────────
        //  Constructor
        // ─────────────────────────────────────────────────────────────────────

        public OnboardingWindow() : this(false)
        {
        }

        public OnboardingWindow(bool appearanceOnly)
        {
            _appearanceOnly = appearanceOnly;
            InitializeComponent();
            WindowFrameBehavior.Apply(this);
            WindowStyle = WindowStyle.None;
            // The role comparison trims and ignores case, so " administrador " counts as admin; a
            // null user or role yields false and hides the email step.
            _esAdmin = string.Equals(App.CurrentUser?.Role?.Trim(), "Administrador", StringComparison.OrdinalIgnoreCase);
            // Supermarkets and the business name are only needed by the full wizard, so the
            // appearance-only tour skips loading them.
            if (!appearanceOnly)
            {
                CargarMercadosIniciales();
                CargarNombreNegocio();
            }
            CargarTemas();
            CargarLayouts();
            CargarTamanos();
            // Order matters here: the option lists must exist before MostrarPaso, and the
            // appearance-only texts are set afterwards because MostrarPaso would otherwise
            // overwrite them with the step counter and the Siguiente caption.
            MostrarPaso(appearanceOnly ? PasoAspectoIdx : PasoBienvenidaIdx);
            if (appearanceOnly)
            {
                Title = "Personalizá el nuevo PRIRATO";
                TxtBienvenidaTitulo.Text = "PRIRATO tiene un nuevo diseño";
                TxtPasoDescripcion.Text = "Elegí tu tema, cómo preferís navegar y el tamaño del texto. Conservamos tu selección actual.";
                BtnAnterior.Visibility = Visibility.Collapsed;
                BtnSiguiente.Content = "Continuar";
            }
        }

        /// <summary>
        /// Read by the caller after the dialog closes to know that the user asked, from the welcome
        /// panel, to add this PC to the cloud.
        /// </summary>
        public bool AbrirAsistenteNube { get; private set; }

        private void BtnSumarPcNube_Click(object sender, RoutedEventArgs e)
        {
            AbrirAsistenteNube = true;
            AppLog.Info("Onboarding", "SumarPcNube", "El usuario eligió sumar esta PC a PRIRATO Nube desde la bienvenida.");
            // Setting DialogResult on a window shown with ShowDialog closes it; false reports the
            // wizard as not finished, and GuardarTodo does not run on this path.
            DialogResult = false;
        }

        /// <summary>
        /// Only the appearance-only tour is marked as completed here; the full wizard records
        /// completion inside GuardarTodo.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            if (e.Cancel || !_appearanceOnly)
                return;

            // If saving fails the flag is put back, so memory does not hold a completion that was
            // never written to disk.
            bool anterior = Settings.Default.Design155WelcomeCompleted;
            Settings.Default.Design155WelcomeCompleted = true;
            if (!UserSettingsSaveHelper.TrySaveFromCaller())
                Settings.Default.Design155WelcomeCompleted = anterior;
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Paso 2 · Aspecto
        // ─────────────────────────────────────────────────────────────────────

        private void CargarTemas()
        {
            // The saved theme id is split into a color key and a light or dark mode; these two
            // decide which card starts selected.
            string temaActual = ((App)Application.Current).ObtenerTemaGuardado();
            string colorActual = App.ObtenerColorDeTema(temaActual);
            bool modoOscuroActual = App.ObtenerModoDeTema(temaActual) == "Oscuro";

            // The plain light theme has no color key, so it is selected only when the saved theme
            // is light with an empty color; if no card matches, none is selected and the summary
            // falls back to this card's name.
            _temas.Add(new TemaOption
            {
                TemaId = "Claro",
                Nombre = "Claro · Celeste",
                Descripcion = "La apariencia clara actual, ideal para ambientes iluminados.",
                ChipBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DDEAF6")),
                Seleccionado = !modoOscuroActual && string.IsNullOrEmpty(colorActual)
            });

            (string key, string nombre, string descripcion, string hex)[] opcionesClaras =
            {
                ("Rojizo", "Claro · Rojizo", "Fondos suaves con acentos rosa viejo.", "#FBEDEF"),
                ("Naranja", "Claro · Naranja", "Fondos cálidos con acentos durazno.", "#F9EBDD"),
                ("Verde", "Claro · Verde", "Fondos suaves con acentos salvia.", "#E2F0E7"),
                ("Violeta", "Claro · Violeta", "Fondos suaves con acentos lavanda.", "#ECE7F6"),
                ("Rosa", "Claro · Rosa", "Fondos suaves con acentos rosa.", "#F6E6EF")
            };

            // Light ids take the form Claro-key, e.g. Claro-Verde, which is the form later passed
            // to CambiarTema and GuardarTema.
            foreach (var (key, nombre, descripcion, hex) in opcionesClaras)
            {
                _temas.Add(new TemaOption
                {
                    TemaId = $"Claro-{key}",
                    Nombre = nombre,
                    Descripcion = descripcion,
                    ChipBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                    Seleccionado = !modoOscuroActual && colorActual == key
                });
            }

            (string key, string nombre, string descripcion, string hex)[] opciones =
            {
                ("Azul", "Oscuro · Azul", "Escala azulada (recomendado).", "#1B2740"),
                ("Gris", "Oscuro · Gris clásico", "El modo oscuro tradicional, en grises.", "#2D2D2D"),
                ("Rojizo", "Oscuro · Rojizo", "Tonos bermellón cálidos.", "#342727"),
                ("Naranja", "Oscuro · Naranja", "Tonos ámbar/naranja.", "#342C27"),
                ("Verde", "Oscuro · Verde", "Tonos esmeralda.", "#27342E"),
                ("Violeta", "Oscuro · Violeta", "Tonos violeta profundo.", "#2C2734"),
                ("Rosa", "Oscuro · Rosa", "Tonos rosa/magenta.", "#34272D")
            };

            // Dark ids are Oscuro-key; the light and dark lists share keys such as Rojizo, so the
            // mode check is what tells the two apart.
            foreach (var (key, nombre, descripcion, hex) in opciones)
            {
                _temas.Add(new TemaOption
                {
                    TemaId = $"Oscuro-{key}",
                    Nombre = nombre,
                    Descripcion = descripcion,
                    ChipBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                    Seleccionado = modoOscuroActual && colorActual == key
                });
            }

            PasoAspectoLista.ItemsSource = _temas;
        }

        private void TemaCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Cards are bound to TemaOption items, so the clicked element's DataContext identifies
            // the option; clicks from anything else are ignored.
            if ((sender as FrameworkElement)?.DataContext is not TemaOption opt) return;
            SeleccionarTema(opt);
        }

        private void SeleccionarTema(TemaOption opt)
        {
            App app = (App)Application.Current;
            // The theme is applied and stored immediately, before Finalizar, so closing the wizard
            // later without finishing does not undo it.
            app.CambiarTema(opt.TemaId);
            app.GuardarTema(opt.TemaId);

            // TemaOption raises no change notifications, so the list is refreshed by hand to
            // redraw the selected state.
            foreach (var t in _temas) t.Seleccionado = t == opt;
            PasoAspectoLista.Items.Refresh();
        }

        private void CargarLayouts()
        {
            // Any stored value other than Sidebar, including an empty one, starts the horizontal
            // bar card as selected.
            bool sidebarActual = string.Equals(Settings.Default.LayoutNavegacion, "Sidebar", StringComparison.OrdinalIgnoreCase);
            _layouts.Add(new LayoutOption
            {
                LayoutId = "Barra",
                Nombre = "Barra horizontal",
                Descripcion = "Botones horizontales con iconos, como siempre.",
                Icono = PackIconKind.ViewList,
                Seleccionado = !sidebarActual
            });
            _layouts.Add(new LayoutOption
            {
                LayoutId = "Sidebar",
                Nombre = "Menú lateral",
                Descripcion = "Menú lateral agrupado por sección, más espacio para el contenido.",
                Icono = PackIconKind.ViewDashboard,
                Seleccionado = sidebarActual
            });
            PasoLayoutLista.ItemsSource = _layouts;
        }

        private void LayoutCard_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not LayoutOption opt) return;
            SeleccionarLayout(opt);
        }

        private void AspectoCard_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Space act like a click for keyboard users; one handler serves all three
            // card lists by testing the bound item's type, and the key is marked handled so it
            // triggers nothing else.
            if (e.Key != Key.Enter && e.Key != Key.Space) return;
            if ((sender as FrameworkElement)?.DataContext is TemaOption tema) SeleccionarTema(tema);
            else if ((sender as FrameworkElement)?.DataContext is LayoutOption layout) SeleccionarLayout(layout);
            else if ((sender as FrameworkElement)?.DataContext is TamanoOption tamano) SeleccionarTamano(tamano);
            e.Handled = true;
        }

        private void SeleccionarLayout(LayoutOption opt)
        {
            foreach (var l in _layouts) l.Seleccionado = l == opt;
            // Stored at once, and applied live only when the owner is the main window; with any
            // other owner the change waits until the setting is next read.
            Settings.Default.LayoutNavegacion = opt.LayoutId;
            UserSettingsSaveHelper.TrySaveFromCaller();
            if (Owner is MainWindow principal) principal.AplicarLayoutNavegacionPublico();
            PasoLayoutLista.Items.Refresh();
        }

        private void CargarTamanos()
        {
            string actual = UiZoom.NormalizeKey(Settings.Default.TamanoTexto);
            // Each size becomes a card whose sample font is 15 times its scale, e.g. 1.25 gives
            // 18.75, with the scale shown as a whole percentage, 125 in that case; the Normal size
            // gets fixed text instead.
            _tamanos.AddRange(UiZoom.Sizes.Select(size => new TamanoOption
            {
                TamanoId = size.Key,
                Nombre = size.Label,
                Descripcion = size.Key == "Normal" ? "El tamaño de siempre." : $"{size.Scale:P0} del tamaño normal.",
                MuestraFontSize = 15 * size.Scale,
                Seleccionado = size.Key == actual
            }));
            PasoTamanoLista.ItemsSource = _tamanos;
        }

        private void TamanoCard_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is TamanoOption opt)
                SeleccionarTamano(opt);
        }

        private void SeleccionarTamano(TamanoOption opt)
        {
            foreach (var t in _tamanos) t.Seleccionado = t == opt;
            Settings.Default.TamanoTexto = opt.TamanoId;
            UserSettingsSaveHelper.TrySaveFromCaller();
            // The size is stored first and then applied through UiZoom, so the interface rescales
            // while the wizard is still open.
            UiZoom.ChangeTo(opt.TamanoId);
            PasoTamanoLista.Items.Refresh();
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Navegación entre pasos
        // ─────────────────────────────────────────────────────────────────────

        private void MostrarPaso(int paso)
        {
            // Supermercados no aplica a UY: el paso se omite y la navegación pasa del rubro directo
            // al negocio, respetando la dirección en que el usuario entró al paso.
            if (BusinessRegion.IsUruguay && paso == PasoSupermercadosIdx)
                paso += _pasoActual > PasoSupermercadosIdx ? -1 : 1;
            // El paso del email es solo para administradores: para el resto se omite y la navegación
            // respeta la dirección en que el usuario entró, igual que con Supermercados.
            if (paso == PasoEmailIdx && !_esAdmin)
                paso += _pasoActual > PasoEmailIdx ? -1 : 1;
            // The old index was still in _pasoActual for the direction checks above; e.g. going
            // back from Tu negocio (4) in Uruguay asks for 3, sees 4 greater than 3 and lands on
            // Tu rubro (2).
            _pasoActual = paso;
            PasoBienvenida.Visibility = paso == PasoBienvenidaIdx ? Visibility.Visible : Visibility.Collapsed;
            PasoAspecto.Visibility = paso == PasoAspectoIdx ? Visibility.Visible : Visibility.Collapsed;
            PasoRubro.Visibility = paso == PasoRubroIdx ? Visibility.Visible : Visibility.Collapsed;
            PasoSupermercados.Visibility = paso == PasoSupermercadosIdx ? Visibility.Visible : Visibility.Collapsed;
            PasoNegocio.Visibility = paso == PasoNegocioIdx ? Visibility.Visible : Visibility.Collapsed;
            PasoRespaldo.Visibility = paso == PasoRespaldoIdx ? Visibility.Visible : Visibility.Collapsed;
            PasoEmail.Visibility = paso == PasoEmailIdx ? Visibility.Visible : Visibility.Collapsed;
            PasoResumen.Visibility = paso == PasoResumenIdx ? Visibility.Visible : Visibility.Collapsed;

            // Each skipped step before the current one is taken off its displayed number; e.g. a
            // non-administrator in Uruguay on the summary (index 7) sees "Paso 6 de 6".
            int numeroVisible = _pasoActual + 1;
            if (BusinessRegion.IsUruguay && _pasoActual > PasoSupermercadosIdx) numeroVisible--;
            if (!_esAdmin && _pasoActual > PasoEmailIdx) numeroVisible--;
            int pasosVisibles = TotalPasos - (BusinessRegion.IsUruguay ? 1 : 0) - (_esAdmin ? 0 : 1);
            TxtPasoDescripcion.Text = _pasoActual switch
            {
                PasoBienvenidaIdx => $"Paso {numeroVisible} de {pasosVisibles} · Bienvenida",
                PasoAspectoIdx => $"Paso {numeroVisible} de {pasosVisibles} · Aspecto",
                PasoRubroIdx => $"Paso {numeroVisible} de {pasosVisibles} · Tu rubro",
                PasoSupermercadosIdx => $"Paso {numeroVisible} de {pasosVisibles} · Supermercados",
                PasoNegocioIdx => $"Paso {numeroVisible} de {pasosVisibles} · Tu negocio",
                PasoRespaldoIdx => $"Paso {numeroVisible} de {pasosVisibles} · Copias de seguridad",
                PasoEmailIdx => $"Paso {numeroVisible} de {pasosVisibles} · Email de recuperación",
                _ => $"Paso {numeroVisible} de {pasosVisibles} · Resumen"
            };

            // Previous is disabled only on the welcome panel; the last step relabels Siguiente as
            // Finalizar, which BtnSiguiente_Click treats as the final save.
            BtnAnterior.IsEnabled = paso > PasoBienvenidaIdx;
            BtnSiguiente.Content = paso >= PasoResumenIdx ? "Finalizar" : "Siguiente";

            // Step side effects: printers are queried on the first visit to Tu negocio unless a
            // caller switched that off, the email controls are resynced, and the summary is
            // rebuilt from current choices each time it is shown.
            if (paso == PasoNegocioIdx && CargarImpresorasAlMostrarPaso) AsegurarImpresorasCargadas();
            if (paso == PasoEmailIdx) AplicarEstadoOmisionEmail();
            if (paso == PasoResumenIdx) CompletarResumen();
        }

        private void BtnAnterior_Click(object sender, RoutedEventArgs e)
        {
            // Going back asks for the previous index; MostrarPaso then steps over a hidden step in
            // the backward direction.
            if (_pasoActual > PasoBienvenidaIdx)
                MostrarPaso(_pasoActual - 1);
        }

        private void BtnSiguiente_Click(object sender, RoutedEventArgs e)
        {
            // The appearance-only tour has nothing to validate or save here; closing it lets
            // OnClosing mark it completed.
            if (_appearanceOnly)
            {
                Close();
                return;
            }

            // Validation runs only when leaving the rubro or backup step forward; going back never
            // validates.
            if (_pasoActual == PasoRubroIdx && !ValidarRubro()) return;
            if (_pasoActual == PasoRespaldoIdx && !ValidarRespaldo()) return;

            // On the summary a failed save keeps the window open for a retry; DialogResult becomes
            // true only after everything was written.
            if (_pasoActual >= PasoResumenIdx)
            {
                if (!GuardarTodo()) return;
                DialogResult = true;
                Close();
                return;
            }

            MostrarPaso(_pasoActual + 1);
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Paso 3 · Tu rubro
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Paso de elección obligatoria: no hay opción válida preseleccionada, porque el paso siguiente depende
        /// directamente de este rubro.
        /// </summary>
        private bool ValidarRubro()
        {
            // Only the case with both radios unchecked fails; either choice passes.
            if (RbIndumentaria.IsChecked != true && RbOtroRubro.IsChecked != true)
            {
                CustomMessageBox.ShowInfo(
                    "Elegí una opción para continuar: otros rubros o indumentaria y calzado.",
                    "Rubro del negocio");
                return false;
            }
            return true;
        }

        private bool ElegioIndumentaria => RbIndumentaria.IsChecked == true;

        /// <summary>
        /// Each rubro change reloads the supermarket defaults, so toggles made in the supermarket
        /// step are replaced if the user comes back and switches rubro.
        /// </summary>
        private void RubroRadio_Checked(object sender, RoutedEventArgs e) => PrecargarMercados();

        /// <summary>
        /// Clicking anywhere on a card checks its radio, which in turn fires RubroRadio_Checked.
        /// </summary>
        private void CardOtroRubro_Click(object sender, MouseButtonEventArgs e) =>
            RbOtroRubro.IsChecked = true;

        private void CardIndumentaria_Click(object sender, MouseButtonEventArgs e) =>
            RbIndumentaria.IsChecked = true;

        // ─────────────────────────────────────────────────────────────────────
        //  Paso 4 · Supermercados
        // ─────────────────────────────────────────────────────────────────────

        private void CargarMercadosIniciales()
        {
            // Outside Argentina the list stays empty, so the supermarket panels show nothing and
            // GuardarTodo leaves both stored orders untouched.
            if (!BusinessRegion.IsArgentina) return;

            // Keys are the markets for no rubro plus those for Otro, with duplicates removed and
            // sorted by display name in the current culture.
            foreach (string key in RubrosHelper.GetMercadosParaRubros(null).Concat(RubrosHelper.GetMercadosParaRubros(new[] { "Otro" })).Distinct().OrderBy(MarketDisplayNames.GetDisplayName, StringComparer.CurrentCulture))
            {
                // The starting flag is read from the stored order of the matching group, clothing
                // or general, and is true only if that key is listed there as enabled.
                bool indumentaria = RubrosHelper.EsMercadoIndumentaria(key);
                bool enabled = indumentaria
                    ? SupermarketSettingsHelper.Parse(Settings.Default.SupermarketsOrderIndumentaria, true).Any(o => o.Key == key && o.Enabled)
                    : SupermarketSettingsHelper.Parse(Settings.Default.SupermarketsOrder, false).Any(o => o.Key == key && o.Enabled);
                _mercados.Add(new MarketOption(key, MarketDisplayNames.GetDisplayName(key), indumentaria, enabled));
            }

            // Three views over the same objects: clothing markets, MercadoLibre alone, and every
            // other general market; each list is built once here while its items stay shared.
            LstIndumentaria.ItemsSource = _mercados.Where(m => m.EsIndumentaria).OrderBy(m => m.Nombre, StringComparer.CurrentCulture).ToList();
            LstMercadoLibre.ItemsSource = _mercados.Where(m => string.Equals(m.Key, "MercadoLibre", StringComparison.Ordinal)).ToList();
            LstGenerales.ItemsSource = _mercados.Where(m => !m.EsIndumentaria && !string.Equals(m.Key, "MercadoLibre", StringComparison.Ordinal)).OrderBy(m => m.Nombre, StringComparer.CurrentCulture).ToList();
            // Runs right after loading, so the flags read from settings above are replaced by the
            // defaults for the current rubro choice.
            PrecargarMercados();
        }

        private void PrecargarMercados()
        {
            // With clothing chosen, every clothing market plus MercadoLibre is on and the rest
            // off; otherwise clothing markets are off and a general market is on only if Parse
            // with a null input lists it as enabled.
            bool indumentaria = ElegioIndumentaria;
            var actualesGenerales = SupermarketSettingsHelper.Parse(null, false);
            foreach (var m in _mercados)
            {
                m.IsEnabled = indumentaria
                    ? m.EsIndumentaria || string.Equals(m.Key, "MercadoLibre", StringComparison.Ordinal)
                    : !m.EsIndumentaria && actualesGenerales.Any(o => o.Key == m.Key && o.Enabled);
            }
            OrdenarGruposMercados();
        }

        private void OrdenarGruposMercados()
        {
            // The panel is cleared before re-adding because a WPF element can have only one parent
            // and adding a group already present would throw; the groups for the chosen rubro go
            // first.
            PanelGruposMercados.Children.Clear();
            if (ElegioIndumentaria)
            {
                PanelGruposMercados.Children.Add(GrupoIndumentaria);
                PanelGruposMercados.Children.Add(GrupoMercadoLibre);
                PanelGruposMercados.Children.Add(GrupoGeneral);
            }
            else
            {
                PanelGruposMercados.Children.Add(GrupoGeneral);
                PanelGruposMercados.Children.Add(GrupoMercadoLibre);
                PanelGruposMercados.Children.Add(GrupoIndumentaria);
            }
        }

        private void CargarNombreNegocio()
        {
            TxtNombreNegocio.Text = Settings.Default.BusinessName;
        }

        private void AsegurarImpresorasCargadas()
        {
            // Only the first call starts a query; the task is not awaited here, and its own try
            // and catch handle failures.
            if (_impresorasSolicitadas) return;
            _impresorasSolicitadas = true;
            _ = CargarImpresorasAsync();
        }

        internal async Task CargarImpresorasAsync()
        {
            // The refresh button stays disabled until the query ends, success or not, so it cannot
            // start another lookup meanwhile.
            BtnActualizarImpresoras.IsEnabled = false;
            TxtEstadoImpresora.Text = "Buscando impresoras…";

            try
            {
                var descubrimiento = await PrinterDiscoveryHelper.GetInstalledPrintersAsync();
                AplicarImpresoras(descubrimiento);
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown while filling the list, ends here; only the
                // exception's type name goes to the log.
                TxtEstadoImpresora.Text = "No se pudo consultar la lista de impresoras. Podés reintentar o configurarla más tarde.";
                AppLog.Advertencia("Onboarding", "ConsultarImpresoras", "No se pudo consultar la lista de impresoras.", "FALLA",
                    extra: new Dictionary<string, string> { ["TipoError"] = ex.GetType().Name });
            }
            finally
            {
                BtnActualizarImpresoras.IsEnabled = true;
            }
        }

        internal void AplicarImpresoras(PrinterDiscoveryHelper.PrinterDiscoveryResult descubrimiento)
        {
            // A selection is preserved across refreshes only once the user has made one; before
            // that the stored printer drives the choice.
            string? seleccionActual = _impresoraElegidaPorUsuario
                ? CmbImpresora.SelectedItem as string
                : null;
            string guardada = (Settings.Default.PrinterName ?? string.Empty).Trim();

            // Rebuilding the items raises SelectionChanged, so the flag stays up for the whole
            // rebuild and is lowered in finally even if an insert throws.
            _poblandoImpresora = true;
            try
            {
                CmbImpresora.Items.Clear();
                foreach (var p in descubrimiento.Printers) CmbImpresora.Items.Add(p);

                // Si había una impresora guardada y ya no está instalada, se la muestra igual
                // de forma explícita en vez de borrarla.
                bool guardadaEncontrada = CmbImpresora.Items.Cast<string>()
                    .Any(p => string.Equals(p, guardada, StringComparison.OrdinalIgnoreCase));
                // E.g. a stored "Caja" with only "PDF" and "Térmica" installed gives the order
                // Caja, PDF, Térmica, with Caja selected.
                if (!string.IsNullOrEmpty(guardada) && !guardadaEncontrada)
                    CmbImpresora.Items.Insert(0, guardada);

                // A user's pick missing from the new list is appended rather than dropped, so a
                // refresh never changes their choice.
                if (!string.IsNullOrWhiteSpace(seleccionActual) &&
                    !CmbImpresora.Items.Cast<string>().Any(p => string.Equals(p, seleccionActual, StringComparison.OrdinalIgnoreCase)))
                {
                    CmbImpresora.Items.Add(seleccionActual);
                }

                // Matching ignores case; when the preferred name is empty or absent,
                // FirstOrDefault yields null and nothing is selected.
                string? preferida = _impresoraElegidaPorUsuario ? seleccionActual : guardada;
                CmbImpresora.SelectedItem = CmbImpresora.Items.Cast<string>()
                    .FirstOrDefault(p => string.Equals(p, preferida, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                _poblandoImpresora = false;
            }

            // A message from discovery wins; otherwise the status is cleared when entries exist
            // and explains where to configure later when the list is empty.
            TxtEstadoImpresora.Text = descubrimiento.UserMessage
                ?? (CmbImpresora.Items.Count > 0
                    ? string.Empty
                    : "No se encontraron impresoras instaladas. Podés configurarla más tarde desde Ajustes > Periféricos.");
        }

        private void CmbImpresora_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes made during AplicarImpresoras are ignored; any other change, even
            // reselecting the same printer, counts as the user's choice.
            if (_poblandoImpresora) return;
            _impresoraElegidaPorUsuario = true;
        }

        /// <summary>
        /// The manual refresh bypasses the once-only guard and can run any number of times.
        /// </summary>
        private void BtnActualizarImpresoras_Click(object sender, RoutedEventArgs e) => _ = CargarImpresorasAsync();

        /// <summary>
        /// A blank or whitespace name never overwrites the stored business name; GuardarTodo passes
        /// the trimmed text.
        /// </summary>
        internal static bool DebeGuardarNombreNegocio(string? ingresado) =>
            !string.IsNullOrWhiteSpace(ingresado);

        /// <summary>
        /// The printer is written only when the user actively picked one, so a stored printer that
        /// was merely preselected is left as it was.
        /// </summary>
        internal static bool DebeGuardarImpresora(bool eleccionDelUsuario, string? seleccionada) =>
            eleccionDelUsuario && !string.IsNullOrWhiteSpace(seleccionada);

        /// <summary>
        /// Zero or fewer running operations means idle; the operations themselves clamp the counter
        /// at zero on the way down.
        /// </summary>
        internal static bool PuedeOmitirEmailEnCurso(int operacionesEnCurso) =>
            operacionesEnCurso <= 0;

        /// <summary>
        /// False when no code was sent; otherwise the two addresses must match after trimming and
        /// ignoring case, so values differing only in letter case or outer spaces still match.
        /// </summary>
        internal static bool EmailCoincideConCodigo(string? editado, string? enviado) =>
            !string.IsNullOrWhiteSpace(enviado) &&
            string.Equals(editado?.Trim(), enviado.Trim(), StringComparison.OrdinalIgnoreCase);

        // ─────────────────────────────────────────────────────────────────────
        //  Paso 6 · Copias de seguridad
        // ─────────────────────────────────────────────────────────────────────

        private bool RespaldoActivado => RbRespaldoSi.IsChecked == true;

        private void RespaldoRadio_Checked(object sender, RoutedEventArgs e)
        {
            // The null check covers the Checked event raised while the XAML is still loading,
            // before PanelRespaldoDetalle is assigned.
            if (PanelRespaldoDetalle != null)
                PanelRespaldoDetalle.Visibility = RbRespaldoSi.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private bool ValidarRespaldo()
        {
            // Choosing to configure later always passes; with backups on, only a non-blank folder
            // is required, and the folder's existence is not checked here.
            if (!RespaldoActivado) return true;

            if (string.IsNullOrWhiteSpace(TxtCarpetaRespaldo.Text.Trim()))
            {
                CustomMessageBox.ShowInfo("Seleccioná la carpeta donde se guardarán las copias de seguridad, o elegí configurarlas más tarde.",
                    "Copias de seguridad");
                return false;
            }
            return true;
        }

        private void BtnExaminarCarpeta_Click(object sender, RoutedEventArgs e)
        {
            // Opens on the current folder text when there is one, else on the Desktop; cancelling
            // leaves the text unchanged.
            var dlg = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                Title = "Elige la carpeta donde guardar las copias de seguridad",
                InitialDirectory = string.IsNullOrWhiteSpace(TxtCarpetaRespaldo.Text)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                    : TxtCarpetaRespaldo.Text
            };
            if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
                TxtCarpetaRespaldo.Text = dlg.FileName;
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Paso 7 · Email de recuperación (OTP) — opcional
        // ─────────────────────────────────────────────────────────────────────

        private async void BtnEnviarCodigo_Click(object sender, RoutedEventArgs e)
        {
            string email = TxtEmail.Text.Trim();
            // Blank and malformed addresses are rejected before any work, leaving the in-flight
            // counter untouched.
            if (string.IsNullOrWhiteSpace(email))
            {
                MostrarEstadoEmail("Ingresá un correo electrónico.");
                TxtEmail.Focus();
                return;
            }
            if (!EmailValido(email))
            {
                MostrarEstadoEmail("Ingresá un correo electrónico válido.");
                TxtEmail.Focus();
                return;
            }

            // Counting the operation before the first await disables the skip button and the other
            // email controls until finally undoes it.
            BtnEnviarCodigo.IsEnabled = false;
            _operacionesEmailEnCurso++;
            AplicarEstadoOmisionEmail();
            MostrarEstadoEmail("");

            try
            {
                // A six-digit code is generated and only its BCrypt hash is stored, with a
                // 15-minute expiry measured in UTC; the plain code goes only into the email.
                string otp = SecurityHelper.GenerarOtpNumerico(6);
                string otpHash = BCrypt.Net.BCrypt.HashPassword(otp);
                var db = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
                await db.GuardarOtpRecuperacionEmailAsync(email, otpHash, DateTime.UtcNow.AddMinutes(15), crearSiNoExiste: true);
                // The address is recorded after the hash is stored and before sending, so a later
                // confirmation requires the field to still hold this exact address.
                _emailDelCodigo = email;

                // On success the code panel opens and the method returns; finally still runs, so
                // the counter is decremented either way.
                if (await BrevoEmailHelper.EnviarOtpAsync(email, otp))
                {
                    PanelCodigo.Visibility = Visibility.Visible;
                    TxtOtp.Focus();
                    return;
                }

                MostrarEstadoEmail("No se pudo enviar el correo. Verificá tu conexión e intentá de nuevo.");
            }
            catch (RecuperacionEmailReenvioLimiteException ex)
            {
                // The resend-limit message comes from the database layer and is shown as is,
                // without logging.
                MostrarEstadoEmail(ex.Message);
            }
            catch (Exception ex)
            {
                AppLog.Error("Onboarding", "EnviarOtpEmail", "No se pudo enviar el código de verificación del email de recuperación.", ex);
                MostrarEstadoEmail("Ocurrió un error al enviar el correo. Intentá de nuevo más tarde.");
            }
            finally
            {
                // The button is re-enabled here, but AplicarEstadoOmisionEmail right after decides
                // the final state, so it stays off while another operation runs or once the email
                // is verified.
                BtnEnviarCodigo.IsEnabled = true;
                _operacionesEmailEnCurso = Math.Max(0, _operacionesEmailEnCurso - 1);
                AplicarEstadoOmisionEmail();
            }
        }

        private async void BtnReenviarCodigo_Click(object sender, RoutedEventArgs e)
        {
            string email = TxtEmail.Text.Trim();
            // Only a blank field stops a resend; the format check of the first send is not
            // repeated.
            if (string.IsNullOrWhiteSpace(email)) return;

            BtnReenviarCodigo.IsEnabled = false;
            _operacionesEmailEnCurso++;
            AplicarEstadoOmisionEmail();
            try
            {
                string otp = SecurityHelper.GenerarOtpNumerico(6);
                string otpHash = BCrypt.Net.BCrypt.HashPassword(otp);
                var db = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
                await db.GuardarOtpRecuperacionEmailAsync(email, otpHash, DateTime.UtcNow.AddMinutes(15), crearSiNoExiste: true);
                _emailDelCodigo = email;
                bool enviado = await BrevoEmailHelper.EnviarOtpAsync(email, otp);
                // The outcome is always reported in the status line, whereas the first send opens
                // the code panel on success.
                MostrarEstadoEmail(enviado ? "Te reenviamos un nuevo código." : "No se pudo reenviar el correo.");
            }
            catch (Exception ex)
            {
                // Every exception, the resend limit included, gets the same generic message and is
                // logged.
                AppLog.Error("Onboarding", "ReenviarOtpEmail", "No se pudo reenviar el código de verificación.", ex);
                MostrarEstadoEmail("No se pudo reenviar el correo. Intentá nuevamente más tarde.");
            }
            finally
            {
                BtnReenviarCodigo.IsEnabled = true;
                _operacionesEmailEnCurso = Math.Max(0, _operacionesEmailEnCurso - 1);
                AplicarEstadoOmisionEmail();
            }
        }

        private async void BtnConfirmarCodigo_Click(object sender, RoutedEventArgs e)
        {
            // The address comes from the last code sent, not from the field, and confirmation
            // stops if the field was edited since then.
            string emailConfirmado = _emailDelCodigo;
            if (!EmailCoincideConCodigo(TxtEmail.Text, emailConfirmado))
            {
                MostrarEstadoEmail("El correo cambió o todavía no tiene un código enviado. Volvé a enviar el código para verificarlo.");
                return;
            }
            string codigo = TxtOtp.Text.Trim();
            if (string.IsNullOrWhiteSpace(codigo))
            {
                MostrarEstadoEmail("Ingresá el código que recibiste por email.");
                return;
            }

            BtnConfirmarCodigo.IsEnabled = false;
            _operacionesEmailEnCurso++;
            AplicarEstadoOmisionEmail();
            try
            {
                var db = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
                // Only the code is passed to the database helper; false covers both a wrong and an
                // expired code.
                if (!await db.VerificarOtpRecuperacionEmailAsync(codigo))
                {
                    MostrarEstadoEmail("Código incorrecto o vencido. Revisá el correo o reenviá el código.");
                    return;
                }

                // Once verified, the field and the send button are locked, the code panel hides,
                // and any earlier choice to postpone is undone.
                await db.MarcarEmailVerificadoAsync();
                _emailVerificado = emailConfirmado;
                _emailOmitido = false;
                PanelCodigo.Visibility = Visibility.Collapsed;
                BtnEnviarCodigo.Content = "Email verificado ✓";
                BtnEnviarCodigo.IsEnabled = false;
                TxtEmail.IsEnabled = false;
                AplicarEstadoOmisionEmail();
                MostrarEstadoEmail("");
                AppLog.Info("Onboarding", "EmailRecuperacionVerificado", "Email de recuperación verificado desde el onboarding.", "OK");
            }
            catch (Exception ex)
            {
                AppLog.Error("Onboarding", "ConfirmarOtpEmail", "No se pudo verificar el código del email de recuperación.", ex);
                MostrarEstadoEmail("Ocurrió un error al verificar el código. Intentá de nuevo más tarde.");
            }
            finally
            {
                BtnConfirmarCodigo.IsEnabled = true;
                _operacionesEmailEnCurso = Math.Max(0, _operacionesEmailEnCurso - 1);
                AplicarEstadoOmisionEmail();
            }
        }

        private void BtnOmitirEmail_Click(object sender, RoutedEventArgs e)
        {
            // Skipping is refused while an operation is in flight, so state is never cleared under
            // a running send or confirmation.
            if (!PuedeOmitirEmailEnCurso(_operacionesEmailEnCurso)) return;

            _emailOmitido = true;
            _emailDelCodigo = string.Empty; // cancela cualquier código anterior: ya no corresponde a nada
            _emailVerificado = string.Empty;
            // Clearing the fields and the verified address makes the summary report the email as
            // postponed.
            TxtEmail.Text = string.Empty;
            TxtOtp.Text = string.Empty;
            PanelCodigo.Visibility = Visibility.Collapsed;
            MostrarEstadoEmail("");
            AplicarEstadoOmisionEmail();
        }

        private void BtnConfigurarEmailAhora_Click(object sender, RoutedEventArgs e)
        {
            // Only reverses the postponed state; the fields were emptied by the skip and must be
            // filled again.
            _emailOmitido = false;
            AplicarEstadoOmisionEmail();
            TxtEmail.Focus();
        }

        private void AplicarEstadoOmisionEmail()
        {
            // Send, resend, confirm and the address field are usable only when idle and not yet
            // verified; the skip button shows only while unverified and not skipped, and is
            // enabled only when idle.
            bool habilitado = PuedeOmitirEmailEnCurso(_operacionesEmailEnCurso) && string.IsNullOrEmpty(_emailVerificado);
            BtnEnviarCodigo.IsEnabled = habilitado;
            BtnReenviarCodigo.IsEnabled = habilitado;
            BtnConfirmarCodigo.IsEnabled = habilitado;
            TxtEmail.IsEnabled = PuedeOmitirEmailEnCurso(_operacionesEmailEnCurso) && string.IsNullOrEmpty(_emailVerificado);

            PanelEmailDatos.Visibility = _emailOmitido ? Visibility.Collapsed : Visibility.Visible;
            TxtEmailOmitido.Visibility = _emailOmitido ? Visibility.Visible : Visibility.Collapsed;
            BtnOmitirEmail.Visibility = string.IsNullOrEmpty(_emailVerificado) && !_emailOmitido ? Visibility.Visible : Visibility.Collapsed;
            BtnOmitirEmail.IsEnabled = PuedeOmitirEmailEnCurso(_operacionesEmailEnCurso);
        }

        private static bool EmailValido(string email)
        {
            // MailAddress rejects malformed text by throwing; the extra test also demands a dot
            // somewhere in the text.
            try { var _ = new System.Net.Mail.MailAddress(email); return email.Contains('@') && email.Contains('.'); }
            catch { return false; }
        }

        private void MostrarEstadoEmail(string mensaje)
        {
            TxtEstadoEmail.Text = mensaje;
            // An empty message hides the status line instead of leaving blank space.
            TxtEstadoEmail.Visibility = string.IsNullOrWhiteSpace(mensaje) ? Visibility.Collapsed : Visibility.Visible;
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Resumen y guardado final
        // ─────────────────────────────────────────────────────────────────────

        private bool GuardarTodo()
        {
            // Foto del estado previo para poder revertirlo si el guardado final falla.
            var reversiblesOnboarding = new[]
            {
                "BusinessName", "PrinterName", "RubrosNegocio", "ModoIndumentaria", "RubrosConfigurados",
                "Design155WelcomeCompleted", "RecoveryEmailPromptShown", "SupermarketsOrder", "SupermarketsOrderIndumentaria",
                "AutoBackupFolder", "AutoBackupFrequency", "LayoutNavegacion"
            };
            // Twelve settings are copied before any change; Settings.Default[key] returns each
            // current value, which is written back if saving fails.
            var snapshotOnboarding = reversiblesOnboarding.ToDictionary(key => key, key => Settings.Default[key]);

            // Theme and layout were already stored when clicked; they are written again from the
            // selected card, and skipped if no card is selected.
            string? temaId = _temas.FirstOrDefault(t => t.Seleccionado)?.TemaId;
            if (!string.IsNullOrWhiteSpace(temaId))
                ((App)Application.Current).GuardarTema(temaId);

            string? layoutId = _layouts.FirstOrDefault(l => l.Seleccionado)?.LayoutId;
            if (!string.IsNullOrWhiteSpace(layoutId))
                Settings.Default.LayoutNavegacion = layoutId;

            string nombre = (TxtNombreNegocio.Text ?? string.Empty).Trim();
            if (DebeGuardarNombreNegocio(nombre))
                Settings.Default.BusinessName = nombre;

            string? impresoraSeleccionada = CmbImpresora.SelectedItem as string;
            // The cast yields null when nothing is selected, so the helper only ever sees a real
            // name.
            if (impresoraSeleccionada != null && DebeGuardarImpresora(_impresoraElegidaPorUsuario, impresoraSeleccionada))
                Settings.Default.PrinterName = impresoraSeleccionada;

            // The rubro is always written, clothing or Otro, and rubros are marked as configured;
            // ValidarRubro already ensured one radio was checked.
            if (ElegioIndumentaria)
            {
                Settings.Default.RubrosNegocio = "Indumentaria";
                Settings.Default.ModoIndumentaria = true;
            }
            else
            {
                Settings.Default.RubrosNegocio = "Otro";
                Settings.Default.ModoIndumentaria = false;
            }
            Settings.Default.RubrosConfigurados = true;
            Settings.Default.Design155WelcomeCompleted = true;
            // Only administrators saw the email step, so only for them is the recovery prompt
            // marked as shown.
            if (_esAdmin)
                Settings.Default.RecoveryEmailPromptShown = true;

            // Each group is serialized in _mercados order, which is the display-name order from
            // loading, with its enabled flag.
            var enabledGenerales = _mercados.Where(m => !m.EsIndumentaria).Select(m => (m.Key, m.IsEnabled));
            var enabledIndumentaria = _mercados.Where(m => m.EsIndumentaria).Select(m => (m.Key, m.IsEnabled));
            // Only Argentina has supermarket options; elsewhere both stored orders stay as they
            // were.
            if (BusinessRegion.IsArgentina)
            {
                Settings.Default.SupermarketsOrder = SupermarketSettingsHelper.Serialize(enabledGenerales);
                Settings.Default.SupermarketsOrderIndumentaria = SupermarketSettingsHelper.Serialize(enabledIndumentaria);
            }

            // Backup settings are written only when backups are on and a frequency item is chosen;
            // with backups off the existing backup settings are left as they were.
            if (RespaldoActivado && CmbFrecuencia.SelectedItem is ComboBoxItem frecuenciaItem)
            {
                string carpeta = TxtCarpetaRespaldo.Text.Trim();
                // A frequency item with no content falls back to Diariamente.
                string frecuencia = frecuenciaItem.Content?.ToString() ?? "Diariamente";
                Settings.Default.AutoBackupFolder = carpeta;
                Settings.Default.AutoBackupFrequency = frecuencia;

                // A password is requested only for an engine other than MySql, a frequency other
                // than Nunca, and no password already stored.
                if (!string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(frecuencia, "Nunca", StringComparison.OrdinalIgnoreCase) &&
                    !CloudSecretsConfig.HasBackupPassword())
                {
                    var backupWindow = new BackupPasswordWindow(
                        "Contraseña de respaldos automáticos",
                        "Ingresá la contraseña que se usará para los respaldos automáticos. Será necesaria para restaurarlos en esta u otra PC.",
                        requireConfirmation: true)
                    {
                        Owner = this
                    };
                    // Cancelling or leaving the password blank is logged as a warning and does not
                    // stop the rest of the save.
                    if (backupWindow.ShowDialog() == true && !string.IsNullOrWhiteSpace(backupWindow.Password))
                        CloudSecretsConfig.SetBackupPassword(backupWindow.Password);
                    else
                        AppLog.Advertencia("Onboarding", "ConfigurarRespaldoAutoPassword",
                            "El usuario canceló la contraseña de respaldos automáticos en el onboarding.", "CANCELADO");
                }

                AppLog.Info("Respaldo", "ConfigurarRespaldoAutoOnboarding", "Configuración de respaldo automático guardada desde el onboarding.", "OK",
                    extra: new Dictionary<string, string> { ["Carpeta"] = carpeta, ["Frecuencia"] = frecuencia });
            }

            bool guardadoOk;
            try
            {
                // Both a false result and a thrown exception count as a failed save.
                guardadoOk = UserSettingsSaveHelper.TrySaveFromCaller();
            }
            catch (Exception ex)
            {
                AppLog.Error("Onboarding", "GuardarConfiguracion", "No se pudo guardar la configuración inicial del onboarding.", ex);
                guardadoOk = false;
            }

            if (!guardadoOk)
            {
                // El flag de completado y los demás ajustes quedaron solo en memoria: se restaura
                // el estado previo para que el onboarding siga siendo obligatorio la próxima vez.
                foreach (var anterior in snapshotOnboarding)
                    Settings.Default[anterior.Key] = anterior.Value!;

                // Returning false keeps the wizard open on the summary so the user can press
                // Finalizar again.
                CustomMessageBox.ShowInfo(
                    "No se pudo guardar la configuración inicial. Verificá los permisos de tu usuario e intentá de nuevo.",
                    "Configuración inicial");
                return false;
            }

            // The completion log records the rubro and yes or no flags only, not the folder or the
            // email address.
            AppLog.Info("Onboarding", "Completar", "Asistente de primer arranque completado.", "OK",
                extra: new Dictionary<string, string>
                {
                    ["Rubro"] = Settings.Default.RubrosNegocio,
                    ["ModoIndumentaria"] = Settings.Default.ModoIndumentaria ? "SI" : "NO",
                    ["RespaldoAuto"] = RespaldoActivado && CmbFrecuencia.SelectedItem is ComboBoxItem ? "SI" : "NO",
                    ["EmailVerificado"] = !string.IsNullOrEmpty(_emailVerificado) ? "SI" : "NO"
                });

            return true;
        }

        private void CompletarResumen()
        {
            // Fallback texts cover the case where no card is selected, e.g. a saved theme that
            // matched none of the options.
            ResumenTema.Text = _temas.FirstOrDefault(t => t.Seleccionado)?.Nombre ?? "Claro · Celeste";
            ResumenTamano.Text = _tamanos.FirstOrDefault(t => t.Seleccionado)?.Nombre ?? "Normal";
            ResumenLayout.Text = _layouts.FirstOrDefault(l => l.Seleccionado)?.Nombre ?? "Barra clásica";

            ResumenRubro.Text = ElegioIndumentaria
                ? "Indumentaria y calzado (modo especializado activado)"
                : "Otros rubros (modo general)";

            string nombreInput = (TxtNombreNegocio.Text ?? string.Empty).Trim();
            // A blank name field falls back to the stored business name, matching GuardarTodo,
            // which keeps that stored name when the field is blank.
            string nombre = string.IsNullOrWhiteSpace(nombreInput) ? (Settings.Default.BusinessName ?? string.Empty).Trim() : nombreInput;
            // With no selection in the combo box the stored printer is shown; if that is blank
            // too, the summary names the Windows default printer.
            string impresoraInput = CmbImpresora.SelectedItem as string ?? (Settings.Default.PrinterName ?? string.Empty).Trim();
            string impresora = impresoraInput;
            ResumenNegocio.Text = string.IsNullOrWhiteSpace(nombre)
                ? "Sin nombre comercial (podés completarlo desde Ajustes > Datos no fiscales)"
                : string.IsNullOrWhiteSpace(impresora)
                    ? $"{nombre} · Impresora: la predeterminada de Windows"
                    : $"{nombre} · Impresora: {impresora}";

            // At most four names are listed in full; e.g. six enabled markets show as "6
            // supermercados (A, B, C y más)", with the first three in load order.
            var listaHabilitados = _mercados.Where(m => m.IsEnabled).Select(m => m.Nombre).ToList();
            ResumenSupermercados.Text = BusinessRegion.IsUruguay
                ? "Los comercios se configuran desde el Comparador de precios."
                : listaHabilitados.Count == 0
                ? "Ninguno (podés activarlos desde el Comparador de precios)"
                : listaHabilitados.Count <= 4
                    ? string.Join(", ", listaHabilitados)
                    : $"{listaHabilitados.Count} supermercados ({string.Join(", ", listaHabilitados.Take(3))} y más)";

            // Backups read as active only under the same condition GuardarTodo uses to save them.
            ResumenRespaldo.Text = RespaldoActivado && CmbFrecuencia.SelectedItem is ComboBoxItem rf
                ? $"Activados ({rf.Content}) en {TxtCarpetaRespaldo.Text.Trim()}"
                : "Sin configurar (podés activarlos desde Ajustes > Respaldo)";

            // A verified address takes priority; otherwise the text tells postponing apart from
            // simply not configuring.
            ResumenEmail.Text = !string.IsNullOrEmpty(_emailVerificado)
                ? $"Configurado: {_emailVerificado}"
                : _emailOmitido
                    ? "Elegiste configurarlo más tarde (podés activarlo desde Usuarios)"
                    : "Sin configurar (podés activarlo desde Usuarios)";
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Verificación
        // ─────────────────────────────────────────────────────────────────────

        internal void MostrarPasoNegocioParaVerificacion() => MostrarPaso(PasoNegocioIdx);

        /// <summary>
        /// Muestra el paso del email aunque el usuario actual no sea administrador.
        /// </summary>
        internal void MostrarPasoEmailParaVerificacion()
        {
            // The admin flag is raised only for this call so MostrarPaso does not skip the step,
            // and restored in finally even if showing it throws.
            bool anterior = _esAdmin;
            _esAdmin = true;
            try { MostrarPaso(PasoEmailIdx); }
            finally { _esAdmin = anterior; }
        }

        internal void MostrarPasoResumenParaVerificacion() => MostrarPaso(PasoResumenIdx);

        // ─────────────────────────────────────────────────────────────────────
        //  Modelos
        // ─────────────────────────────────────────────────────────────────────

        private sealed class MarketOption : INotifyPropertyChanged
        {
            private bool _isEnabled;

            public string Key { get; }
            public string Nombre { get; }
            public string LogoUri { get; }
            public string Descripcion { get; }
            public bool EsIndumentaria { get; }

            /// <summary>
            /// Raising PropertyChanged lets the bound checkboxes in all three lists follow
            /// PrecargarMercados without a manual refresh; it fires even when the value does not
            /// change.
            /// </summary>
            public bool IsEnabled
            {
                get => _isEnabled;
                set
                {
                    _isEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            public MarketOption(string key, string nombre, bool esIndumentaria, bool enabled)
            {
                Key = key;
                Nombre = nombre;
                EsIndumentaria = esIndumentaria;
                // Set in the constructor before anything can subscribe, so the initial value
                // reaches no handler.
                IsEnabled = enabled;
                LogoUri = ConfigurarSupermercadosWindow.ObtenerLogoUri(key);
                // The description depends on whether the market searches by EAN barcode or by its
                // site's own code.
                Descripcion = RubrosHelper.BuscaPorEan(key)
                    ? "Busca por código de barras (EAN)."
                    : "Busca por código interno / SKU del sitio.";
            }
        }

        /// <summary>
        /// This option class and the two below raise no change notifications, which is why each
        /// selection method calls Items.Refresh on its list.
        /// </summary>
        public class TemaOption
        {
            public bool Seleccionado { get; set; }
            public string TemaId { get; set; } = string.Empty;
            public string Nombre { get; set; } = string.Empty;
            public string Descripcion { get; set; } = string.Empty;
            public Brush ChipBrush { get; set; } = Brushes.Gray;
        }

        public class LayoutOption
        {
            public bool Seleccionado { get; set; }
            public string LayoutId { get; set; } = string.Empty;
            public string Nombre { get; set; } = string.Empty;
            public string Descripcion { get; set; } = string.Empty;
            public PackIconKind Icono { get; set; } = PackIconKind.ViewDashboard;
        }

        public class TamanoOption
        {
            public double MuestraFontSize { get; set; }
            public bool Seleccionado { get; set; }
            public string TamanoId { get; set; } = string.Empty;
            public string Nombre { get; set; } = string.Empty;
            public string Descripcion { get; set; } = string.Empty;
        }
    }
}
