/*
 * Handles the first-steps card, the layout column properties and the status footer of the home
 * screen. CargarPrimerosPasosAsync checks whether the user is new and has not hidden the card,
 * reads permissions and whether own products and any sale exist, discards results overtaken by a
 * newer call, and hands the built steps to MostrarPrimerosPasos. UpdateSystemStatus rewrites the
 * database, internet, version and demo texts and brushes; the dashboard part calls it on load, on
 * the status timer, on connection events and after each refresh. All reads here get their database
 * helper from InicioDatabase.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class Inicio : UserControl
    {
        /// <summary>
        /// Lower bound for the sales count, so the count covers every sale up to the end of today.
        /// </summary>
        static readonly DateTime PrimeraVentaPosible = new DateTime(2000, 1, 1);
        /// <summary>
        /// Incremented by each call. Only the latest call may show its result.
        /// </summary>
        int _primerosPasosRevision;

        internal async Task CargarPrimerosPasosAsync()
        {
            int revision = ++_primerosPasosRevision;
            var usuario = App.CurrentUser;
            try
            {
                // The card hides for a missing user, a user who is not new, or a user on the
                // hidden list.
                if (usuario == null
                    || !GuiaInicialPolicy.EsUsuarioNuevo(usuario.Id, Properties.Settings.Default.GuiaInicialPrimerUsuarioNuevo)
                    || GuiaInicialPolicy.EstaEnLista(Properties.Settings.Default.PrimerosPasosOcultaUsuarios, usuario.Id))
                {
                    PrimerosPasosCard.Visibility = Visibility.Collapsed;
                    return;
                }

                var permisos = App.ServiceProvider.GetRequiredService<PermissionService>();
                var db = InicioDatabase();
                var puedeStock = await permisos.HasPermissionAsync("Stock");
                var puedeVentas = await permisos.HasPermissionAsync("Ventas");
                // Both permissions are needed. The && short-circuits, so the second is not queried
                // when the first is denied.
                var puedeTicket = await permisos.HasPermissionAsync("Ajustes")
                                  && await permisos.HasPermissionAsync("Ajustes.DatosNoFiscales");

                // Each query is skipped, and reads as not done, when the matching permission is
                // missing.
                var tieneProductos = puedeStock && await TieneProductosPropiosAsync(db);
                // The bound is the local clock's tomorrow, so sales made today are counted.
                var tieneVenta = puedeVentas && await db.GetVentasCountAsync(PrimeraVentaPosible, DateTime.Today.AddDays(1)) > 0;

                // The result is dropped if a newer call started, the user changed or the control
                // unloaded during the awaits.
                if (revision != _primerosPasosRevision || !ReferenceEquals(App.CurrentUser, usuario) || !IsLoaded)
                    return;
                var pasos = PrimerosPasosPolicy.Build(puedeStock, tieneProductos, puedeVentas, tieneVenta,
                    puedeTicket, Properties.Settings.Default.BusinessName, Properties.Settings.Default.BusinessAddress);
                MostrarPrimerosPasos(pasos);
            }
            catch (Exception ex)
            {
                // Any failure hides the card and logs only the exception type and message, as a
                // warning.
                PrimerosPasosCard.Visibility = Visibility.Collapsed;
                AppLog.Advertencia("Inicio", "PrimerosPasosFallo", "No se pudo armar la tarjeta de primeros pasos.",
                    "FALLA", extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
            }
        }

        static async Task<bool> TieneProductosPropiosAsync(IDatabaseHelper db)
        {
            // If reading the sample ids fails, the list stays empty and the product check goes on
            // without samples.
            IReadOnlyList<int> ejemplos = Array.Empty<int>();
            try { ejemplos = await DemoEjemplosStore.LeerIdsAsync(db); }
            catch (Exception ex)
            {
                AppLog.Advertencia("Inicio", "EjemplosIdsFallo", "No se pudo leer la lista de productos de ejemplo.",
                    "FALLA", extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
            }
            // Reads only the Id column and passes ejemplos.Count + 1 as the second argument, one
            // more than the number of sample ids (4 for three samples).
            var hayPropios = DemoEjemplosPolicy.HayPropios(
                (await db.GetAllProductosAsync(new[] { "Id" }, ejemplos.Count + 1)).Select(p => p.Id), ejemplos);
            return hayPropios;
        }

        /// <summary>
        /// Re-reads the new-user and hidden-list state from the current settings, then lets
        /// PrimerosPasosPolicy.Mostrar decide whether the card appears.
        /// </summary>
        internal void MostrarPrimerosPasos(IReadOnlyList<PrimerPaso> pasos)
        {
            var usuario = App.CurrentUser;
            bool usuarioNuevo = usuario != null
                && GuiaInicialPolicy.EsUsuarioNuevo(usuario.Id, Settings.Default.GuiaInicialPrimerUsuarioNuevo);
            bool oculta = usuario != null
                && GuiaInicialPolicy.EstaEnLista(Settings.Default.PrimerosPasosOcultaUsuarios, usuario.Id);
            if (!PrimerosPasosPolicy.Mostrar(pasos, usuarioNuevo, oculta))
            {
                PrimerosPasosCard.Visibility = Visibility.Collapsed;
                return;
            }
            PrimerosPasosLista.ItemsSource = pasos;
            // For example, two completed steps out of five show "2 de 5 listos".
            PrimerosPasosAvance.Text = $"{pasos.Count(p => p.Hecho)} de {pasos.Count} listos";
            PrimerosPasosCard.Visibility = Visibility.Visible;
        }

        void PrimerPasoAccion_Click(object sender, RoutedEventArgs e)
        {
            // Logs the step type and forwards it to MainWindow. Nothing happens when the control
            // is hosted elsewhere.
            if ((sender as FrameworkElement)?.DataContext is not PrimerPaso paso) return;
            AppLog.Info("Inicio", "PrimerosPasosAccion", $"Primeros pasos: {paso.Tipo}.", "OK");
            (Window.GetWindow(this) as MainWindow)?.IrDesdePrimerosPasos(paso.Tipo);
        }

        void PrimerosPasosOcultar_Click(object sender, RoutedEventArgs e)
        {
            PrimerosPasosCard.Visibility = Visibility.Collapsed;
            // The card hides right away, but the choice is saved only for a positive user id.
            if (App.CurrentUser?.Id is not int id || id <= 0) return;
            Settings.Default.PrimerosPasosOcultaUsuarios =
                GuiaInicialPolicy.MarcarVisto(Settings.Default.PrimerosPasosOcultaUsuarios, id);
            UserSettingsSaveHelper.TrySave("PrimerosPasosOculta");
            AppLog.Info("Inicio", "PrimerosPasosOculta", "El usuario ocultó la tarjeta de primeros pasos.", "OK");
        }

        private void InicioBanner_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // El PNG ya tiene esquinas transparentes; el clip impide que el rectángulo
            // de la imagen pinte detrás del borde redondeado al escalar.
            if (sender is Image image && e.NewSize.Width > 0 && e.NewSize.Height > 0)
            {
                // 12 px corner radius, applied only once the image has a non-zero size.
                image.Clip = new RectangleGeometry(new Rect(e.NewSize), 12, 12);
            }
        }

        /// <summary>
        /// Defaults of 4 and 3 apply until ArrangeDashboard sets values from the current width.
        /// </summary>
        public static readonly DependencyProperty KpiColumnsProperty =
            DependencyProperty.Register(nameof(KpiColumns), typeof(int), typeof(Inicio),
                new PropertyMetadata(4));

        public static readonly DependencyProperty SummaryColumnsProperty =
            DependencyProperty.Register(nameof(SummaryColumns), typeof(int), typeof(Inicio),
                new PropertyMetadata(3));

        public int KpiColumns
        {
            get => (int)GetValue(KpiColumnsProperty);
            set => SetValue(KpiColumnsProperty, value);
        }

        public int SummaryColumns
        {
            get => (int)GetValue(SummaryColumnsProperty);
            set => SetValue(SummaryColumnsProperty, value);
        }

        // Evento que notifica cuándo terminaron de cargarse los datos iniciales
        public event EventHandler DatosCompletos;

        // Propiedad auxiliar para detectar modo Nube
        static bool IsCloudMode =>
            string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);

        // Etiqueta de conexión según modo
        static string GetConnectedLabel()
        {
            return IsCloudMode ? "Nube conectada" : "MySQL local conectado";
        }

        void UpdateCloudPromoVisibility()
        {
            var cloudMode = IsCloudMode;
            // Called from the constructor, ArrangeDashboard and UpdateSystemStatus, so a change of
            // AppMode shows up on the next layout or status tick.
            CloudPromoCard.Visibility = cloudMode ? Visibility.Collapsed : Visibility.Visible;
            // En Nube el promo ocupa su fila: una segunda fila Auto deja apilados la
            // versión y el estado. En Local la versión se desplaza (Margin) debajo del
            // promo; si esa fila fuese Auto, la versión quedaba por encima del promo
            // fijo y la superponía (bug v1.7.4-p4).
            if (HelpStatusPanel.RowDefinitions.Count == 3)
            {
                HelpStatusPanel.RowDefinitions[1].Height = cloudMode
                    ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
            }
        }

        void UpdateSystemStatus()
        {
            var usaMySql = string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase);
            // Three states: non-MySQL engines count as connected; MySQL with no monitor, or before
            // its first check, is null (checking); otherwise the monitor's IsConnected is used.
            bool? dbConnected = usaMySql ? _connectionMonitor?.HasCompletedInitialCheck == true ? _connectionMonitor.IsConnected : (bool?)null : true;
            ConnectionStatusTextBlock.Text = usaMySql
                ? dbConnected == true ? GetConnectedLabel()
                : dbConnected == false ? IsCloudMode ? "Nube desconectada" : "MySQL local desconectado"
                : "Base de datos: verificando…"
                : "Base local disponible";
            // Always visible, which overrides the collapse that Loaded applies for non-MySQL
            // engines.
            ConnectionStatusTextBlock.Visibility = Visibility.Visible;
            // SetResourceReference keeps the brush tied to the resource key, so a theme swap
            // recolours the text.
            ConnectionStatusTextBlock.SetResourceReference(
                TextBlock.ForegroundProperty,
                dbConnected switch
                {
                    null => "AppMutedTextBrush",
                    true => "AppSuccessForegroundBrush",
                    _ => "AppDangerBrush"
                });

            // Nullable result: null shows the unverified text and the muted brush.
            var internetConnected = InternetStatusHelper.IsConnected();
            InternetStatusTextBlock.Text = internetConnected == true
                ? "Internet disponible"
                : internetConnected == false ? "Sin Internet" : "Internet: sin verificar";
            InternetStatusTextBlock.SetResourceReference(
                TextBlock.ForegroundProperty,
                internetConnected switch
                {
                    null => "AppMutedTextBrush",
                    true => "AppSuccessForegroundBrush",
                    _ => "AppDangerBrush"
                });

            // Replaces the constructor's text, dropping the demo expiration suffix.
            VersionTextBlock.Text = "Versión " + UpdateChecker.GetAssemblyVersion();
            DemoStatusTextBlock.Visibility = _app.IsDemo ? Visibility.Visible : Visibility.Collapsed;
            var days = _app.DemoDaysRemaining;
            // Null days reads as unverified, 0 as ended, and 1 uses the singular form.
            DemoStatusTextBlock.Text = days is null
                ? "Demo: vencimiento sin verificar"
                : days == 0 ? "Demo: período finalizado"
                : $"Demo: {days} {(days == 1 ? "día restante" : "días restantes")}";
            UpdateCloudPromoVisibility();
        }

        /// <summary>
        /// Two-state variant used by the Loaded handler before the three-state status is computed.
        /// </summary>
        void SetConnectionStatusForeground(bool connected)
        {
            ConnectionStatusTextBlock.SetResourceReference(
                TextBlock.ForegroundProperty,
                connected ? "AppSuccessForegroundBrush" : "AppDangerBrush");
        }

        internal static IDatabaseHelper CreateInicioDatabaseHelper(IDatabaseHelper database)
            => CartDatabaseSession.WithoutCart(database);

        /// <summary>
        /// Resolves the database helper from the container on each call and wraps it without the
        /// cart. The dashboard, detail, voucher and first-steps reads above take their helper from
        /// here.
        /// </summary>
        static IDatabaseHelper InicioDatabase()
            => CreateInicioDatabaseHelper(App.ServiceProvider.GetRequiredService<IDatabaseHelper>());
    }
}
