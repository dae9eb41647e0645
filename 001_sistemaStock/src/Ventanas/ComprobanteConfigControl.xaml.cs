/*
 * Edits the business data printed on non-fiscal receipts: name, contact fields, A4 layout, the PDF
 * output folder, the logo and, in the Uruguay region, the currency panel. LoadSettings copies
 * Settings.Default into the controls. Guardar_Click writes them back, validates the folder, saves
 * through UserSettingsSaveHelper and closes the host window when it is not the main window.
 * _logoPath is the state shared by the logo handlers, the LogoChanged subscription and the save.
 * It reaches BusinessLogoPath only in Guardar_Click, while uploading and deleting act on the logo
 * file at once.
 */
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using sistemaStock.Helpers;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace sistemaStock.Ventanas
{
    public partial class ComprobanteConfigControl : UserControl
    {
        /// <summary>
        /// Null means no logo; every read of the setting maps an empty or whitespace value to null.
        /// </summary>
        private string? _logoPath;

        public ComprobanteConfigControl()
        {
            InitializeComponent();
            // This visibility also gates the currency save step in Guardar_Click, so outside
            // Uruguay the currency is neither shown nor saved here.
            BorderPaisMoneda.Visibility = sistemaStock.Helpers.BusinessRegion.IsUruguay
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (sistemaStock.Helpers.BusinessRegion.IsUruguay)
            {
                LogoHelpText.Text = "Logo de tus comprobantes. JPG o PNG · Hasta 2 MB · Mínimo 100 × 100 px.";
                LogoHelpIcon.ToolTip = "Se mostrará en tus comprobantes. Formatos: JPG/PNG. Máx 2MB. Mín 100x100px.";
                DisenoA4HelpText.Text = "Se usa al imprimir y al enviar por mail en A4.";
            }

            LoadSettings();
            // The handler rereads BusinessLogoPath from settings and runs the preview refresh
            // through the Dispatcher, so the image controls are touched on the UI thread whatever
            // thread raised the event.
            LogoHelper.LogoChanged += (_, __) =>
            {
                _logoPath = string.IsNullOrWhiteSpace(Settings.Default.BusinessLogoPath)
                    ? null
                    : Settings.Default.BusinessLogoPath;
                this.Dispatcher.Invoke(new Action(UpdateLogoPreview));
            };
        }

        private void LoadSettings()
        {
            txtBusiness.Text = Settings.Default.BusinessName;
            txtAddress.Text = Settings.Default.BusinessAddress;
            txtBusinessPhone.Text = Settings.Default.BusinessPhone;
            txtBusinessEmail.Text = Settings.Default.BusinessEmail;
            txtBusinessWebsite.Text = Settings.Default.BusinessWebsite;
            // Index 1 means Clasico and index 0 stands for any other design; Guardar_Click uses
            // the same mapping when writing NoFiscalA4Diseno.
            cmbDisenoA4.SelectedIndex = ComprobanteA4Diseno.NoFiscal == DisenoComprobanteA4.Clasico ? 1 : 0;

            // Resolves the folder including the configured path and persists the result. On
            // failure the box shows the raw setting, which may be empty. On success an empty
            // setting is replaced in the box by the resolved path. A fallback warning appears only
            // when UsedFallback is true and a message exists.
            var resolution = FileHelpers.ResolveDestinoPdf(false, includeConfiguredPath: true, persistResolvedPath: true);
            if (!resolution.Success)
            {
                CustomMessageBox.Show(resolution.WarningMessage ?? "No se pudo preparar la carpeta de comprobantes no fiscales. Revise la configuración.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                txtNoFiscalFolder.Text = Settings.Default.NoFiscalPdfFolder;
            }
            else
            {
                txtNoFiscalFolder.Text = string.IsNullOrWhiteSpace(Settings.Default.NoFiscalPdfFolder)
                    ? resolution.Path
                    : Settings.Default.NoFiscalPdfFolder;
                if (resolution.UsedFallback && !string.IsNullOrWhiteSpace(resolution.WarningMessage))
                    CustomMessageBox.Show(resolution.WarningMessage, "Carpeta de comprobantes", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            _logoPath = string.IsNullOrWhiteSpace(Settings.Default.BusinessLogoPath)
                ? null
                : Settings.Default.BusinessLogoPath;
            UpdateLogoPreview();
        }

        private void UpdateLogoPreview()
        {
            // The preview is shown only when the path is set, the file exists and the loader
            // returns an image. Any exception or null result falls through to the empty state,
            // with the upload button labelled for a first logo.
            if (!string.IsNullOrWhiteSpace(_logoPath) && File.Exists(_logoPath))
            {
                try
                {
                    System.Windows.Media.Imaging.BitmapSource? source = ImageHelper.LoadBitmapImage(_logoPath);
                    
                    if (source != null)
                    {
                        imgLogo.Source = source;
                        btnUploadLogo.Content = "Cambiar";
                        btnRemoveLogo.Visibility = Visibility.Visible;
                        return;
                    }
                }
                catch (System.Exception) { }
            }
            
            imgLogo.Source = null;
            btnUploadLogo.Content = "Subir logo";
            btnRemoveLogo.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The text fields and A4 layout are written into Settings.Default first. A later
        /// validation failure returns after these assignments but before UserSettingsSaveHelper
        /// runs, so this call persists nothing.
        /// </summary>
        private void Guardar_Click(object s, RoutedEventArgs e)
        {
            Settings.Default.BusinessName = txtBusiness.Text.Trim();
            Settings.Default.BusinessAddress = txtAddress.Text.Trim();
            Settings.Default.BusinessPhone = txtBusinessPhone.Text.Trim();
            Settings.Default.BusinessEmail = txtBusinessEmail.Text.Trim();
            Settings.Default.BusinessWebsite = txtBusinessWebsite.Text.Trim();

            Settings.Default.NoFiscalA4Diseno = ComprobanteA4Diseno.ToSetting(
                cmbDisenoA4.SelectedIndex == 1 ? DisenoComprobanteA4.Clasico : DisenoComprobanteA4.Moderno);

            var folder = txtNoFiscalFolder.Text.Trim();
            // An empty box means the default folder, resolved without the configured path and
            // without persisting. A non-empty box must pass TryValidateCustomDestinoPdf, and its
            // normalized form is what gets stored.
            if (string.IsNullOrWhiteSpace(folder))
            {
                var defaultResolution = FileHelpers.ResolveDestinoPdf(false, includeConfiguredPath: false, persistResolvedPath: false);
                if (!defaultResolution.Success)
                {
                    CustomMessageBox.Show(defaultResolution.WarningMessage ?? "No se pudo preparar la carpeta predeterminada para los comprobantes.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                Settings.Default.NoFiscalPdfFolder = defaultResolution.Path;
            }
            else
            {
                var validationResult = FileHelpers.TryValidateCustomDestinoPdf(folder, out var normalizedFolder, out var warningMessage, out _);
                if (!validationResult)
                {
                    CustomMessageBox.Show(warningMessage ?? "La carpeta especificada no es válida.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                Settings.Default.NoFiscalPdfFolder = normalizedFolder!;
            }

            // A false result from the currency panel stops the save before the logo path and
            // settings are written.
            if (BorderPaisMoneda.Visibility == Visibility.Visible)
            {
                if (!PanelMoneda.TryGuardarMonedaEnSettings())
                    return;
            }

            // No logo is stored as an empty string, matching the empty check LoadSettings uses to
            // read it back as null.
            Settings.Default.BusinessLogoPath = _logoPath ?? string.Empty;
            // When saving fails, the method returns without the confirmation, the log entry or
            // closing the window.
            if (!UserSettingsSaveHelper.TrySaveFromCaller())
                return;

            CustomMessageBox.ShowInfo("Configuración guardada.", "Datos no fiscales");
            AppLog.Info(
                "Comprobantes",
                "GuardarConfiguracion",
                "Configuracion de comprobantes guardada.",
                "OK",
                extra: new System.Collections.Generic.Dictionary<string, string>
                {
                    ["Negocio"] = Settings.Default.BusinessName,
                    ["CarpetaNoFiscal"] = Settings.Default.NoFiscalPdfFolder
                });

            var win = Window.GetWindow(this);
            // Only a separate host window gets a result and is closed; when the control sits in
            // the main window, it stays in place.
            if (win != null && win != System.Windows.Application.Current.MainWindow)
            {
                win.DialogResult = true;
                win.Close();
            }
        }

        private void ExaminarFolder_Click(object s, RoutedEventArgs e)
        {
            // Starts at the Desktop when the box is empty. The chosen folder only fills the box;
            // Guardar_Click validates and stores it.
            var dlg = new CommonOpenFileDialog { IsFolderPicker = true, Title = "Carpeta para guardar comprobantes", InitialDirectory = string.IsNullOrWhiteSpace(txtNoFiscalFolder.Text) ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop) : txtNoFiscalFolder.Text };
            if (dlg.ShowDialog() == CommonFileDialogResult.Ok) txtNoFiscalFolder.Text = dlg.FileName;
        }

        private void ResetNoFiscalFolder_Click(object s, RoutedEventArgs e)
        {
            // Only the text box changes here; the default path reaches Settings.Default when
            // Guardar_Click reads it from the box.
            var defaultResolution = FileHelpers.ResolveDestinoPdf(false, includeConfiguredPath: false, persistResolvedPath: false);
            if (!defaultResolution.Success)
            {
                CustomMessageBox.Show(defaultResolution.WarningMessage ?? "No se pudo preparar la carpeta predeterminada.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            txtNoFiscalFolder.Text = defaultResolution.Path;
            AppLog.Info(
                "Comprobantes",
                "CarpetaNoFiscal",
                "Carpeta no fiscal restablecida.",
                "OK",
                extra: new System.Collections.Generic.Dictionary<string, string>
                {
                    ["Carpeta"] = defaultResolution.Path
                });
        }

        private void SubirLogo_Click(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Imágenes|*.webp;*.png;*.jpg;*.jpeg", Title = "Seleccionar logo" };
            if (dlg.ShowDialog() == true)
            {
                // Invalid files are rejected before any processing, and the helper's error text is
                // shown as is.
                if (!LogoHelper.Validate(dlg.FileName, out var error))
                {
                    CustomMessageBox.Show(error, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                try
                {
                    // If SaveProcessed throws, _logoPath keeps its previous value, and the catch
                    // block's UpdateLogoPreview puts the earlier logo back.
                    imgLogo.Source = null;
                    
                    string stableLogoPath = LogoHelper.SaveProcessed(dlg.FileName);
                    _logoPath = stableLogoPath;
                    
                    UpdateLogoPreview();
                    AppLog.Info(
                        "Comprobantes",
                        "LogoNegocio",
                        "Logo actualizado en comprobantes.",
                        "OK",
                        extra: new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["Archivo"] = stableLogoPath
                        });
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show(
                        LogoHelper.BuildFriendlySaveErrorMessage(ex),
                        "Logo de negocio", MessageBoxButton.OK, MessageBoxImage.Warning);
                    AppLog.Error("Comprobantes", "LogoNegocio", "Error al guardar logo.", ex, resultado: "FALLA");
                    UpdateLogoPreview();
                }
            }
        }

        private void EliminarLogo_Click(object s, RoutedEventArgs e)
        {
            // The file is deleted immediately, while BusinessLogoPath is cleared only when
            // Guardar_Click later stores the null _logoPath as an empty string.
            LogoHelper.DeleteLogo();
            _logoPath = null;
            UpdateLogoPreview();
            AppLog.Info("Comprobantes", "LogoNegocio", "Logo eliminado en comprobantes.", "OK");
        }

        private void Cancelar_Click(object s, RoutedEventArgs e)
        {
            // Reloading discards unsaved edits in the boxes and resets _logoPath from settings. It
            // also reruns the persisting folder resolution and any messages it shows. Logo uploads
            // or deletions already done are not undone.
            LoadSettings();

            var win = Window.GetWindow(this);
            if (win != null && win != System.Windows.Application.Current.MainWindow)
            {
                win.DialogResult = false;
                win.Close();
            }

            AppLog.Advertencia("Comprobantes", "CancelarConfiguracion", "Configuracion cancelada.", "CANCELADO");
        }
    }
}
