/*
 * Manages the Gemini API key stored through CloudSecretsConfig and the chosen quota plan stored in
 * user settings. Saving or clearing the key updates the status text and raises an event so the
 * host can react. Changing the plan saves it and raises its own event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Carga, reemplaza o borra la clave API de Gemini (guardada con los secretos del equipo) y elige
    /// el plan de uso con que se calculan las cuotas de cada modelo.
    /// </summary>
    public partial class GeminiApiKeyControl : UserControl
    {
        /// <summary>
        /// True only while the constructor sets the initial plan, so that setup is neither saved
        /// back nor announced.
        /// </summary>
        private bool _cargando;

        public event EventHandler? ApiKeySaved;
        public event EventHandler? ApiKeyCleared;
        public event EventHandler? QuotaPlanChanged;

        public GeminiApiKeyControl()
        {
            InitializeComponent();
            _cargando = true;
            CmbPlan.ItemsSource = Enum.GetValues<GeminiQuotaPlan>();
            // Parsing ignores case; an empty or unknown stored value falls back to Free.
            CmbPlan.SelectedItem = Enum.TryParse<GeminiQuotaPlan>(Settings.Default.GeminiQuotaPlan, true, out var plan) ? plan : GeminiQuotaPlan.Free;
            _cargando = false;
            ActualizarEstado();
        }

        private void ActualizarEstado()
        {
            // Shows only whether a key exists and never reveals its value.
            TxtEstado.Text = CloudSecretsConfig.HasGeminiApiKey()
                ? "Hay una clave cargada. Escribí otra para reemplazarla."
                : "Todavía no hay una clave cargada.";
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace around the key is dropped, and a blank or whitespace-only entry is
            // rejected before anything is stored.
            var clave = TxtApiKey.Password?.Trim();
            if (string.IsNullOrWhiteSpace(clave))
            {
                CustomMessageBox.Show("Ingresá la clave API de Gemini.", "Configuración", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            CloudSecretsConfig.SetGeminiApiKey(clave);
            // The box is cleared after saving so the key does not stay in the control.
            TxtApiKey.Clear();
            AppLog.Info("Configuracion", "GuardarClaveGemini", "Se guardó la clave API de Gemini.", "OK");
            ActualizarEstado();
            ApiKeySaved?.Invoke(this, EventArgs.Empty);
        }

        private void BtnBorrar_Click(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes leaves the stored key as it is.
            if (CustomMessageBox.Show("¿Borrar la clave API de Gemini de este equipo?", "Configuración",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            CloudSecretsConfig.ClearGeminiApiKey();
            TxtApiKey.Clear();
            AppLog.Info("Configuracion", "BorrarClaveGemini", "Se borró la clave API de Gemini.", "OK");
            ActualizarEstado();
            ApiKeyCleared?.Invoke(this, EventArgs.Empty);
        }

        private void CmbPlan_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also ignores a selection that is not a plan value.
            if (_cargando || CmbPlan.SelectedItem is not GeminiQuotaPlan plan)
                return;

            // Stored as the enum name, which the constructor parses back.
            Settings.Default.GeminiQuotaPlan = plan.ToString();
            UserSettingsSaveHelper.TrySaveFromCaller();
            QuotaPlanChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
