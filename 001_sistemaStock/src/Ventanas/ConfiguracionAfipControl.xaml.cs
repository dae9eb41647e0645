/*
 * Code-behind for a WPF settings panel where a business enters its fiscal identity, a PFX
 * certificate, the folder for fiscal PDFs, the A4 layout and a logo. The constructor loads
 * `Settings.Default` into the controls through `CargarConfiguracionActual`. When the region is not
 * Argentina, `AplicarPais` hides the fiscal fields. Saving starts in `BtnGuardar_Click`.
 * Non-fiscal regions take the short `GuardarDatosGeneralesNegocio` path. Fiscal regions validate
 * the fields and the certificate, write and persist the settings, flag pending queue items when
 * credentials change, reload the fiscal service manager and raise `Guardado`. The two bindable
 * properties read and write `Settings.Default` directly and raise `PropertyChanged` for the XAML
 * bindings.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace sistemaStock.Ventanas
{
    public partial class ConfiguracionAfipControl : UserControl, INotifyPropertyChanged
    {
        // Evento para avisar que se guardó una config
        public event EventHandler<bool>? Guardado;

        /// <summary>
        /// Path of the logo the preview shows, and the value both save paths write to
        /// `BusinessLogoPath`. Null means no logo and is stored as an empty string. Uploading or
        /// removing a logo changes only this field; the setting changes on save.
        /// </summary>
        private string? _logoPath;

        /// <summary>Pinceles de tema (oscuro/claro): nunca usar <see cref="System.Windows.Media.Brushes"/> fijos acá.</summary>
        private static Brush ThemeBrush(string key, Brush fallback)
            => Application.Current?.TryFindResource(key) as Brush ?? fallback;

        /// <summary>
        /// Both the getter and the setter pass through `IvaHelper.NormalizarCondicionIvaEmisor`, so
        /// bindings always see the normalized text. The setter compares normalized values, so
        /// assigning an equivalent spelling raises no `PropertyChanged`.
        /// </summary>
        public string CondicionIvaEmisor
        {
            get => IvaHelper.NormalizarCondicionIvaEmisor(Settings.Default.CondicionIvaEmisor);
            set
            {
                var normalized = IvaHelper.NormalizarCondicionIvaEmisor(value);
                // The binding writes straight into `Settings.Default` in memory; the save handlers
                // below are what persist it through `UserSettingsSaveHelper`.
                if (Settings.Default.CondicionIvaEmisor != normalized)
                {
                    Settings.Default.CondicionIvaEmisor = normalized;
                    OnPropertyChanged(nameof(CondicionIvaEmisor));
                }
            }
        }
      
        /// <summary>
        /// Unlike the VAT condition, this is a plain passthrough with no normalization;
        /// `NormalizarProvinciaGuardada` is what maps the stored text onto an entry of
        /// `ProvinciasList`.
        /// </summary>
        public string ProvinciaFacturacion
        {
            get => Settings.Default.ProvinciaFacturacion;
            set
            {
                if (Settings.Default.ProvinciaFacturacion != value)
                {
                    Settings.Default.ProvinciaFacturacion = value;
                    OnPropertyChanged(nameof(ProvinciaFacturacion));
                }
            }
        }

        /// <summary>
        /// Maps the stored province onto an entry of `ProvinciasList` in three steps. An exact
        /// match on the trimmed text returns without writing anything back. Otherwise the first
        /// entry whose `LeyendaFiscalCatalogoHelper.Normalizar` form equals the stored value's form
        /// is assigned. If nothing matches, the value becomes "Ninguno".
        /// </summary>
        private void NormalizarProvinciaGuardada()
        {
            // A null setting becomes an empty string here, so the comparisons below never see null
            // and it ends up as "Ninguno" unless an entry normalizes to the same form.
            var actual = (Settings.Default.ProvinciaFacturacion ?? string.Empty).Trim();
            if (ProvinciasList.Contains(actual))
            {
                return;
            }

            var normalizada = LeyendaFiscalCatalogoHelper.Normalizar(actual);
            foreach (var item in ProvinciasList)
            {
                if (LeyendaFiscalCatalogoHelper.Normalizar(item) == normalizada)
                {
                    ProvinciaFacturacion = item;
                    return;
                }
            }

            ProvinciaFacturacion = "Ninguno";
        }

        /// <summary>
        /// The list starts with "Ninguno" and continues with each jurisdiction Id in the order the
        /// catalog returns them. "Ninguno" is the fallback `NormalizarProvinciaGuardada` assigns,
        /// so it must remain in the list for the combo to show it.
        /// </summary>
        private static List<string> ConstruirProvinciasList()
        {
            var lista = new List<string> { "Ninguno" };
            foreach (LeyendaFiscalJurisdiccion item in LeyendaFiscalCatalogoHelper.Jurisdicciones())
            {
                lista.Add(item.Id);
            }

            return lista;
        }

        public List<string> CondicionesIvaEmisorList { get; } = new List<string>
        {
            "IVA Responsable Inscripto",
            "Monotributo",
            "Exento"
        };

        /// <summary>
        /// Field initializers run before the constructor body, so this list is already filled when
        /// the constructor calls `NormalizarProvinciaGuardada`.
        /// </summary>
        public List<string> ProvinciasList { get; } = ConstruirProvinciasList();

        /// <summary>
        /// Read once per control instance. It decides both whether the environment selector is
        /// shown and how `cmbAmbiente` maps to `AfipModoProduccion` when loading and saving.
        /// </summary>
        private readonly bool _mostrarSelectorAmbiente = CloudApiEndpointHelper.IsCloudEnvironmentSelectorEnabled();

        /// <summary>
        /// Order matters here. `InitializeComponent` must come first because every later step
        /// touches named controls. The two property assignments push stored values through the
        /// setters, so the VAT condition is normalized. The province is then normalized before
        /// `DataContext` is set, so the bindings read the cleaned values. `AplicarPais` runs before
        /// the values are loaded into the fields.
        /// </summary>
        public ConfiguracionAfipControl()
        {
            InitializeComponent();
            CondicionIvaEmisor = Settings.Default.CondicionIvaEmisor;
            ProvinciaFacturacion = Settings.Default.ProvinciaFacturacion;
            NormalizarProvinciaGuardada();
            DataContext = this;
            AplicarPais();
            CargarConfiguracionActual();

            // La selección de ambiente solo se muestra si está habilitada (producción es el default).
            AmbienteSelectorPanel.Visibility = _mostrarSelectorAmbiente ? Visibility.Visible : Visibility.Collapsed;

            // Permitir solo números y guiones en el CUIT
            DataObject.AddPastingHandler(txtCuitEmisor, OnPasteCuit);

            // The handler rereads `BusinessLogoPath` from settings rather than using event data,
            // treating a blank value as no logo. `Dispatcher.Invoke` runs the preview update on
            // this control's UI thread whichever thread raises the event.
            LogoHelper.LogoChanged += (_, _) =>
            {
                _logoPath = string.IsNullOrWhiteSpace(Settings.Default.BusinessLogoPath)
                    ? null
                    : Settings.Default.BusinessLogoPath;
                Dispatcher.Invoke(UpdateLogoPreview);
            };
        }

        private void CargarConfiguracionActual()
        {
            // A stored CUIT of zero or less shows an empty field. Otherwise it is padded to 11
            // digits and split 2-8-1. For example, 20123456789 becomes "20-12345678-9", and a
            // 10-digit 2012345678 is padded to "02012345678" and shown as "02-01234567-8".
            if (Settings.Default.CuitEmisor > 0)
            {
                var cuitStr = Settings.Default.CuitEmisor.ToString().PadLeft(11, '0');
                txtCuitEmisor.Text = $"{cuitStr.Substring(0, 2)}-{cuitStr.Substring(2, 8)}-{cuitStr.Substring(10, 1)}";
            }
            else
            {
                txtCuitEmisor.Text = "";
            }
            txtRazonSocialEmisor.Text = Settings.Default.RazonSocialEmisor;
            txtDomicilioComercial.Text = Settings.Default.DomicilioComercial;
            // "F0" shows the stored number with no decimals and no group separators.
            txtIngresosBrutos.Text = Settings.Default.IngresosBrutos.ToString("F0");
            ProvinciaFacturacion = Settings.Default.ProvinciaFacturacion;
            dpFechaInicioActividades.SelectedDate = Settings.Default.FechaInicioActividades;
            txtPuntoVenta.Text = Settings.Default.PuntoVentaAfip.ToString();
            txtRutaCertificado.Text = Settings.Default.RutaCertificadoPfx;
            // Index 0 is homologation and index 1 is production. When the selector is hidden,
            // index 1 is chosen regardless of the stored flag, which matches the save rule that
            // forces production in that case.
            cmbAmbiente.SelectedIndex = _mostrarSelectorAmbiente && !Settings.Default.AfipModoProduccion ? 0 : 1;

            CondicionIvaEmisor = Settings.Default.CondicionIvaEmisor;


            // In fiscal regions, the destination folder is resolved with the configured path
            // included. If resolving fails, an error is shown and the raw stored folder is
            // displayed. On success, a non-blank stored folder wins over the resolved path, and a
            // warning appears only when the helper fell back and supplied a message.
            if (BusinessRegion.FiscalEnabled)
            {
                var destinoFiscal = FileHelpers.ResolveDestinoPdf(esFiscal: true, includeConfiguredPath: true, true);
                if (!destinoFiscal.Success)
                {
                    CustomMessageBox.Show(
                        destinoFiscal.WarningMessage ?? "No se pudo preparar la carpeta de comprobantes fiscales. Revise la configuración.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    txtFiscalFolder.Text = Settings.Default.FiscalPdfFolder;
                }
                else
                {
                    txtFiscalFolder.Text = string.IsNullOrWhiteSpace(Settings.Default.FiscalPdfFolder)
                        ? destinoFiscal.Path
                        : Settings.Default.FiscalPdfFolder;

                    if (destinoFiscal.UsedFallback && !string.IsNullOrWhiteSpace(destinoFiscal.WarningMessage))
                    {
                        CustomMessageBox.Show(
                            destinoFiscal.WarningMessage,
                            "Carpeta de comprobantes",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }
            else
            {
                txtFiscalFolder.Text = Settings.Default.FiscalPdfFolder ?? string.Empty;
            }
            // Same blank-means-none rule as the `LogoChanged` handler, so both ways of loading the
            // logo agree.
            _logoPath = string.IsNullOrWhiteSpace(Settings.Default.BusinessLogoPath) ? null : Settings.Default.BusinessLogoPath;
            UpdateLogoPreview();

            // Index 1 stands for `Clasico` and index 0 for the other layout; `BtnGuardar_Click`
            // maps the index back the same way, storing `Moderno` for anything but 1.
            cmbDisenoA4.SelectedIndex = ComprobanteA4Diseno.Fiscal == DisenoComprobanteA4.Clasico ? 1 : 0;


            // The password box is refilled only in fiscal regions and only when a password is
            // stored; otherwise it stays empty, which `BtnGuardar_Click` treats as no password.
            if (BusinessRegion.FiscalEnabled && !string.IsNullOrEmpty(Settings.Default.PasswordCertificado))
            {
                pwdCertificado.Password = Settings.Default.PasswordCertificado;
            }
        }

        /// <summary>
        /// The image is shown only when the path is non-blank, the file exists and
        /// `ImageHelper.LoadBitmapImage` returns a bitmap. A null result or any exception falls
        /// through to the empty state, which clears the image, relabels the upload button and hides
        /// the remove button.
        /// </summary>
        private void UpdateLogoPreview()
        {
            if (!string.IsNullOrWhiteSpace(_logoPath) && File.Exists(_logoPath))
            {
                try
                {
                    var bitmap = ImageHelper.LoadBitmapImage(_logoPath);
                    if (bitmap != null)
                    {
                        imgLogo.Source = bitmap;
                        btnUploadLogo.Content = "Cambiar";
                        btnRemoveLogo.Visibility = Visibility.Visible;
                        return;
                    }
                }
                catch (Exception) { }
            }

            imgLogo.Source = null;
            btnUploadLogo.Content = "Subir logo";
            btnRemoveLogo.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Argentina keeps the fiscal layout as loaded. Any other region retitles the panel,
        /// collapses the CUIT, province, gross income, VAT, start date, certificate, point of sale,
        /// environment and fiscal folder controls, and rewrites the logo help texts for internal
        /// documents.
        /// </summary>
        private void AplicarPais()
        {
            if (BusinessRegion.IsArgentina)
            {
                return;
            }

            TxtTituloConfiguracion.Text = "Datos del negocio";
            TxtAyudaConfiguracion.Text =
                "Configurá la identidad comercial y la moneda del negocio. Este negocio no usa la integración fiscal argentina.";
            TxtIdentidadTitulo.Text = "Datos comerciales";

            LblCuitEmisor.Visibility = Visibility.Collapsed;
            txtCuitEmisor.Visibility = Visibility.Collapsed;
            LblProvincia.Visibility = Visibility.Collapsed;
            CmbProvincia.Visibility = Visibility.Collapsed;
            LblIngresosBrutos.Visibility = Visibility.Collapsed;
            txtIngresosBrutos.Visibility = Visibility.Collapsed;
            LblCondicionIva.Visibility = Visibility.Collapsed;
            CmbCondicionIva.Visibility = Visibility.Collapsed;
            LblFechaInicio.Visibility = Visibility.Collapsed;
            dpFechaInicioActividades.Visibility = Visibility.Collapsed;
            BorderCertificado.Visibility = Visibility.Collapsed;
            LblPuntoVenta.Visibility = Visibility.Collapsed;
            txtPuntoVenta.Visibility = Visibility.Collapsed;
            AmbienteSelectorPanel.Visibility = Visibility.Collapsed;
            LblCarpetaFiscal.Visibility = Visibility.Collapsed;
            GridCarpetaFiscal.Visibility = Visibility.Collapsed;

            TxtEmisionTitulo.Text = "Moneda";
            LogoHelpText.Text = "Logo compartido por los documentos internos. JPG o PNG · Hasta 2 MB · Mínimo 100 × 100 px.";
            LogoHelpIcon.ToolTip = "Se mostrará en los documentos internos. Formatos: JPG/PNG. Máx 2MB. Mín 100x100px.";
        }

        /// <summary>
        /// Save path for regions without fiscal integration. Name and address must be non-blank,
        /// and the currency panel must accept its value. Only then are the trimmed name, address
        /// and logo path written, persisted and logged, and `Guardado` is raised with `true`.
        /// </summary>
        private void GuardarDatosGeneralesNegocio()
        {
            if (string.IsNullOrWhiteSpace(txtRazonSocialEmisor.Text))
            {
                Msg("Razón Social no puede quedar vacía.", "Datos del negocio", MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(txtDomicilioComercial.Text))
            {
                Msg("Domicilio Comercial no puede quedar vacío.", "Datos del negocio", MessageBoxImage.Warning);
                return;
            }

            // The currency panel reports its own errors. A false result returns before name,
            // address or logo are assigned.
            if (!PanelMoneda.TryGuardarMonedaEnSettings())
            {
                return;
            }

            Settings.Default.RazonSocialEmisor = txtRazonSocialEmisor.Text.Trim();
            Settings.Default.DomicilioComercial = txtDomicilioComercial.Text.Trim();
            Settings.Default.BusinessLogoPath = _logoPath ?? string.Empty;
            UserSettingsSaveHelper.TrySaveFromCaller(true);

            AppLog.Info(
                "Negocio",
                "GuardarDatosNegocio",
                "Datos generales del negocio guardados.",
                "OK",
                null,
                null,
                null,
                null,
                new Dictionary<string, string>
                {
                    ["Pais"] = BusinessRegion.DisplayName,
                    ["Moneda"] = PanelMoneda.MonedaId
                });

            CustomMessageBox.Show(
                "Datos del negocio guardados.",
                "Datos del negocio",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Guardado?.Invoke(this, true);
        }

        /// <summary>
        /// The CUIT is read from the chosen file only when a password is already typed. If the
        /// password comes later, `BtnGuardar_Click` repeats the extraction at save time. An empty
        /// extraction leaves the typed CUIT untouched.
        /// </summary>
        private void BtnExaminarCertificado_Click(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "PFX|*.pfx|P12|*.p12|Todos|*.*", Title = "Seleccionar certificado" };
            if (dlg.ShowDialog() == true)
            {
                txtRutaCertificado.Text = dlg.FileName;

                // Al seleccionar certificado, intentar extraer CUIT automáticamente
                if (!string.IsNullOrEmpty(pwdCertificado.Password))
                {
                    var cuitExtraido = ExtraerCuitDesdeCertificado(dlg.FileName, pwdCertificado.Password);
                    if (!string.IsNullOrEmpty(cuitExtraido))
                    {
                        txtCuitEmisor.Text = cuitExtraido;
                    }
                }
            }
        }
        /// <summary>
        /// Clearing both fields puts the certificate in the empty state, which saving accepts with
        /// a warning. Clearing only one of them would be rejected as incomplete.
        /// </summary>
        private void BtnLimpiarCertificado_Click(object s, RoutedEventArgs e)
        {
            txtRutaCertificado.Clear();
            pwdCertificado.Clear();
        }

        /// <summary>
        /// The offer panel is visible only while the certificate path is blank. The handler also
        /// runs when `CargarConfiguracionActual` fills the text, so the initial state follows the
        /// stored path.
        /// </summary>
        private void TxtRutaCertificado_TextChanged(object sender, TextChangedEventArgs e)
        {
            PanelOfertaCertificado.Visibility = string.IsNullOrWhiteSpace(txtRutaCertificado.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        /// <summary>
        /// The link is built from the stored CUIT, not the text box value, and opened through the
        /// shell. Any failure to start it is caught and replaced by an information message.
        /// </summary>
        private void BtnWhatsappCertificado_Click(object sender, RoutedEventArgs e)
        {
            var url = ArcaCertificadoOferta.UrlWhatsApp(Settings.Default.CuitEmisor);
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                CustomMessageBox.Show(
                    "No se pudo abrir WhatsApp. Escribinos al 11-5555-0100.",
                    "Datos ARCA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The picker starts in the current folder text, or on the Desktop when that is blank. The
        /// log entry is written whether or not the dialog was confirmed and records whatever the
        /// text box then holds.
        /// </summary>
        private void BtnExaminarFiscalFolder_Click(object s, RoutedEventArgs e)
        {
            var dlg = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                Title = "Carpeta para guardar tickets fiscales",
                InitialDirectory = string.IsNullOrWhiteSpace(txtFiscalFolder.Text)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                    : txtFiscalFolder.Text
            };

            if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
            {
                txtFiscalFolder.Text = dlg.FileName;
            }

            AppLog.Info("ARCA", "CarpetaFiscal", "Carpeta fiscal seleccionada.", "OK", null, null, null, null,
                new Dictionary<string, string> { ["Carpeta"] = txtFiscalFolder.Text });
        }

        /// <summary>
        /// Resolves the default fiscal folder while ignoring the configured one. Only the text box
        /// changes here; `FiscalPdfFolder` is written when the user saves.
        /// </summary>
        private void BtnResetFiscalFolder_Click(object s, RoutedEventArgs e)
        {
            var destino = FileHelpers.ResolveDestinoPdf(esFiscal: true, includeConfiguredPath: false, false);
            if (!destino.Success)
            {
                CustomMessageBox.Show(
                    destino.WarningMessage ?? "No se pudo preparar la carpeta predeterminada.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }
            txtFiscalFolder.Text = destino.Path;
            AppLog.Info("ARCA", "CarpetaFiscal", "Carpeta fiscal restablecida.", "OK", null, null, null, null,
                new Dictionary<string, string> { ["Carpeta"] = destino.Path });
        }

        /// <summary>
        /// An async void handler. Validation runs in a fixed order and any failure shows a message,
        /// logs a warning and returns before settings are touched. After the writes, settings are
        /// persisted, and then the queue and service manager are awaited on the UI context.
        /// </summary>
        private async void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // While a country change awaits restart, the click does nothing and shows no message.
            if (PanelPais.ReinicioPaisPendiente)
            {
                return;
            }

            if (!BusinessRegion.FiscalEnabled)
            {
                GuardarDatosGeneralesNegocio();
                return;
            }

            // 1) Certificado (opcional): si falta, se guarda igual.
            var rutaCert = txtRutaCertificado.Text.Trim();
            var pwd = pwdCertificado.Password ?? string.Empty;
            // Empty means both path and password are blank. The XOR on the next line is true when
            // exactly one is filled; for example, a path with no password gives incomplete true
            // and empty false.
            var certificadoVacio = string.IsNullOrWhiteSpace(rutaCert) && string.IsNullOrWhiteSpace(pwd);
            var certificadoIncompleto = string.IsNullOrWhiteSpace(rutaCert) ^ string.IsNullOrWhiteSpace(pwd);
            // These snapshots are taken before `Settings.Default` is overwritten and are compared
            // later to decide whether credentials changed and whether the access ticket must be
            // cleared.
            var credencialesPrevias = Settings.Default.RutaCertificadoPfx ?? string.Empty;
            var claveCertificadoPrevia = Settings.Default.PasswordCertificado ?? string.Empty;
            var modoPreviasProduccion = Settings.Default.AfipModoProduccion;
            var cuitPrevio = Settings.Default.CuitEmisor;
            var pvPrevio = Settings.Default.PuntoVentaAfip;

            // 🔍 Si hay certificado seleccionado y contraseña ingresada, extraer CUIT automáticamente
            if (!certificadoVacio && !certificadoIncompleto && File.Exists(rutaCert) && !string.IsNullOrEmpty(pwd))
            {
                // Reached only with both fields filled and an existing file. A CUIT found in the
                // certificate replaces whatever the user typed, so the subject wins over manual
                // input.
                var cuitExtraido = ExtraerCuitDesdeCertificado(rutaCert, pwd);
                if (!string.IsNullOrEmpty(cuitExtraido))
                {
                    txtCuitEmisor.Text = cuitExtraido; // Actualizar el campo CUIT con el extraído
                }
            }

            // 2) CUIT
            var cuitTxt = txtCuitEmisor.Text.Replace("-", "").Trim();
            // Dashes are removed before the check, so "20-12345678-9" becomes "20123456789" and
            // passes. Inner spaces or a count other than 11 digits fail.
            if (!Regex.IsMatch(cuitTxt, @"^\d{11}$"))
            {
                Msg("CUIT inválido. Debe tener 11 dígitos (con o sin guiones).", "CUIT Emisor", MessageBoxImage.Warning);
                AppLog.Advertencia("ARCA", "GuardarConfiguracion", "CUIT invalido.", "FALLA");
                return;
            }
            // The regex guarantees exactly 11 digits, which always fit in a long, so `Parse`
            // cannot throw here.
            long cuit = long.Parse(cuitTxt);

            // 3) Razón Social
            if (string.IsNullOrWhiteSpace(txtRazonSocialEmisor.Text))
            {
                Msg("Razón Social no puede quedar vacía.", "Error", MessageBoxImage.Warning);
                AppLog.Advertencia("ARCA", "GuardarConfiguracion", "Razon social vacia.", "FALLA");
                return;
            }

            // 4) Domicilio Comercial
            if (string.IsNullOrWhiteSpace(txtDomicilioComercial.Text))
            {
                Msg("Domicilio Comercial no puede quedar vacío.", "Error", MessageBoxImage.Warning);
                AppLog.Advertencia("ARCA", "GuardarConfiguracion", "Domicilio comercial vacio.", "FALLA");
                return;
            }


            // 6) Ingresos Brutos
            if (!NumberParsingHelper.TryParseDecimalFlexible(txtIngresosBrutos.Text, out decimal ib) || ib < 0)
            {
                // Reached when the text does not parse with the flexible decimal helper or is
                // negative; zero is accepted.
                Msg("Ingresos Brutos inválidos.", "Error", MessageBoxImage.Warning);
                AppLog.Advertencia("ARCA", "GuardarConfiguracion", "Ingresos brutos invalidos.", "FALLA");
                return;
            }

            // 7) Fecha de Inicio de Actividades
            if (!dpFechaInicioActividades.SelectedDate.HasValue)
            {
                Msg("Debe elegir Fecha de Inicio de Actividades.", "Error", MessageBoxImage.Warning);
                AppLog.Advertencia("ARCA", "GuardarConfiguracion", "Fecha inicio actividades faltante.", "FALLA");
                return;
            }

            // 9) PuntoVenta
            if (!int.TryParse(txtPuntoVenta.Text, out int pv) || pv <= 0 || pv > 9999)
            {
                // Only 1 to 9999 pass; for example "0", "10000" and "-3" all land here.
                Msg("PuntoVenta entre 1 y 9999.", "Error", MessageBoxImage.Warning);
                AppLog.Advertencia("ARCA", "GuardarConfiguracion", "Punto de venta invalido.", "FALLA");
                return;
            }

            // 10) Certificado y Contraseña
            if (certificadoIncompleto)
            {
                Msg("Completá tanto la ruta como la contraseña del certificado, o limpiá ambos campos.", "Certificado ARCA", MessageBoxImage.Warning);
                AppLog.Advertencia("ARCA", "GuardarConfiguracion", "Configuracion parcial de certificado.", "FALLA");
                return;
            }

            // Rechecked here because the CUIT extraction step above silently skips a missing file.
            if (!certificadoVacio && !File.Exists(rutaCert))
            {
                Msg("Ruta de certificado inválida.", "Error", MessageBoxImage.Warning);
                AppLog.Advertencia("ARCA", "GuardarConfiguracion", "Ruta de certificado invalida.", "FALLA");
                return;
            }

            // `ValidarCertificadoPfx` opens the file with the given password and also requires a
            // private key; its error text is both shown and logged.
            if (!certificadoVacio && !ValidarCertificadoPfx(rutaCert, pwd, out var certificateError))
            {
                Msg(certificateError ?? "No se pudo abrir el certificado PFX.", "Certificado ARCA", MessageBoxImage.Warning);
                AppLog.Advertencia("ARCA", "GuardarConfiguracion", "Certificado PFX invalido.",
                    "FALLA", null, null, null, null, new Dictionary<string, string> { ["Error"] = certificateError });
                return;
            }

            // The getter normalizes the stored value, so this catches the case where no condition
            // is set.
            if (string.IsNullOrWhiteSpace(CondicionIvaEmisor))
            {
                Msg("Seleccione Condición IVA.", "Error", MessageBoxImage.Warning);
                AppLog.Advertencia("ARCA", "GuardarConfiguracion", "Condicion IVA faltante.", "FALLA");
                return;
            }

            // This is the last check before settings are assigned; a false result returns with the
            // CUIT and other fields not yet written.
            if (!PanelMoneda.TryGuardarMonedaEnSettings())
            {
                return;
            }

            // 11) Guardar en Settings
            Settings.Default.CuitEmisor = cuit;
            Settings.Default.RazonSocialEmisor = txtRazonSocialEmisor.Text.Trim();
            Settings.Default.DomicilioComercial = txtDomicilioComercial.Text.Trim();
            Settings.Default.ProvinciaFacturacion = ProvinciaFacturacion;
            // The cast drops any fraction, so 1500.75 is stored as 1500.
            Settings.Default.IngresosBrutos = (long)ib;
            Settings.Default.FechaInicioActividades = dpFechaInicioActividades.SelectedDate.Value;
            Settings.Default.PuntoVentaAfip = pv;
            // When the certificate is empty, both values are stored as empty strings, which
            // removes any previously configured certificate.
            Settings.Default.PasswordCertificado = pwd;
            Settings.Default.RutaCertificadoPfx = rutaCert;
         
            // Validar/crear la carpeta fiscal antes de persistir en Settings.
            var chosenFolder = txtFiscalFolder.Text.Trim();
            // A blank folder is replaced by the resolved default. A typed folder must pass
            // `TryValidateCustomDestinoPdf`, and its normalized form is what gets stored. Either
            // failure returns before persisting.
            if (string.IsNullOrWhiteSpace(chosenFolder))
            {
                var destino = FileHelpers.ResolveDestinoPdf(esFiscal: true, includeConfiguredPath: false, false);
                if (!destino.Success)
                {
                    CustomMessageBox.Show(
                        destino.WarningMessage ?? "No se pudo preparar la carpeta predeterminada para las facturas.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                Settings.Default.FiscalPdfFolder = destino.Path;
            }
            else
            {
                if (!FileHelpers.TryValidateCustomDestinoPdf(
                        chosenFolder,
                        out var normalizedFolder,
                        out var folderError,
                        out _))
                {
                    CustomMessageBox.Show(
                        folderError ?? "La carpeta fiscal especificada no es válida.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                Settings.Default.FiscalPdfFolder = normalizedFolder;
            }
            Settings.Default.BusinessLogoPath = _logoPath ?? string.Empty;
            Settings.Default.FacturaA4Diseno = ComprobanteA4Diseno.ToSetting(
                cmbDisenoA4.SelectedIndex == 1
                    ? DisenoComprobanteA4.Clasico
                    : DisenoComprobanteA4.Moderno);
            // Production is forced when the selector is hidden. Otherwise index 1 means production
            // and index 0 homologation.
            Settings.Default.AfipModoProduccion = !_mostrarSelectorAmbiente || cmbAmbiente.SelectedIndex == 1;

            // Certificate paths compare case-insensitively and passwords ordinally. The point of
            // sale counts here but is not passed to `DebeLimpiarTicket`, so changing only the
            // point of sale from 1 to 2 flags pending items without that change reaching the
            // ticket decision.
            var cambioCredencialesFiscales =
                !string.Equals(credencialesPrevias, rutaCert, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(claveCertificadoPrevia, pwd, StringComparison.Ordinal)
                || modoPreviasProduccion != Settings.Default.AfipModoProduccion
                || cuitPrevio != cuit
                || pvPrevio != pv;
            var limpiarTicketAcceso = AfipTicketPolicy.DebeLimpiarTicket(
                credencialesPrevias,
                claveCertificadoPrevia,
                modoPreviasProduccion,
                cuitPrevio,
                rutaCert,
                pwd,
                Settings.Default.AfipModoProduccion,
                cuit);

            // Settings are persisted before the awaits below, so the stored configuration does not
            // depend on the queue or reload steps completing.
            UserSettingsSaveHelper.TrySaveFromCaller(true);
            if (cambioCredencialesFiscales)
            {
                // If the provider is null or the service is not registered, pending items are left
                // as they are.
                var queueService = App.ServiceProvider?.GetService<AfipQueueService>();
                if (queueService != null)
                {
                    await queueService.RequireManualReprocessForCurrentPendingsAsync(
                        "Se actualizó la configuración/certificado ARCA. Este comprobante no se reintentará automáticamente; reintentá manualmente desde Informes si corresponde.");
                }
            }

            // With a manager, the reload receives the ticket decision. Without one, a required
            // ticket clear is done directly through the static `AfipService.ClearCachedTicket`.
            var afipManager = App.ServiceProvider?.GetService<AfipServiceManager>();
            if (afipManager != null)
            {
                await afipManager.ReloadAsync("Datos ARCA guardados", limpiarTicket: limpiarTicketAcceso);
            }
            else if (limpiarTicketAcceso)
            {
                AfipService.ClearCachedTicket();
            }

            if (certificadoVacio)
            {
                CustomMessageBox.Show(
                    "Configuración ARCA guardada sin certificado. La facturación fiscal no va a funcionar hasta que cargues un certificado válido.",
                    "ARCA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else
            {
                // When no manager could be resolved, the success message is shown even though no
                // reload happened.
                if (afipManager != null && !afipManager.IsAvailable)
                {
                    CustomMessageBox.Show(
                        "Configuración ARCA guardada, pero el servicio fiscal no pudo inicializarse: " + (afipManager.LastInitializationError ?? "error desconocido"),
                        "ARCA",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                else
                {
                    CustomMessageBox.Show(
                        "Configuración ARCA guardada. El certificado ya está activo para nuevas facturas.",
                        "Éxito",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }

            // Invariant culture keeps the logged numbers free of culture-specific formatting.
            AppLog.Info("ARCA", "GuardarConfiguracion", "Configuracion ARCA guardada.", "OK", null, null, null, null,
                new Dictionary<string, string>
                {
                    ["Cuit"] = cuit.ToString(CultureInfo.InvariantCulture),
                    ["PuntoVenta"] = pv.ToString(CultureInfo.InvariantCulture),
                    ["Ambiente"] = Settings.Default.AfipModoProduccion ? "Produccion" : "Homologacion",
                    ["CertificadoConfigurado"] = certificadoVacio ? "No" : "Si"
                });

            // Notificar éxito a la ventana
            Guardado?.Invoke(this, true);
        }

        /// <summary>
        /// Setting `Handled` to true discards the typed text, so any input containing a non-digit
        /// is blocked.
        /// </summary>
        private void TxtInteger_PreviewTextInput(object s, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
        }

        /// <summary>
        /// Typed text passes only if its first character is a digit or it is exactly "."; anything
        /// else is swallowed.
        /// </summary>
        private void TxtDecimal_PreviewTextInput(object s, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = !(char.IsDigit(e.Text, 0) || e.Text == ".");
        }

        /// <summary>
        /// These `LostFocus` handlers only recolor the field using theme brushes with fixed
        /// fallbacks. They never block saving, which validates again on its own.
        /// </summary>
        private void TxtNonEmpty_LostFocus(object s, RoutedEventArgs e)
        {
            var tb = (System.Windows.Controls.TextBox)s;
            tb.Background = string.IsNullOrWhiteSpace(tb.Text)
                ? ThemeBrush("AppInvalidInputBackgroundBrush", System.Windows.Media.Brushes.LightPink)
                : ThemeBrush("AppValidInputBackgroundBrush", System.Windows.Media.Brushes.Transparent);
        }

        private void TxtInteger_LostFocus(object s, RoutedEventArgs e)
        {
            var tb = (System.Windows.Controls.TextBox)s;
            // `int.TryParse` fails on blank or out-of-range text, so an empty field turns the
            // invalid color.
            tb.Background = int.TryParse(tb.Text, out _)
                ? ThemeBrush("AppValidInputBackgroundBrush", System.Windows.Media.Brushes.Transparent)
                : ThemeBrush("AppInvalidInputBackgroundBrush", System.Windows.Media.Brushes.LightPink);
        }

        private void TxtDecimal_LostFocus(object s, RoutedEventArgs e)
        {
            var tb = (System.Windows.Controls.TextBox)s;
            tb.Background = NumberParsingHelper.TryParseDecimalFlexible(tb.Text, out _)
                ? ThemeBrush("AppValidInputBackgroundBrush", System.Windows.Media.Brushes.Transparent)
                : ThemeBrush("AppInvalidInputBackgroundBrush", System.Windows.Media.Brushes.LightPink);
        }
        /// <summary>
        /// The file is validated before anything changes. A successful save points `_logoPath` at
        /// the processed copy that `SaveProcessed` returns. If saving throws, `_logoPath` keeps its
        /// previous value and `UpdateLogoPreview` restores the earlier preview.
        /// </summary>
        private void BtnSubirLogo_Click(object s, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Imágenes|*.webp;*.png;*.jpg;*.jpeg",
                Title = "Seleccionar logo"
            };
            if (dlg.ShowDialog() == true)
            {
                if (!LogoHelper.Validate(dlg.FileName, out string msg))
                {
                    CustomMessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    AppLog.Advertencia("ARCA", "LogoNegocio", "Logo invalido.", "FALLA", null, null, null, null, new Dictionary<string, string>
                    {
                        ["Archivo"] = dlg.FileName
                    });
                    return;
                }

                try
                {
                    imgLogo.Source = null;
                    string saved = LogoHelper.SaveProcessed(dlg.FileName);
                    _logoPath = saved;
                    UpdateLogoPreview();
                    AppLog.Info("ARCA", "LogoNegocio", "Logo de negocio actualizado.", "OK", null, null, null, null, new Dictionary<string, string>
                    {
                        ["Archivo"] = saved
                    });

                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show(LogoHelper.BuildFriendlySaveErrorMessage(ex), "Logo de negocio", MessageBoxButton.OK, MessageBoxImage.Warning);
                    AppLog.Error("ARCA", "LogoNegocio", "Error al guardar logo.", ex, "FALLA");
                    UpdateLogoPreview();
                }
            }
        }

        /// <summary>
        /// The logo is deleted through `LogoHelper` and the preview is emptied. `BusinessLogoPath`
        /// becomes empty only when a save handler writes `_logoPath`.
        /// </summary>
        private void BtnEliminarLogo_Click(object s, RoutedEventArgs e)
        {
            LogoHelper.DeleteLogo();
            _logoPath = null;
            UpdateLogoPreview();
            AppLog.Info("ARCA", "LogoNegocio", "Logo de negocio eliminado.", "OK");
        }

        /// <summary>
        /// A cleared date turns the picker the invalid color; saving separately refuses a missing
        /// date.
        /// </summary>
        private void DpFechaInicioActividades_SelectedDateChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            dpFechaInicioActividades.Background = dpFechaInicioActividades.SelectedDate.HasValue
                ? ThemeBrush("AppValidInputBackgroundBrush", System.Windows.Media.Brushes.Transparent)
                : ThemeBrush("AppInvalidInputBackgroundBrush", System.Windows.Media.Brushes.LightPink);
        }

        /// <summary>
        /// Allows digits and dashes only; length and dash placement are checked at save time.
        /// </summary>
        private void TxtCuitEmisor_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9-]+$");
        }
        /// <summary>
        /// Pastes that are not text, or whose text contains anything besides digits and dashes, are
        /// cancelled. Null text becomes "", which fails the one-or-more pattern, so it is cancelled
        /// too.
        /// </summary>
        private void OnPasteCuit(object sender, System.Windows.DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(System.Windows.DataFormats.Text))
            {
                var text = e.DataObject.GetData(System.Windows.DataFormats.Text) as string;
                if (!System.Text.RegularExpressions.Regex.IsMatch(text ?? "", "^[0-9-]+$"))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Intenta extraer el CUIT del certificado PFX.
        /// Busca en el Subject Name del certificado el CUIT asociado.
        /// </summary>
        /// <param name="rutaPfx">Ruta al archivo PFX</param>
        /// <param name="password">Contraseña del certificado</param>
        /// <returns>CUIT en formato XX-XXXXXXXX-X o string vacío si no se encuentra</returns>
        private string ExtraerCuitDesdeCertificado(string rutaPfx, string password)
        {
            try
            {
                // A wrong password or unreadable file throws here and ends in the catch, returning
                // empty.
                var cert = new X509Certificate2(rutaPfx, password,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                // Buscar en el Subject Name
                var subject = cert.Subject ?? "";

                // Patrones comunes: "SERIALNUMBER=CUIT XXXXXXXXXXX" o "CUIT=XX-XXXXXXXX-X"
                var match = System.Text.RegularExpressions.Regex.Match(subject, @"SERIALNUMBER\s*=\s*(?:CUIT\s*)?(\d{11})");
                // The first pattern takes 11 digits after SERIALNUMBER, with an optional "CUIT"
                // prefix. For example, "SERIALNUMBER=CUIT 20123456789" yields "20-12345678-9".
                if (match.Success)
                {
                    var cuit = match.Groups[1].Value;
                    return $"{cuit.Substring(0, 2)}-{cuit.Substring(2, 8)}-{cuit.Substring(10, 1)}";
                }

                // Buscar patrón XX-XXXXXXXX-X directamente
                var match2 = System.Text.RegularExpressions.Regex.Match(subject, @"CUIT\s*=\s*(\d{2}-\d{8}-\d{1})");
                // The second pattern accepts a CUIT already written with dashes and returns it
                // unchanged.
                if (match2.Success)
                {
                    return match2.Groups[1].Value;
                }

                // Neither pattern matched, so the callers keep the CUIT already in the text box.
                return string.Empty;
            }
            catch
            {
                // Si no se puede extraer, retornar vacío para que el usuario lo ingrese manualmente
                return string.Empty;
            }
        }
        /// <summary>
        /// Opens the PFX with the password and accepts it only if it carries a private key. A load
        /// exception is turned into a user message by `CertificadoPfxDiagnostico.Mensaje`. The
        /// certificate is disposed when the method ends.
        /// </summary>
        private bool ValidarCertificadoPfx(string rutaPfx, string password, out string? error)
        {
            try
            {
                using var cert = new X509Certificate2(rutaPfx, password,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                if (!cert.HasPrivateKey)
                {
                    error = "El certificado PFX no contiene clave privada. ARCA requiere un PFX con clave privada para facturar.";
                    return false;
                }

                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = CertificadoPfxDiagnostico.Mensaje(ex);
                return false;
            }
        }

        /// <summary>
        /// Shorthand for an OK-only `CustomMessageBox` used by the validation branches.
        /// </summary>
        private void Msg(string msg, string title, MessageBoxImage ico)
            => CustomMessageBox.Show(msg, title, MessageBoxButton.OK, ico);

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raised by the two setting-backed properties so bound combos refresh after a value
        /// changes.
        /// </summary>
        private void OnPropertyChanged(string prop)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

    }
}
