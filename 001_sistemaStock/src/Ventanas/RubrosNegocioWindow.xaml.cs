/*
 * Builds a checklist of business categories, each described by the markets it covers, and saves
 * the checked keys as a comma-separated setting. Saving needs at least one checked item. It marks
 * the categories as configured and turns on clothing mode when "Indumentaria" is chosen. It
 * rebuilds the general and clothing market orders only when they are empty or equal one of the
 * listed preset strings, so orders the user changed are kept.
 */
using sistemaStock.Helpers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace sistemaStock.Ventanas;

/// <summary>
/// Permite al usuario indicar los rubros de su negocio antes de empezar a usar la aplicación.
/// Los rubros se pueden marcar/desmarcar libremente; la selección se guarda en
/// <c>Settings.RubrosNegocio</c> y se usa para armar la lista inicial de supermercados.
/// </summary>
public partial class RubrosNegocioWindow : Window
{
    private readonly ObservableCollection<RubroOption> _options = new();

    public RubrosNegocioWindow()
    {
        InitializeComponent();

        foreach (var rubro in RubrosHelper.GetRubros())
        {
            // "Indumentaria" starts checked only when clothing mode is already on; every other row
            // starts unchecked.
            bool preseleccionado = Settings.Default.ModoIndumentaria && rubro.Key == "Indumentaria";
            string descripcion = RubrosHelper.EsRubroOtro(rubro.Key)
                ? "Muestra todos los supermercados del comparador."
                : "Supermercados: " + string.Join(", ", RubrosHelper.GetMercadosDeRubro(rubro.Key).Select(MarketDisplayNames.GetDisplayName));

            _options.Add(new RubroOption(rubro.Key, rubro.Nombre, descripcion, preseleccionado));
        }

        LstRubros.ItemsSource = _options;
    }

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is only read here, at save time, so the rows never need change notifications.
        var seleccionados = _options.Where(o => o.IsChecked).Select(o => o.Key).ToList();

        // With nothing checked the window stays open and nothing is saved.
        if (seleccionados.Count == 0)
        {
            CustomMessageBox.Show(
                "Elegí al menos un rubro (o \"Otro rubro\" si ninguno aplica).",
                "Rubros del negocio",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        Settings.Default.RubrosNegocio = string.Join(",", seleccionados);
        Settings.Default.RubrosConfigurados = true;

        // This only ever sets clothing mode to true; unchecking "Indumentaria" does not turn it
        // off.
        if (seleccionados.Contains("Indumentaria"))
        {
            Settings.Default.ModoIndumentaria = true;
        }

        // Any value other than empty or these exact presets counts as user-customized and is left
        // untouched.
        if (string.IsNullOrWhiteSpace(Settings.Default.SupermarketsOrder) ||
            Settings.Default.SupermarketsOrder == "Coto,Carrefour,Masonline,Jumbo,Vea,Disco,Easy,Blaisten,Farmacity,Fravega,!Norauto,!MercadoLibre")
        {
            // This must run after RubrosNegocio is assigned above, because BuildInitialConfig
            // reads that setting.
            Settings.Default.SupermarketsOrder = BuildInitialConfig("general");
        }

        if (string.IsNullOrWhiteSpace(Settings.Default.SupermarketsOrderIndumentaria) ||
            Settings.Default.SupermarketsOrderIndumentaria == "Dexter,Coppel,SoloDeportes" ||
            Settings.Default.SupermarketsOrderIndumentaria == "Sportline,Coppel,SoloDeportes")
        {
            Settings.Default.SupermarketsOrderIndumentaria = BuildInitialConfig("indumentaria");
        }

        UserSettingsSaveHelper.TrySaveFromCaller();
        AppLog.Info(
            modulo: "RubrosNegocio",
            accion: "Guardar",
            descripcion: "Rubros del negocio configurados.",
            resultado: "OK",
            extra: new Dictionary<string, string> { ["Rubros"] = Settings.Default.RubrosNegocio });
        DialogResult = true;
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Example: if the categories map to Vea and Coto in "general" mode and Vea does not search by
    /// EAN, the markets are sorted by name and the result is "Coto,!Vea".
    /// </summary>
    private static string BuildInitialConfig(string modo)
    {
        var mercados = RubrosHelper.GetMercadosParaRubros(
            Settings.Default.RubrosNegocio.Split(',').Where(r => !string.IsNullOrWhiteSpace(r)).ToList());

        var indumentaria = string.Equals(modo, "indumentaria", System.StringComparison.OrdinalIgnoreCase);

        return string.Join(",", mercados
            .Where(m => RubrosHelper.EsMercadoIndumentaria(m) == indumentaria || m == "MercadoLibre")
            .OrderBy(m => m)
            .Select(m => RubrosHelper.BuscaPorEan(m) ? m : "!" + m));
    }

    /// <summary>
    /// Fila de la lista de rubros: nombre, si está seleccionado y una descripción de qué
    /// supermercados cubre. No implementa INotifyPropertyChanged porque la interfaz
    /// no necesita reaccionar en tiempo real al cambio de selección.
    /// </summary>
    private sealed class RubroOption
    {
        public string Key { get; }
        public string Nombre { get; }
        public string Descripcion { get; }
        public bool IsChecked { get; set; }

        public RubroOption(string key, string nombre, string descripcion, bool isChecked)
        {
            Key = key;
            Nombre = nombre;
            Descripcion = descripcion;
            IsChecked = isChecked;
        }
    }
}
