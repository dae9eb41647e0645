/*
 * Shows the business country in a panel with its flag and an accessible label, and lets an
 * administrator on a local SQLite setup correct it. The constructor binds the control to itself
 * and fills the labels through AplicarPais. The click handler asks the database for blockers,
 * opens the country selector, and, when the chosen code differs from the previous one, disables
 * the owner window and restarts the app. Two flags, shared by the handler and its finally block,
 * stop overlapping runs and keep the button disabled once a restart is pending.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class PaisNegocioControl : UserControl
    {
        /// <summary>
        /// Set for the whole of one click, so a second click while the awaited preflight or the
        /// dialog is open returns early.
        /// </summary>
        private bool _correccionPaisEnCurso;
        /// <summary>
        /// Never cleared here. It keeps the button disabled and rejects further corrections until
        /// the process restarts.
        /// </summary>
        private bool _reinicioPaisPendiente;

        /// <summary>
        /// Result of checking the database for data that forbids a country change: no blockers,
        /// some blockers, or no list could be obtained.
        /// </summary>
        internal enum PreflightCorreccionPais
        {
            Disponible,
            Bloqueado,
            NoVerificable
        }

        public PaisNegocioControl()
        {
            InitializeComponent();
            // Binding to itself lets the XAML read BanderaPaisUri and BanderaPaisAccesible
            // directly.
            DataContext = this;
            AplicarPais();
        }

        public string BanderaPaisUri
        {
            get
            {
                return BanderaPaisUriFor(BusinessRegion.CountryCode);
            }
        }

        public string BanderaPaisAccesible
        {
            get
            {
                return BanderaPaisAccesibleFor(BusinessRegion.CountryCode, BusinessRegion.DisplayName);
            }
        }

        /// <summary>
        /// Only AR and UY count as configured. Any other code, including null, yields the
        /// unconfigured text and ignores displayName. Example: ("UY", "Uruguay") gives "Bandera de
        /// Uruguay".
        /// </summary>
        internal static string BanderaPaisAccesibleFor(string countryCode, string displayName)
        {
            bool paisConfigurado = countryCode == "AR" ||
                                   countryCode == "UY";
            if (!paisConfigurado)
                return "País del negocio sin configurar";

            return "Bandera de " + displayName;
        }

        /// <summary>
        /// Maps a code to a pack URI for an embedded flag image. Unknown or null codes return null.
        /// The match is exact, so "ar" also returns null.
        /// </summary>
        internal static string BanderaPaisUriFor(string countryCode)
        {
            return countryCode switch
            {
                "AR" => "pack://application:,,,/sistemaStock;component/Imagenes/bandera-ar.png",
                "UY" => "pack://application:,,,/sistemaStock;component/Imagenes/bandera-uy.png",
                _ => null
            };
        }

        /// <summary>
        /// Both codes are trimmed and upper-cased before comparing. A restart is needed only when
        /// the persisted code is AR or UY and differs from the previous one. Example: ("", "UY") is
        /// true; ("UY", "uy ") is false; ("AR", "BR") is false because BR is not valid.
        /// </summary>
        internal static bool RequiereReinicioPorCambioPais(string paisAnterior, string paisPersistido)
        {
            var anterior = (paisAnterior ?? string.Empty).Trim().ToUpperInvariant();
            var persistido = (paisPersistido ?? string.Empty).Trim().ToUpperInvariant();
            var paisPersistidoValido = persistido == "AR" ||
                                       persistido == "UY";
            return paisPersistidoValido && !string.Equals(anterior, persistido, StringComparison.Ordinal);
        }

        public bool ReinicioPaisPendiente
        {
            get { return _reinicioPaisPendiente; }
        }

        private static bool EsAdministrador
        {
            // A null user or role becomes empty and so gives false. The role is trimmed and
            // compared ignoring case.
            get { return string.Equals((App.CurrentUser?.Role ?? string.Empty).Trim(), "Administrador", StringComparison.OrdinalIgnoreCase); }
        }

        private static bool ModoNube =>
            !string.Equals(Settings.Default.DbEngine, "SQLite", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Needs an administrator, SQLite as the engine and neither cloud signal. It is evaluated
        /// on each read, so the handler sees current settings.
        /// </summary>
        private bool PuedeCorregirPais =>
            EsAdministrador &&
            !ModoNube &&
            !SucursalContextHelper.IsCloudMode &&
            string.Equals(Settings.Default.DbEngine, "SQLite", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A null list means the blockers could not be determined and maps to NoVerificable. An
        /// empty list maps to Disponible.
        /// </summary>
        internal static PreflightCorreccionPais EvaluarPreflightCorreccionPais(IReadOnlyList<string> bloqueos)
        {
            if (bloqueos == null)
                return PreflightCorreccionPais.NoVerificable;

            return bloqueos.Count == 0
                ? PreflightCorreccionPais.Disponible
                : PreflightCorreccionPais.Bloqueado;
        }

        private void AplicarPais()
        {
            txtPais.Text = BusinessRegion.DisplayName;
            // The flag is shown only for a configured country, which matches the case where
            // BanderaPaisUriFor returns a URI.
            imgBanderaPais.Visibility = BusinessRegion.IsConfigured
                ? Visibility.Visible
                : Visibility.Collapsed;
            LblPais.Visibility = Visibility.Visible;
            txtPais.Visibility = Visibility.Visible;
            TxtAyudaPais.Visibility = Visibility.Visible;
            // Button visibility and help text both come from PuedeCorregirPais, read once at
            // construction.
            btnCorregirPais.Visibility = PuedeCorregirPais ? Visibility.Visible : Visibility.Collapsed;
            TxtAyudaPais.Text = PuedeCorregirPais
                ? "El país se define al crear el negocio y no se deduce del equipo. La corrección sólo está disponible antes de cargar productos u operar."
                : "El país se define al crear el negocio y no se deduce del equipo ni del idioma de Windows.";
        }

        private async void BtnCorregirPais_Click(object sender, RoutedEventArgs e)
        {
            if (!PuedeCorregirPais || _reinicioPaisPendiente || _correccionPaisEnCurso)
                return;

            _correccionPaisEnCurso = true;
            // Disabled before the first await, so repeated clicks are blocked while the preflight
            // runs.
            btnCorregirPais.IsEnabled = false;
            try
            {
                IReadOnlyList<string> bloqueos = null;
                PreflightCorreccionPais preflight;
                try
                {
                    var db = App.ServiceProvider?.GetService<IDatabaseHelper>();
                    // A missing database service leaves bloqueos null, which the preflight treats
                    // as not verifiable rather than available.
                    bloqueos = db == null
                        ? null
                        : await db.TryGetBusinessCountryChangeBlockersAsync();
                    preflight = EvaluarPreflightCorreccionPais(bloqueos);
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia(
                        "PaisNegocio",
                        "PreflightCambioPaisFallido",
                        ex.Message,
                        "FALLA");
                    // Any exception from the lookup is logged and handled like a missing list, so
                    // the correction is not offered after a failure.
                    preflight = PreflightCorreccionPais.NoVerificable;
                }

                if (preflight == PreflightCorreccionPais.NoVerificable)
                {
                    CustomMessageBox.Show(
                        "No pudimos confirmar que la base siga sin operaciones, así que la corrección del país no se ofrece ahora. Cerrá y volvé a abrir PRIRATO; si el problema continúa, consultá soporte.",
                        "Cambiar el país del negocio",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                if (preflight == PreflightCorreccionPais.Bloqueado)
                {
                    CustomMessageBox.Show(
                        "El país del negocio ya no se puede cambiar porque la base tiene datos comerciales: " +
                        string.Join(", ", bloqueos ?? new List<string>()) +
                        ". La corrección sólo está disponible antes de registrar esas operaciones; si ya operaste, consultá soporte.",
                        "Cambiar el país del negocio",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Checked again after the await, since settings or the current user can differ
                // from when the click started.
                if (!PuedeCorregirPais)
                    return;

                var owner = Window.GetWindow(this);
                // The selector is shown only with a loaded, visible owner window. Otherwise the
                // click ends silently.
                if (owner == null || !owner.IsLoaded || !owner.IsVisible)
                    return;

                // Captured before the dialog, so the comparison uses the code in effect before the
                // selection.
                var paisAnterior = BusinessRegion.CountryCode ?? string.Empty;
                var seleccion = new SeleccionarPaisNegocioWindow(true) { Owner = owner };
                var aceptadoSelector = seleccion.ShowDialog() == true;
                // A cancelled dialog or a blank code ends the click without a restart.
                if (!aceptadoSelector || string.IsNullOrWhiteSpace(seleccion.SelectedCountryCode))
                    return;
                // Choosing the same country, or a code other than AR or UY, ends without a
                // restart.
                if (!RequiereReinicioPorCambioPais(paisAnterior, seleccion.SelectedCountryCode))
                    return;

                _reinicioPaisPendiente = true;
                // Disabling the whole owner window stops further use of the session until the
                // restart.
                owner.IsEnabled = false;
                AppLog.Info(
                    "PaisNegocio",
                    "PaisCambiadoRequiereReinicio",
                    "Cambio de país persistido; se reinicia PRIRATO para aplicar el contexto nuevo.",
                    resultado: "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["PaisAnterior"] = paisAnterior,
                        ["PaisNuevo"] = seleccion.SelectedCountryCode
                    });
                CustomMessageBox.Show(
                    "El país del negocio quedó actualizado. PRIRATO se va a cerrar y abrir de nuevo para aplicar el cambio; no se pueden registrar más operaciones en esta sesión.",
                    "Cambiar el país del negocio",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // Restart logs a failed relaunch instead of throwing, so it does not reach the
                // finally block as an exception. The pending flag still blocks any further
                // correction in this session.
                App.Restart("CambioPaisNegocio");
            }
            finally
            {
                // Runs on every return path. The button is re-enabled only when no restart is
                // pending.
                _correccionPaisEnCurso = false;
                if (!_reinicioPaisPendiente)
                    btnCorregirPais.IsEnabled = true;
            }
        }
    }
}
