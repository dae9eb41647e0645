/*
 * Keeps the product editor's pricing feedback, its secondary price-list summary, the package-cost
 * popup, the variant dialog, the scale reading and the first load consistent with one another.
 * Cost and sale-price text are read again on each refresh and turned into a gain chip, a rounded
 * percentage and a per-list summary. The `_gananciaListo` flag gates these refreshes. Variant
 * editing works on cloned copies and on defaults built from the parent's current prices, which are
 * then pushed back into every variant not marked as customized. `_costoPaquete` is written by the
 * popup's live preview and read only when its Use button is enabled.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using LiveCharts;
using LiveCharts.Wpf;
using MaterialDesignThemes.Wpf;
using Microsoft.Data.Sqlite;
using sistemaStock.Helpers;
using sistemaStock.Services;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using SkiaSharp;
using sistemaStock.Helpers;
using sistemaStock.Services;
using System.Security.Cryptography;
using System.Text.Json;
using QRCoder;
using static QRCoder.PayloadGenerator;
using System.Security.Policy;

namespace sistemaStock.Ventanas
{
    public partial class NuevoProducto : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// When the gain percentage drives the price and a rounding mode is active, rewrites the
        /// percentage box so it matches the price that rounding actually produced. It returns early
        /// if the price can't be computed, is not positive, or the percentage comes back null.
        /// </summary>
        private void AjustarPorcentajeAlPrecioRedondeado()
        {
            if (!_gananciaListo || !_gananciaManda || RedondeoActual() == RedondeoPrecio.Ninguno)
                return;

            var costo = GetCostoUnitarioActual();
            if (!TryCalcularPrecioVenta(txtPrecioVenta.Text, costo, out var precio) || precio <= 0m)
                return;

            var porcentaje = GananciaPrecio.PorcentajeSobreCosto(precio, costo);
            if (porcentaje is null)
                return;

            // Rounded to two places and printed without trailing zeros, so 33.333 becomes "33.33"
            // and 25.00 becomes "25".
            var texto = Math.Round(porcentaje.Value, 2).ToString("0.##", _c);
            // Skipping an identical write avoids raising TextChanged on the box for nothing.
            if (txtGananciaPct.Text == texto) return;

            // The flag is raised only around this programmatic write. The finally block clears it
            // even if the assignment throws, so it can't stay stuck on true.
            _actualizandoGanancia = true;
            try
            {
                txtGananciaPct.Text = texto;
            }
            finally
            {
                _actualizandoGanancia = false;
            }
        }

        /// <summary>
        /// Normalizes the cost box to money format. Text that doesn't parse, or a negative value,
        /// is left exactly as typed.
        /// </summary>
        private void FormatearCostoUnitario()
        {
            if (!GananciaPrecio.TryParseImporte(txtPrecioUnitario.Text, out var costo) || costo < 0m)
                return;

            var texto = FormatMoneda(costo);
            if (txtPrecioUnitario.Text != texto)
                txtPrecioUnitario.Text = texto;
        }

        /// <summary>
        /// Switches the cost label, its help tooltip and the package unit between per-kilo and
        /// per-unit wording. The null check makes it a no-op while the named elements aren't
        /// assigned yet.
        /// </summary>
        private void ActualizarTextosCostoPorUnidad()
        {
            if (lblPrecioCosto == null)
                return;

            lblPrecioCosto.Content = VentaPorPeso ? "Costo por kg:" : "Costo por unidad:";

            if (icoCostoAyuda != null)
                icoCostoAyuda.ToolTip = VentaPorPeso
                    ? "Lo que te cuesta un kilo. Lo usamos para calcular tu ganancia y los informes."
                    : "Lo que te cuesta una unidad. Lo usamos para calcular tu ganancia y los informes.";

            if (lblPaqueteUnidad != null)
                lblPaqueteUnidad.Text = VentaPorPeso ? "kg" : "unidades";

            // The gain chip also names the unit, so it is rebuilt after the wording changes.
            ActualizarResultadoGanancia();
        }

        /// <summary>
        /// Hides the chip and shows a hint when the cost is unparseable or negative, or the sale
        /// price can't be computed or is not positive. Otherwise it colors the chip for loss or
        /// gain and builds a detail line from whichever percentages are available.
        /// </summary>
        private void ActualizarResultadoGanancia()
        {
            if (!_gananciaListo || chipGanancia == null)
                return;

            if (!GananciaPrecio.TryParseImporte(txtPrecioUnitario.Text, out var costo) || costo < 0m
                || !TryCalcularPrecioVenta(txtPrecioVenta.Text, costo, out var precio) || precio <= 0m)
            {
                chipGanancia.Visibility = Visibility.Collapsed;
                txtDetalleGanancia.Text = VentaPorPeso
                    ? "Cargá el costo y el precio por kg para ver cuánto ganás."
                    : "Cargá el costo y el precio para ver cuánto ganás.";
                return;
            }

            var unidad = VentaPorPeso ? "kg" : "unidad";
            var ganancia = GananciaPrecio.GananciaPorUnidad(precio, costo);
            var vendeAPerdida = GananciaPrecio.VendeABajoCosto(precio, costo);

            var acento = vendeAPerdida ? "Danger" : "Success";
            // Keys are composed from the accent, for example "AppDangerBackgroundBrush".
            // SetResourceReference keeps them dynamic, so a later change of those resources is
            // picked up.
            chipGanancia.SetResourceReference(Border.BackgroundProperty, "App" + acento + "BackgroundBrush");
            chipGanancia.SetResourceReference(Border.BorderBrushProperty, "App" + acento + "BorderBrush");
            txtChipGanancia.SetResourceReference(TextBlock.ForegroundProperty, "App" + acento + "ForegroundBrush");

            txtChipGanancia.Text = vendeAPerdida
                ? $"Perdés {GananciaPrecio.FormatearMonto(ganancia)} por {unidad}"
                : $"Ganás {GananciaPrecio.FormatearMonto(ganancia)} por {unidad}";
            chipGanancia.Visibility = Visibility.Visible;

            // Each part is added only when its value exists, and the parts are joined with " · ".
            // With no markup, no margin and no tax panel, the detail line ends up empty.
            var partes = new List<string>();
            var markup = GananciaPrecio.PorcentajeSobreCosto(precio, costo);
            if (markup is not null)
                partes.Add($"{GananciaPrecio.FormatearPorcentaje(markup.Value)} sobre el costo");

            var margen = GananciaPrecio.MargenSobrePrecio(precio, costo);
            if (margen is not null)
                partes.Add($"margen {GananciaPrecio.FormatearPorcentaje(margen.Value)}");

            // "con IVA" is appended only while the regional tax panel is shown.
            if (PanelAlicuotaRegional?.Visibility == Visibility.Visible)
                partes.Add("con IVA");

            txtDetalleGanancia.Text = string.Join(" · ", partes);
        }

/// <summary>
/// Builds the one-line summary of secondary lists 2 to 5, counting only those whose panel is
/// visible. A list with a blank name is labelled "Lista N". A list with no readable positive price
/// shows "sin precio".
/// </summary>
private void ActualizarResumenListas()
{
    if (!_gananciaListo || btnResumenListas == null)
        return;

    var costo = GetCostoUnitarioActual();
    var partes = new List<string>();
    // The ids 2 through 5 match the cases that GetPanelLista maps to panels.
    for (var id = 2; id <= 5; id++)
    {
        var panel = GetPanelLista(id);
        if (panel == null || panel.Visibility != Visibility.Visible)
            continue;

        var lista = GetListaPrecio(id);
        var nombre = lista?.Nombre?.Trim();
        var etiqueta = string.IsNullOrWhiteSpace(nombre) ? $"Lista {id}" : nombre;

        // Unreadable text, an empty box and a zero or negative price all count as having no price.
        if (!TryLeerPrecioLista(GetPrecioTextBox(id), costo, out var precio, out var tieneValor)
            || !tieneValor
            || precio <= 0m)
        {
            partes.Add($"{etiqueta}: sin precio");
            continue;
        }

        // The percentage in parentheses is added only when a value comes back. Otherwise the entry
        // shows just the amount.
        var otros = GananciaPrecio.PorcentajeSobreCosto(precio, costo)
            is decimal porcentaje
            ? $" ({GananciaPrecio.FormatearPorcentaje(porcentaje)})"
            : string.Empty;
        partes.Add($"{etiqueta}: {GananciaPrecio.FormatearMonto(precio)}{otros}");
    }

    txtResumenListas.Text = string.Join(" · ", partes);
    btnResumenListas.Visibility = partes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    // With nothing to summarize, an expanded extra-lists panel is collapsed too, so it can't stay
    // open under a hidden button.
    if (partes.Count == 0 && _listasExtraExpandidas)
        EstablecerListasExtraExpandidas(false);

    // The hint to create another list appears only if the user may configure lists, no secondary
    // list is visible, and at most one list is active.
    btnAvisoOtraLista.Visibility = _puedeConfigurarListas
        && partes.Count == 0
        && _listasPrecios.Count(l => l.Activa) <= 1
        ? Visibility.Visible
        : Visibility.Collapsed;
}

/// <summary>
/// Both permissions are required, and &amp;&amp; skips the second query when the first is denied. A
/// missing service or any exception leaves `_puedeConfigurarListas` unchanged.
/// </summary>
private async Task CargarPermisoListasAsync()
{
    try
    {
        var permisos = App.ServiceProvider?.GetService<PermissionService>();
        if (permisos == null) return;

        _puedeConfigurarListas = await permisos.HasPermissionAsync("Ajustes")
            && await permisos.HasPermissionAsync("Ajustes.Extra");
        ActualizarResumenListas();
    }
    catch (Exception)
    {
    }
}

/// <summary>
/// Navigation works only when the control is hosted in a MainWindow. Confirmation is asked first
/// when editing or when the article or price box has text, because leaving discards unsaved
/// changes. In any other case it goes straight to the price-lists settings.
/// </summary>
private async void AvisoOtraLista_Click(object sender, MouseButtonEventArgs e)
{
    e.Handled = true;
    if (Window.GetWindow(this) is not MainWindow owner)
        return;

    if ((EsEdicion || !string.IsNullOrWhiteSpace(txtArticulo.Text) || !string.IsNullOrWhiteSpace(txtPrecioVenta.Text))
        && CustomMessageBox.Show(
            "Para crear otra lista vas a Ajustes. Los cambios de este producto que no guardaste se pierden.\n\n¿Ir a Listas de precios?",
            "Listas de precios",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
    {
        return;
    }

    await owner.AbrirAjustesEnAsync(AjustesDestino.ListasPrecios);
}

/// <summary>
/// Any id outside 2 to 5 yields null, which the summary loop skips.
/// </summary>
private UIElement GetPanelLista(int listaId) => listaId switch
{
    2 => panelPrecioVenta2,
    3 => panelPrecioVenta3,
    4 => panelPrecioVenta4,
    5 => panelPrecioVenta5,
    _ => null
};

/// <summary>
/// Toggles the extra-lists panel and marks the click as handled.
/// </summary>
private void ResumenListas_Click(object sender, MouseButtonEventArgs e)
{
    EstablecerListasExtraExpandidas(!_listasExtraExpandidas);
    e.Handled = true;
}

/// <summary>
/// The one place that keeps the flag, the panel's visibility and the chevron icon in step.
/// </summary>
private void EstablecerListasExtraExpandidas(bool expandidas)
{
    _listasExtraExpandidas = expandidas;
    PanelListasExtra.Visibility = expandidas ? Visibility.Visible : Visibility.Collapsed;
    icoResumenListas.Kind = expandidas
        ? MaterialDesignThemes.Wpf.PackIconKind.ChevronUp
        : MaterialDesignThemes.Wpf.PackIconKind.ChevronDown;
}

/// <summary>
/// Focus is deferred to Loaded priority so the panel that was just expanded is laid out before the
/// text box inside it receives focus.
/// </summary>
private void FocalizarListaPrecio(TextBox cuadro)
{
    EstablecerListasExtraExpandidas(true);
    Dispatcher.BeginInvoke(new Action(() => cuadro.Focus()), DispatcherPriority.Loaded);
}

/// <summary>
/// Clears both inputs and refreshes the preview before opening the popup, which leaves the Use
/// button disabled until valid values are entered.
/// </summary>
private void BtnCostoPaquete_Click(object sender, RoutedEventArgs e)
{
    txtPaqueteTotal.Clear();
    txtPaqueteUnidades.Clear();
    ActualizarResultadoPaquete();
    popupCostoPaquete.IsOpen = true;

    Dispatcher.BeginInvoke(new Action(() => txtPaqueteTotal.Focus()), DispatcherPriority.Loaded);
}

private void Paquete_TextChanged(object sender, TextChangedEventArgs e) => ActualizarResultadoPaquete();

/// <summary>
/// `_costoPaquete` receives the out value of TryCostoDesdePaquete. If an earlier parse fails,
/// &amp;&amp; short-circuits and the field keeps its old value, but the disabled button prevents
/// that value from being used.
/// </summary>
private void ActualizarResultadoPaquete()
{
    if (txtPaqueteResultado == null || btnUsarCostoPaquete == null)
        return;

    var unidad = VentaPorPeso ? "kg" : "u";
    var valido = GananciaPrecio.TryParseImporte(txtPaqueteTotal.Text, out var total)
        && GananciaPrecio.TryParseImporte(txtPaqueteUnidades.Text, out var unidades)
        && GananciaPrecio.TryCostoDesdePaquete(total, unidades, out _costoPaquete);

    btnUsarCostoPaquete.IsEnabled = valido;
    txtPaqueteResultado.Text = valido
        ? "= " + GananciaPrecio.FormatearMonto(_costoPaquete) + " c/" + unidad
        : "= $ 0 c/" + unidad;
}

/// <summary>
/// Enter reuses the click handler only while the button is enabled. Escape closes the popup. Both
/// mark the key as handled.
/// </summary>
private void PaqueteTextBox_KeyDown(object sender, KeyEventArgs e)
{
    if (e.Key == Key.Enter && btnUsarCostoPaquete.IsEnabled)
    {
        BtnUsarCostoPaquete_Click(sender, e);
        e.Handled = true;
    }
    else if (e.Key == Key.Escape)
    {
        popupCostoPaquete.IsOpen = false;
        e.Handled = true;
    }
}

/// <summary>
/// The enabled check is repeated because this handler is also called from the Enter key path. After
/// writing the cost it moves focus to the sale price.
/// </summary>
private void BtnUsarCostoPaquete_Click(object sender, RoutedEventArgs e)
{
    if (!btnUsarCostoPaquete.IsEnabled)
        return;

    txtPrecioUnitario.Text = FormatMoneda(_costoPaquete);
    popupCostoPaquete.IsOpen = false;
    txtPrecioVenta.Focus();
}

        /// <summary>
        /// Forcing SoporteVariantes on raises this handler again. That second call finds both
        /// settings true, so it doesn't loop.
        /// </summary>
        private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Settings.Default.ModoIndumentaria)
                || e.PropertyName == nameof(Settings.Default.SoporteVariantes))
            {
                // Indumentaria requiere variantes; si el modo se activa, forzar el toggle.
                if (Settings.Default.ModoIndumentaria && !Settings.Default.SoporteVariantes)
                    Settings.Default.SoporteVariantes = true;

                NotificarEstadoVariantes();
            }

            // Changing either scale setting reloads the scale configuration.
            if (e.PropertyName == nameof(Settings.Default.ScaleEnabled)
                || e.PropertyName == nameof(Settings.Default.ScalePortName))
            {
                CargarConfiguracionBalanza();
            }
        }

        /// <summary>
        /// Unsubscribes from the Settings.Default event so that object no longer holds a reference
        /// to this control. It then discards session images and cancels the comparison and
        /// suggestion tokens.
        /// </summary>
        private void NuevoProducto_Unloaded(object sender, RoutedEventArgs e)
        {
            Settings.Default.PropertyChanged -= Settings_PropertyChanged;
            DescartarImagenesNoGuardadas();
            _comparadorCts?.Cancel();
            CancelarSugerencias(ref _articuloSugerenciasCts);
            CancelarSugerencias(ref _marcaSugerenciasCts);
            CancelarSugerencias(ref _categoriaSugerenciasCts);
        }

        /// <summary>
        /// The dialog edits clones, so cancelling leaves Variantes untouched. On OK the new list
        /// and attribute names are taken and the parent's prices are pushed to non-customized
        /// variants. For a parent product, quantity becomes the sum of the variants, for example 3
        /// and 2.5 give 5.5, and minimum stock is cleared.
        /// </summary>
        private void BtnVariantes_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new VariantesDialog(
                new ObservableCollection<Models.Variante>(
                    Variantes.Select(CloneVariante)),
                BuildDefaultVariantValues(),
                GetListasPreciosActivasParaVariantes(),
                VarianteAtributo1Nombre,
                VarianteAtributo2Nombre,
                IsCloudMode,
                _cloudImageService,
                _dbHelper,
                txtCodigoBarra.Text)
            {
                Owner = Window.GetWindow(this),
            };

            if (dialog.ShowDialog() == true)
            {
                // Files created inside the dialog are registered with this editor's session files.
                foreach (var archivoCreado in dialog.ArchivosCreados)
                    RegistrarArchivoSesion(archivoCreado);

                Variantes = dialog.Variantes;
                VarianteAtributo1Nombre = dialog.Atributo1Nombre;
                VarianteAtributo2Nombre = dialog.Atributo2Nombre;
                SincronizarVariantesConPreciosPadreActuales();
                if (EsProductoPadre)
                {
                    txtStockMinimo.Clear();
                    txtCantidad.Text = FormatCantidad(Variantes.Sum(v => v.Cantidad));
                }
            }
        }

        /// <summary>
        /// Copies each listed field into a new instance. Any Variante field not listed here is lost
        /// on the way through the dialog.
        /// </summary>
        private Models.Variante CloneVariante(Models.Variante source)
        {
            return new Models.Variante
            {
                Id = source.Id,
                CodigoBarra = source.CodigoBarra,
                Talle = source.Talle,
                Color = source.Color,
                Atributo1Nombre = source.Atributo1Nombre,
                Atributo2Nombre = source.Atributo2Nombre,
                Cantidad = source.Cantidad,
                CantidadOriginal = source.CantidadOriginal,
                StockMinimo = source.StockMinimo,
                ImagenPath = source.ImagenPath,
                ImagenUrl = source.ImagenUrl,
                ImagenKey = source.ImagenKey,
                ImagenEliminadaManual = source.ImagenEliminadaManual,
                Precio = source.Precio,
                PrecioUnitario = source.PrecioUnitario,
                PrecioVenta = source.PrecioVenta,
                PrecioVenta2 = source.PrecioVenta2,
                PrecioVenta3 = source.PrecioVenta3,
                PrecioVenta4 = source.PrecioVenta4,
                PrecioVenta5 = source.PrecioVenta5,
                TieneCostoPersonalizado = source.TieneCostoPersonalizado,
                TienePrecioVentaPersonalizado = source.TienePrecioVentaPersonalizado,
            };
        }

private Models.Variante BuildDefaultVariantValues()
{
    // La variante base usa los precios del padre. Se cargan los de TODAS las listas activas,
    // no solo la lista 2: si no, al guardarse la variante queda como "personalizada" con las
    // listas extra en 0 y oculta los precios heredados de las demas filas del popup.
    _ = GananciaPrecio.TryParseImporte(txtPrecio.Text, out var costo);
    // The parse results are discarded, so unparseable cost text leaves 0.
    _ = GananciaPrecio.TryParseImporte(txtPrecioUnitario.Text, out var costoPorUnidad);

    // List 1 is seeded with 0, while lists 2 to 5 are seeded with the stored `_precioVentaN`
    // fields. Each call takes the seed in and returns its value through out into the same
    // variable.
    var precioReferencia = 0m;
    TryObtenerPrecioListaFinal(1, costoPorUnidad, precioReferencia, out precioReferencia);

    var precioLista2 = _precioVenta2;
    TryObtenerPrecioListaFinal(2, costoPorUnidad, precioLista2, out precioLista2);

    var precioLista3 = _precioVenta3;
    TryObtenerPrecioListaFinal(3, costoPorUnidad, precioLista3, out precioLista3);

    var precioLista4 = _precioVenta4;
    TryObtenerPrecioListaFinal(4, costoPorUnidad, precioLista4, out precioLista4);

    var precioLista5 = _precioVenta5;
    TryObtenerPrecioListaFinal(5, costoPorUnidad, precioLista5, out precioLista5);

    return new Models.Variante
    {
        Atributo1Nombre = VarianteAtributo1Nombre,
        Atributo2Nombre = VarianteAtributo2Nombre,
        ImagenPath = _imagenPath,
        ImagenUrl = _imagenUrl,
        ImagenKey = _imagenKey,
        Precio = costo,
        PrecioUnitario = costoPorUnidad,
        PrecioVenta = precioReferencia,
        PrecioVenta2 = precioLista2,
        PrecioVenta3 = precioLista3,
        PrecioVenta4 = precioLista4,
        PrecioVenta5 = precioLista5,
        TieneCostoPersonalizado = false,
        TienePrecioVentaPersonalizado = false,
    };
}

        /// <summary>
        /// Prefers the loaded lists and falls back to the defaults when none are loaded, or when
        /// none of the loaded lists is active. The result is ordered by Id.
        /// </summary>
        private IReadOnlyList<Models.ListaPrecio> GetListasPreciosActivasParaVariantes()
        {
            var activas = (_listasPrecios.Count > 0 ? _listasPrecios : ListasPreciosDefault)
                .Where(l => l.Activa)
                .OrderBy(l => l.Id)
                .ToList();

            return activas.Count > 0
                ? activas
                : ListasPreciosDefault.Where(l => l.Activa).OrderBy(l => l.Id).ToList();
        }

        /// <summary>
        /// Applies only to parent products. Cost and sale prices are handled as separate
        /// all-or-nothing groups, so a variant with a custom sale price still takes the parent's
        /// cost if its cost isn't custom.
        /// </summary>
        private void SincronizarVariantesConPreciosPadreActuales()
        {
            if (!EsProductoPadre || Variantes.Count == 0)
                return;

            var valoresPadre = BuildDefaultVariantValues();

            foreach (var variante in Variantes)
            {
                if (!variante.TieneCostoPersonalizado)
                {
                    variante.Precio = valoresPadre.Precio;
                    variante.PrecioUnitario = valoresPadre.PrecioUnitario;
                }

                if (!variante.TienePrecioVentaPersonalizado)
                {
                    variante.PrecioVenta = valoresPadre.PrecioVenta;
                    variante.PrecioVenta2 = valoresPadre.PrecioVenta2;
                    variante.PrecioVenta3 = valoresPadre.PrecioVenta3;
                    variante.PrecioVenta4 = valoresPadre.PrecioVenta4;
                    variante.PrecioVenta5 = valoresPadre.PrecioVenta5;
                }
            }
        }

        /// <summary>
        /// The tolerance ignores tiny decimal noise: 10.00005 against 10 is not a difference, while
        /// 10.001 against 10 is.
        /// </summary>
        private static bool TieneDiferenciaMonetaria(decimal actual, decimal referencia)
            => Math.Abs(actual - referencia) > 0.0001m;

        /// <summary>
        /// The cost flag is set if either cost field differs from the parent. The sale flag is set
        /// if any of the five list prices differs.
        /// </summary>
        private static void ActualizarFlagsPersonalizacionVariante(Models.Variante variante, Models.Variante valoresPadre)
        {
            variante.TieneCostoPersonalizado =
                TieneDiferenciaMonetaria(variante.Precio, valoresPadre.Precio)
                || TieneDiferenciaMonetaria(variante.PrecioUnitario, valoresPadre.PrecioUnitario);

            variante.TienePrecioVentaPersonalizado =
                TieneDiferenciaMonetaria(variante.PrecioVenta, valoresPadre.PrecioVenta)
                || TieneDiferenciaMonetaria(variante.PrecioVenta2, valoresPadre.PrecioVenta2)
                || TieneDiferenciaMonetaria(variante.PrecioVenta3, valoresPadre.PrecioVenta3)
                || TieneDiferenciaMonetaria(variante.PrecioVenta4, valoresPadre.PrecioVenta4)
                || TieneDiferenciaMonetaria(variante.PrecioVenta5, valoresPadre.PrecioVenta5);
        }

        /// <summary>
        /// The button is disabled while the reading is awaited. A null reading shows the described
        /// failure, and an unstable weight is rejected when the configuration requires stability.
        /// Otherwise the weight is written to the quantity box with up to three decimals, so 1.25
        /// shows "1.25" and 2 shows "2".
        /// </summary>
        private async void LeerBalanza_Click(object sender, RoutedEventArgs e)
        {
            if (_scaleService == null || _scaleConfig == null || !_scaleConfig.Enabled)
            {
                CustomMessageBox.Show(
                    "Activá tu balanza en Ajustes → Periféricos para utilizarla.",
                    "Balanza",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            btnLeerBalanza.IsEnabled = false;

            var detail = await _scaleService.ReadWeightDetailedAsync(_scaleConfig);
            var reading = detail.Reading;

            btnLeerBalanza.IsEnabled = true;

            if (reading == null)
            {
                CustomMessageBox.Show(
                    sistemaStock.Helpers.ScaleReadMessages.Describe(detail, _scaleConfig),
                    "Balanza",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (_scaleConfig.RequireStable && !reading.IsStable)
            {
                CustomMessageBox.Show(
                    "El peso esta inestable. Intenta nuevamente.",
                    "Balanza",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            txtCantidad.Text = reading.WeightKg.ToString("0.###", _c);
        }

        /// <summary>
        /// The `_initialLoadStarted` guard makes the load run once even if Loaded fires again. New
        /// products launch their auxiliary loads together. Existing products load the product first
        /// and reveal the editor before the variants and auxiliaries finish.
        /// </summary>
        private async void UserControl_LoadedAsync(object sender, RoutedEventArgs e)
        {
            if (_initialLoadStarted)
                return;

            _initialLoadStarted = true;

            // The scope is disposed when the method ends, covering the whole load, including the
            // exception path.
            using var mirrorScope = App.BeginMirrorSensitiveOperation("NuevoProducto.Cargar");
            var sw = Stopwatch.StartNew();
            long lastMs = 0;
            // Each mark logs the total elapsed milliseconds and the delta since the previous mark.
            void Mark(string paso) { var t = sw.ElapsedMilliseconds; Debug.WriteLine($"[NuevoProducto] {paso}: {t} ms (+{t - lastMs} ms)"); lastMs = t; }

            var editorRevealed = false;
            try
            {
                if (!ProductoId.HasValue)
                {
                    // Modo alta
                    Mark("Inicio modo alta");

                    if (!string.IsNullOrEmpty(PrecargarEan))
                    {
                        // La cámara del comparador de precios sabe el código pero no sabe
                        // si el producto existe en la DB local. Cargamos el EAN precargado
                        // sin romper el pipeline de guardado (que crea uno nuevo).
                        txtCodigoBarra.Text = PrecargarEan;
                        if (!string.IsNullOrEmpty(PrecargarNombre))
                            txtArticulo.Text = PrecargarNombre;
                        // A failed image download is swallowed. `_imagenUrl` is set only when an
                        // image actually loads.
                        if (!string.IsNullOrEmpty(PrecargarImagenUrl))
                        {
                            try
                            {
                                var imgOff = await ImageHelper.LoadImageFromUrlAsync(PrecargarImagenUrl);
                                if (imgOff is not null)
                                {
                                    imgProducto.Source = imgOff;
                                    _imagenUrl = PrecargarImagenUrl;
                                }
                            }
                            catch { }
                        }

                        // The comparison details and the EAN are stored only when an average price
                        // was passed in, and the average is shown above the form.
                        if (PrecioPromedioComparado > 0)
                        {
                            _ultimosPreciosDetalle = PrecargarPreciosDetalle?.ToList() ?? new List<DetallePrecioMarket>();
                            TxtPrecioPromedioComparado.Text = "Precio promedio comparado: " + PrecioPromedioComparado.ToCurrencyClean();
                            TxtPrecioPromedioComparado.Visibility = Visibility.Visible;
                            _ultimoEanComparado = PrecargarEan?.Trim();
                        }

                    }

                    var tProveedoresAlta = CargarProveedoresComboBoxAsync();
                    var tCategoriasAlta = CargarCategoriasAsync();
                    var tArticulosAlta = CargarArticulosAsync();
                    var tMarcasAlta = CargarMarcasAsync();
                    var tListasAlta = CargarListasPreciosAsync();
                    Mark("Cargas auxiliares lanzadas");
                    await Task.WhenAll(tProveedoresAlta, tCategoriasAlta, tArticulosAlta, tMarcasAlta, tListasAlta);
                    Mark("Cargas auxiliares completadas");
                }
                else
                {
                    // Modo edición
                    Mark("Inicio modo edición");
                    await CargarProductoAsync();
                    Mark("CargarProductoAsync completado");
                    RevealEditorForFastEdit();
                    editorRevealed = true;
                    Mark("Editor revelado");

                    var tVariantes = Task.CompletedTask;
                    // Variants are loaded only when variant mode is enabled. Otherwise a completed
                    // task stands in for them in WhenAll.
                    if (VariantModeHelper.AreVariantsEnabled())
                    {
                        tVariantes = CargarVariantesAsync();
                    }

                    var tProveedores = CargarProveedoresComboBoxAsync();
                    var tCategorias = CargarCategoriasAsync();
                    var tArticulos = CargarArticulosAsync();
                    var tMarcas = CargarMarcasAsync();
                    var tListas = CargarListasPreciosAsync();
                    Mark("Cargas auxiliares lanzadas");

                    // All loads run concurrently. WhenAll rethrows a failure, which still reaches
                    // the finally block.
                    await Task.WhenAll(tVariantes, tProveedores, tCategorias, tArticulos, tMarcas, tListas);
                    Mark("Variantes y auxiliares completados");
                }
            }
            finally
            {
                // The editor is revealed at the latest here, so the loading overlay never stays up
                // after a failure.
                if (!editorRevealed)
                {
                    RevealEditorForFastEdit();
                    Mark("Editor revelado en finally");
                }

                Focus();
                Keyboard.Focus(this);
            }
        }

        private void RevealEditorForFastEdit()
        {
            EditorHost.Visibility = Visibility.Visible;
            InitialLoadOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Inserts a "(Ninguno)" entry with Id -1 at the top as the no-supplier choice. The error
        /// message is shown once, and a later successful load clears the flag so it can show again.
        /// </summary>
        private async Task CargarProveedoresComboBoxAsync()
        {
            try
            {
                var proveedoresDb = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetAllProveedoresAsync(ct),
                    "NuevoProducto.Proveedores");

                ListaProveedores = new ObservableCollection<Helpers.Proveedor>(proveedoresDb);

                ListaProveedores.Insert(0, new Helpers.Proveedor
                {
                    Id = -1,
                    Nombre = "(Ninguno)"
                });

                _cargarErrorMostrado = false;
            }
            catch (Exception ex)
            {
                if (!_cargarErrorMostrado)
                {
                    Msg($"Error cargando lista de proveedores: {ex.Message}");
                    _cargarErrorMostrado = true;
                }
            }
        }

        /// <summary>
        /// Only non-blank names are kept. If the query fails, `_categoriasBase` keeps its previous
        /// content.
        /// </summary>
        private async Task CargarCategoriasAsync()
        {
            try
            {
                var categorias = await _dbHelper.QueryAsync<string>(
                    BuildDistinctAutocompleteSql("Categoria"),
                    GetDistinctAutocompleteParameters());
                _categoriasBase = categorias.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            }
            catch { }
        }
    }
}
