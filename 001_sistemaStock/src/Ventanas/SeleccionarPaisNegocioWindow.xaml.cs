/*
 * Lets the user pick the business country from a combo box whose items carry the country code in
 * Tag, in one of two modes fixed at construction: first-time confirmation or admin correction.
 * ConfigurarModo fills the texts and preselects an item. The confirm handler resolves
 * IDatabaseHelper from App.ServiceProvider and calls the save or the change method for the mode.
 * It applies the code to BusinessRegion only in first-time mode, then closes with a true result.
 * Failures and rejected confirmations appear in the status line and keep the dialog open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Diálogo compartido por el asistente inicial y por el botón de corrección (admin).
    /// </summary>
    public partial class SeleccionarPaisNegocioWindow : Window
    {
        /// <summary>
        /// Fixed mode flag that decides the texts, which database method runs, and whether the
        /// country is applied to BusinessRegion right away.
        /// </summary>
        private readonly bool _esCambio;

        /// <summary>Código canónico confirmado; queda vacío si el cambio se cancela.</summary>
        public string SelectedCountryCode { get; private set; }

        /// <summary>
        /// The parameterless constructor opens in first-time confirmation mode.
        /// </summary>
        public SeleccionarPaisNegocioWindow()
            : this(false)
        {
        }

        /// <param name="esCambio">
        /// <c>false</c>: confirmación inicial obligatoria de un negocio sin país.
        /// <c>true</c>: corrección desde un administrador.
        /// </param>
        public SeleccionarPaisNegocioWindow(bool esCambio)
        {
            _esCambio = esCambio;
            InitializeComponent();
            // Must run after InitializeComponent because it writes to the named controls.
            ConfigurarModo();
        }

        /// <summary>Indica si el diálogo se abrió para corregir el país en lugar de elegirlo por primera vez.</summary>
        public bool EsCambio => _esCambio;

        private void ConfigurarModo()
        {
            if (_esCambio)
            {
                txtTitulo.Text = "Cambiar el país del negocio";
                txtDescripcion.Text =
                    "Sólo podés corregir el país antes de registrar operaciones: la base no debe tener ventas, " +
                    "presupuestos, remitos, notas, caja, cuenta corriente, pendientes fiscales ni catálogo con " +
                    "importes.";
                txtAvisoCambio.Text = "Si este negocio ya operó, la corrección se realiza por soporte.";
                txtPaisActual.Text = $"País actual: {BusinessRegion.DisplayName}.";
                txtPaisActual.Visibility = Visibility.Visible;
                borderAviso.Visibility = Visibility.Visible;
                btnConfirmar.Content = "Cambiar país";
                // With IsDefault off, pressing Enter does not trigger the change; it needs an
                // explicit click.
                btnConfirmar.IsDefault = false;
                // Preselects the stored country; if BusinessRegion.CountryCode is blank, nothing
                // is selected.
                SeleccionarPaisActual();
            }
            else
            {
                txtTitulo.Text = "Elegí el país del negocio";
                txtDescripcion.Text =
                    "El país define la moneda y las funciones de todas las PCs del negocio. Confirmalo con " +
                    "cuidado: no se cambia por rutina una vez que empieces a operar.";
                // Preselecciona Argentina como valor inicial sin confirmarlo.
                SeleccionarPais("AR");
            }
        }

        private void SeleccionarPaisActual()
        {
            SeleccionarPais(BusinessRegion.CountryCode);
        }

        /// <summary>
        /// Matches Tag with an ordinal, case-sensitive comparison and stops at the first hit, so
        /// "ar" would not select an item tagged "AR". A blank code or no match leaves the current
        /// selection untouched.
        /// </summary>
        private void SeleccionarPais(string actual)
        {
            if (string.IsNullOrWhiteSpace(actual))
            {
                return;
            }
            foreach (var item in cmbPais.Items)
            {
                if (item is ComboBoxItem entry
                    && entry.Tag is string codigo
                    && string.Equals(codigo, actual, StringComparison.Ordinal))
                {
                    cmbPais.SelectedItem = entry;
                    return;
                }
            }
        }

        private string ObtenerPaisSeleccionado()
        {
            // Null when nothing is selected or when the selected item's Tag is not a string; the
            // caller treats null as no choice.
            return (cmbPais.SelectedItem as ComboBoxItem)?.Tag as string;
        }

        private async void BtnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            var codigo = ObtenerPaisSeleccionado();
            if (codigo == null)
            {
                MostrarEstado("Elegí un país para continuar.");
                cmbPais.Focus();
                return;
            }

            // Resolved at click time; null when the provider is not an IServiceProvider or has no
            // registration, in which case nothing is saved.
            var dbHelper = (App.ServiceProvider as IServiceProvider)?.GetService(typeof(IDatabaseHelper)) as IDatabaseHelper;
            if (dbHelper == null)
            {
                MostrarEstado("No se pudo acceder a la base del negocio. Cerrá y volvé a abrir PRIRATO.");
                return;
            }

            // Disabled during the await to block a second submit; the finally block re-enables it
            // on every path, including the rejected-confirmation return.
            btnConfirmar.IsEnabled = false;
            MostrarEstado(string.Empty);
            try
            {
                if (_esCambio)
                {
                    await dbHelper.ChangeBusinessCountryAsync(codigo);
                }
                else
                {
                    // False means a different country was already confirmed; the dialog stays open
                    // and SelectedCountryCode stays unassigned.
                    var confirmo = await dbHelper.SaveBusinessRegionalProfileAsync(codigo);
                    if (!confirmo)
                    {
                        MostrarEstado(
                            "El país del negocio ya estaba confirmado con otro valor. " +
                            "Si necesitás corregirlo, hacelo desde una base local sin operaciones.");
                        return;
                    }
                }

                // En la confirmación inicial aplica el país en caliente; en el cambio sólo registra el resultado.
                if (!_esCambio)
                {
                    BusinessRegion.ApplyCountryCode(codigo);
                }
                // Assigned only after the database step succeeded, so callers can rely on it only
                // when the dialog returns true.
                SelectedCountryCode = codigo;
                AppLog.Info(
                    "PaisNegocio",
                    _esCambio ? "PaisCambiado" : "PaisElegido",
                    _esCambio
                        ? "Un administrador cambió el país del negocio desde la ventana de selección."
                        : "Se eligió el país inicial del negocio.",
                    "OK",
                    extra: new System.Collections.Generic.Dictionary<string, string> { ["CountryCode"] = codigo });
                DialogWindowHelper.CerrarConResultado(this, true);
            }
            catch (Exception ex)
            {
                // The exception message is both logged and shown to the user as is; the dialog
                // stays open for another try.
                AppLog.Advertencia("PaisNegocio", "CambioPaisFallido", ex.Message, "FALLA");
                MostrarEstado(ex.Message);
            }
            finally
            {
                btnConfirmar.IsEnabled = true;
            }
        }

        private void MostrarEstado(string mensaje)
        {
            txtEstado.Text = mensaje;
            // An empty or whitespace message hides the status line, which is how
            // MostrarEstado(string.Empty) clears an earlier error.
            txtEstado.Visibility = string.IsNullOrWhiteSpace(mensaje) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
