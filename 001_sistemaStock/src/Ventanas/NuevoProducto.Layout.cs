/*
 * Builds the whole product editor in code and makes it the control's content.
 * `InitializeComponent` creates each field and hooks its events. It binds some controls by
 * property name, with no explicit source, so they resolve against the inherited `DataContext`. The
 * small `Crear*` factories give every field the same margins and behaviour. Below the layout are
 * image cleanup, which deletes local and cloud images once no product references them, and
 * keyboard and navigation handlers that hand off to `Guardar_Click`, `Volver_Click` or the main
 * window's stock view.
 */
using Microsoft.Web.WebView2.Wpf;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Data.SQLite;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using sistemaStock.Services;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class NuevoProducto : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so every `NuevoProducto` instance shares it. A concurrent dictionary lets
        /// entries be added from background work without locking. Each entry keeps the product
        /// fields used to autocomplete the form for a string key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (string Articulo, string Marca, string Categoria, string Descripcion, string Unidad, string Talle, string Color, bool UnicaVariante, bool VentaPorPeso, decimal? ToleranciaPeso, decimal? PrecioVenta)> _autocompleteCache = new();

        /// <summary>
        /// Built once per type from `PrecioListaHelper.BuildDefaultListas` and shared read-only by
        /// all instances.
        /// </summary>
        private static readonly IReadOnlyList<ListaPrecio> ListasPreciosDefault = PrecioListaHelper.BuildDefaultListas();

        /// <summary>
        /// These control fields stay null until `InitializeComponent` assigns them, so handlers
        /// that touch them must not run before it.
        /// </summary>
        internal Grid RootGrid;
        internal Grid EditorHost;
        internal TextBox txtArticulo;
        internal Popup popupArticulos;
        internal ListBox lstArticuloSugerencias;
        internal TextBox txtMarca;
        internal Popup popupMarcas;
        internal ListBox lstMarcaSugerencias;
        internal TextBox txtCodigoBarra;
        internal TextBlock txtCodigoBarraPlaceholder;
        internal Button btnBuscarCodigoBarra;
        internal Button btnGenerarCodigoBarra;
        internal TextBlock txtCodigoBarraAyuda;
        internal TextBox txtCategoria;
        internal Popup popupCategorias;
        internal ListBox lstCategoriaSugerencias;
        internal TextBox txtDato;
        internal ComboBox cmbUnidadMedida;
        internal TextBox txtTalleEdit;
        internal TextBox txtColorEdit;
        internal Button btnVariantes;
        internal TextBox txtAtributo1Nombre;
        internal TextBox txtAtributo2Nombre;
        internal Image imgProducto;
        internal StackPanel PanelAlicuotaRegional;
        internal StackPanel PanelAlicuotaAr;
        internal ComboBox cmbAlicuota;
        internal StackPanel PanelIvaGestionUy;
        internal Label lblIvaGestionUy;
        internal ComboBox cmbIvaGestionUy;
        internal TextBlock AyudaIvaGestionUy;
        internal Label lblPrecioCosto;
        internal MaterialDesignThemes.Wpf.PackIcon icoCostoAyuda;
        internal TextBox txtPrecioUnitario;
        internal Button btnCostoPaquete;
        internal TextBox txtPrecio;
        internal Popup popupCostoPaquete;
        internal Border PanelCostoPaquete;
        internal TextBlock lblPaqueteTitulo;
        internal TextBox txtPaqueteTotal;
        internal TextBox txtPaqueteUnidades;
        internal TextBlock lblPaqueteUnidad;
        internal TextBlock txtPaqueteResultado;
        internal Button btnUsarCostoPaquete;
        internal TextBlock lblPrecioVenta;
        internal MaterialDesignThemes.Wpf.PackIcon icoPrecioVentaAyuda;
        internal TextBox txtPrecioVenta;
        internal MaterialDesignThemes.Wpf.PackIcon icoGananciaAyuda;
        internal TextBox txtGananciaPct;
        internal MaterialDesignThemes.Wpf.PackIcon icoRedondeoAyuda;
        internal ComboBox cmbRedondeo;
        internal WrapPanel FilaResultadoGanancia;
        internal Border chipGanancia;
        internal TextBlock txtChipGanancia;
        internal TextBlock txtDetalleGanancia;
        internal TextBlock TxtPrecioPromedioComparado;
        internal StackPanel btnResumenListas;
        internal TextBlock txtResumenListas;
        internal MaterialDesignThemes.Wpf.PackIcon icoResumenListas;
        internal StackPanel btnAvisoOtraLista;
        internal StackPanel PanelListasExtra;
        internal StackPanel panelPrecioVenta2;
        internal TextBlock lblPrecioVenta2;
        internal TextBox txtPrecioVenta2;
        internal StackPanel panelPrecioVenta3;
        internal TextBlock lblPrecioVenta3;
        internal TextBox txtPrecioVenta3;
        internal StackPanel panelPrecioVenta4;
        internal TextBlock lblPrecioVenta4;
        internal TextBox txtPrecioVenta4;
        internal StackPanel panelPrecioVenta5;
        internal TextBlock lblPrecioVenta5;
        internal TextBox txtPrecioVenta5;
        internal WrapPanel WeightInventoryRow;
        internal TextBox txtCantidad;
        internal TextBlock txtCantidadDesdeVariantes;
        internal CheckBox chkVentaPorPeso;
        internal Button btnLeerBalanza;
        internal TextBox txtStockMinimo;
        internal TextBox txtToleranciaPeso;
        internal Border InitialLoadOverlay;
        internal Border BusyOverlay;
        internal MaterialDesignThemes.Wpf.Snackbar snackNuevoProducto;

        /// <summary>
        /// Subscribes `Loaded` and `PreviewKeyDown`, then adds sections top to bottom to one
        /// `StackPanel`. Its order is the on-screen order. The redondeo items are added in a fixed
        /// order, so their index and `Tag` values must stay aligned with the code that reads them.
        /// `RootGrid` stacks the scroll viewer, `InitialLoadOverlay`, `BusyOverlay` and the
        /// snackbar. Later children draw on top, so the load overlay covers the form until hidden.
        /// `BusyOverlay` starts collapsed. `RootGrid` is assigned to `Content` last, after every
        /// field exists.
        /// </summary>
        public void InitializeComponent()
        {
            Loaded += UserControl_LoadedAsync;
            PreviewKeyDown += UserControl_PreviewKeyDown;

            var formulario = new StackPanel { MaxWidth = 900 };
            EditorHost = new Grid { Margin = new Thickness(16) };
            EditorHost.Children.Add(formulario);

            // Artículo
            txtArticulo = CrearTextBox();
            txtArticulo.PreviewKeyDown += TxtArticulo_PreviewKeyDown;
            txtArticulo.TextChanged += TxtArticulo_TextChanged;
            lstArticuloSugerencias = CrearListaSugerencias(LstArticuloSugerencias_KeyDown, LstArticuloSugerencias_MouseLeftButtonUp);
            popupArticulos = CrearPopup(txtArticulo, lstArticuloSugerencias);
            formulario.Children.Add(CrearCampo("Artículo", txtArticulo, popupArticulos));

            // Marca
            txtMarca = CrearTextBox();
            txtMarca.PreviewKeyDown += TxtMarca_PreviewKeyDown;
            txtMarca.TextChanged += TxtMarca_TextChanged;
            lstMarcaSugerencias = CrearListaSugerencias(LstMarcaSugerencias_KeyDown, LstMarcaSugerencias_MouseLeftButtonUp);
            popupMarcas = CrearPopup(txtMarca, lstMarcaSugerencias);
            formulario.Children.Add(CrearCampo("Marca", txtMarca, popupMarcas));

            // Código de barras
            txtCodigoBarra = CrearTextBox();
            txtCodigoBarra.KeyDown += CodigoBarra_KeyDown;
            txtCodigoBarra.TextChanged += CodigoBarra_TextChanged;
            txtCodigoBarraPlaceholder = new TextBlock
            {
                Text = "Escanee o escriba el código",
                Foreground = Brushes.Gray,
                Margin = new Thickness(4, 4, 0, 0),
                IsHitTestVisible = false
            };
            var codigoHost = new Grid();
            codigoHost.Children.Add(txtCodigoBarra);
            codigoHost.Children.Add(txtCodigoBarraPlaceholder);
            btnBuscarCodigoBarra = CrearBoton("Buscar", BtnBuscarCodigoBarra_Click);
            btnGenerarCodigoBarra = CrearBoton("Generar", BtnGenerarCodigoBarra_Click);
            var filaCodigo = new DockPanel();
            DockPanel.SetDock(btnGenerarCodigoBarra, Dock.Right);
            DockPanel.SetDock(btnBuscarCodigoBarra, Dock.Right);
            filaCodigo.Children.Add(btnGenerarCodigoBarra);
            filaCodigo.Children.Add(btnBuscarCodigoBarra);
            filaCodigo.Children.Add(codigoHost);
            txtCodigoBarraAyuda = CrearAyuda();
            formulario.Children.Add(CrearCampo("Código de barras", filaCodigo, txtCodigoBarraAyuda));

            // Categoría
            txtCategoria = CrearTextBox();
            txtCategoria.PreviewKeyDown += TxtCategoria_PreviewKeyDown;
            txtCategoria.TextChanged += TxtCategoria_TextChanged;
            lstCategoriaSugerencias = CrearListaSugerencias(LstCategoriaSugerencias_KeyDown, LstCategoriaSugerencias_MouseLeftButtonUp);
            popupCategorias = CrearPopup(txtCategoria, lstCategoriaSugerencias);
            formulario.Children.Add(CrearCampo("Categoría", txtCategoria, popupCategorias));

            // Dato adicional y unidad
            txtDato = CrearTextBox();
            formulario.Children.Add(CrearCampo("Dato adicional", txtDato));
            cmbUnidadMedida = new ComboBox { Width = 160, Margin = new Thickness(0, 2, 0, 8), HorizontalAlignment = HorizontalAlignment.Left, IsEditable = true };
            formulario.Children.Add(CrearCampo("Unidad de medida", cmbUnidadMedida));

            // Proveedor predeterminado ("(Ninguno)" lleva Id -1) y listas de precios del producto.
            var cmbProveedor = new ComboBox { Width = 240, Margin = new Thickness(0, 2, 0, 8), HorizontalAlignment = HorizontalAlignment.Left, DisplayMemberPath = nameof(Helpers.Proveedor.Nombre), SelectedValuePath = nameof(Helpers.Proveedor.Id) };
            cmbProveedor.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding(nameof(ListaProveedores)));
            cmbProveedor.SetBinding(Selector.SelectedValueProperty, new System.Windows.Data.Binding(nameof(ProveedorSeleccionadoId)) { Mode = System.Windows.Data.BindingMode.TwoWay });
            formulario.Children.Add(CrearCampo("Proveedor", cmbProveedor));
            var chkTodasListas = new CheckBox { Content = "Todas las listas", Margin = new Thickness(0, 2, 0, 4) };
            chkTodasListas.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(nameof(SeleccionarTodasListas)) { Mode = System.Windows.Data.BindingMode.TwoWay });
            var listaCheck = new FrameworkElementFactory(typeof(CheckBox));
            listaCheck.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 4));
            listaCheck.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding(nameof(ListaPrecioSeleccion.Nombre)));
            listaCheck.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(nameof(ListaPrecioSeleccion.IsSelected)) { Mode = System.Windows.Data.BindingMode.TwoWay });
            var listasProducto = new ItemsControl
            {
                ItemTemplate = new DataTemplate { VisualTree = listaCheck },
                ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)))
            };
            listasProducto.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding(nameof(ListasPreciosSeleccion)));
            var campoListas = CrearCampo("Listas de precios del producto", chkTodasListas, listasProducto);
            campoListas.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(MostrarSelectorListasProducto)) { Converter = new BooleanToVisibilityConverter() });
            formulario.Children.Add(campoListas);

            // Variantes
            txtTalleEdit = new TextBox { Width = 120, Margin = new Thickness(0, 2, 8, 8) };
            txtColorEdit = new TextBox { Width = 120, Margin = new Thickness(0, 2, 8, 8) };
            btnVariantes = CrearBoton("Variantes", BtnVariantes_Click);
            formulario.Children.Add(CrearFila(
                CrearCampo("Talle", txtTalleEdit),
                CrearCampo("Color", txtColorEdit),
                btnVariantes));
            txtAtributo1Nombre = new TextBox { Width = 160, Margin = new Thickness(0, 2, 8, 8) };
            txtAtributo2Nombre = new TextBox { Width = 160, Margin = new Thickness(0, 2, 8, 8) };
            formulario.Children.Add(CrearFila(
                CrearCampo("Atributo 1", txtAtributo1Nombre),
                CrearCampo("Atributo 2", txtAtributo2Nombre)));

            // Imagen
            imgProducto = new Image { Width = 160, Height = 160, Stretch = Stretch.Uniform, Margin = new Thickness(0, 2, 8, 8) };
            formulario.Children.Add(CrearCampo("Imagen",
                imgProducto,
                CrearFila(
                    CrearBoton("Cargar imagen", BtnCargarImagen_Click),
                    CrearBoton("Eliminar imagen", BtnEliminarImagen_Click))));

            // Alícuota
            cmbAlicuota = new ComboBox { Width = 160, Margin = new Thickness(0, 2, 0, 8), HorizontalAlignment = HorizontalAlignment.Left };
            cmbAlicuota.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding(nameof(AlicuotasIva)));
            PanelAlicuotaAr = CrearCampo("Alícuota IVA", cmbAlicuota);
            lblIvaGestionUy = new Label { Content = "IVA de gestión", Padding = new Thickness(0) };
            cmbIvaGestionUy = new ComboBox { Width = 160, Margin = new Thickness(0, 2, 0, 4), HorizontalAlignment = HorizontalAlignment.Left, DisplayMemberPath = nameof(IvaGestionUyPolicy.Option.Label) };
            cmbIvaGestionUy.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding(nameof(OpcionesIvaGestionUy)));
            AyudaIvaGestionUy = CrearAyuda();
            PanelIvaGestionUy = CrearBloque(lblIvaGestionUy, cmbIvaGestionUy, AyudaIvaGestionUy);
            PanelAlicuotaRegional = CrearBloque(PanelAlicuotaAr, PanelIvaGestionUy);
            formulario.Children.Add(PanelAlicuotaRegional);

            // Costo
            lblPrecioCosto = new Label { Content = "Precio de costo", Padding = new Thickness(0) };
            icoCostoAyuda = CrearIcono(MaterialDesignThemes.Wpf.PackIconKind.HelpCircleOutline);
            txtPrecioUnitario = CrearTextBoxDecimal();
            txtPrecioUnitario.TextChanged += TextBox_ValueChanged;
            txtPrecioUnitario.Width = 160;
            btnCostoPaquete = CrearBoton("Costo por paquete", BtnCostoPaquete_Click);
            txtPrecio = new TextBox { Width = 160, Margin = new Thickness(0, 2, 8, 8), Visibility = Visibility.Collapsed };

            lblPaqueteTitulo = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
            txtPaqueteTotal = CrearTextBoxDecimal();
            txtPaqueteTotal.KeyDown += PaqueteTextBox_KeyDown;
            txtPaqueteTotal.TextChanged += Paquete_TextChanged;
            txtPaqueteUnidades = CrearTextBoxDecimal();
            txtPaqueteUnidades.KeyDown += PaqueteTextBox_KeyDown;
            txtPaqueteUnidades.TextChanged += Paquete_TextChanged;
            lblPaqueteUnidad = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            txtPaqueteResultado = new TextBlock { Margin = new Thickness(0, 4, 0, 8) };
            btnUsarCostoPaquete = CrearBoton("Usar este costo", BtnUsarCostoPaquete_Click);
            PanelCostoPaquete = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12),
                Child = CrearBloque(
                    lblPaqueteTitulo,
                    CrearCampo("Total del paquete", txtPaqueteTotal),
                    CrearCampo("Unidades", CrearFila(txtPaqueteUnidades, lblPaqueteUnidad)),
                    txtPaqueteResultado,
                    btnUsarCostoPaquete)
            };
            popupCostoPaquete = new Popup
            {
                PlacementTarget = btnCostoPaquete,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                Child = PanelCostoPaquete
            };
            formulario.Children.Add(CrearBloque(
                CrearFila(lblPrecioCosto, icoCostoAyuda),
                CrearFila(txtPrecioUnitario, btnCostoPaquete, txtPrecio),
                popupCostoPaquete));

            // Venta
            lblPrecioVenta = new TextBlock { Text = "Precio de venta" };
            icoPrecioVentaAyuda = CrearIcono(MaterialDesignThemes.Wpf.PackIconKind.HelpCircleOutline);
            txtPrecioVenta = CrearTextBox();
            txtPrecioVenta.Width = 160;
            txtPrecioVenta.KeyDown += txtPrecioVenta_KeyDown;
            txtPrecioVenta.TextChanged += TxtPrecioVentaLista_TextChanged;

            icoGananciaAyuda = CrearIcono(MaterialDesignThemes.Wpf.PackIconKind.HelpCircleOutline);
            txtGananciaPct = CrearTextBoxDecimal();
            txtGananciaPct.Width = 100;
            txtGananciaPct.TextChanged += TxtGananciaPct_TextChanged;

            icoRedondeoAyuda = CrearIcono(MaterialDesignThemes.Wpf.PackIconKind.HelpCircleOutline);
            cmbRedondeo = new ComboBox { Width = 140, Margin = new Thickness(0, 2, 8, 8) };
            // El Tag es el valor de RedondeoPrecio que lee RedondeoActual; el orden, el índice que fija la carga.
            cmbRedondeo.Items.Add(new ComboBoxItem { Content = "Sin redondeo", Tag = "0" });
            cmbRedondeo.Items.Add(new ComboBoxItem { Content = "A $10", Tag = "10" });
            cmbRedondeo.Items.Add(new ComboBoxItem { Content = "A $100", Tag = "100" });
            cmbRedondeo.SelectionChanged += CmbRedondeo_SelectionChanged;

            formulario.Children.Add(CrearFila(
                CrearBloque(CrearFila(lblPrecioVenta, icoPrecioVentaAyuda), txtPrecioVenta),
                CrearBloque(CrearFila(CrearEtiqueta("Ganancia %"), icoGananciaAyuda), txtGananciaPct),
                CrearBloque(CrearFila(CrearEtiqueta("Redondeo"), icoRedondeoAyuda), cmbRedondeo)));

            txtChipGanancia = new TextBlock { FontWeight = FontWeights.SemiBold };
            chipGanancia = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 8, 0),
                Background = Brushes.LightGray,
                Child = txtChipGanancia
            };
            txtDetalleGanancia = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            TxtPrecioPromedioComparado = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                TextDecorations = TextDecorations.Underline
            };
            TxtPrecioPromedioComparado.MouseLeftButtonUp += TxtPrecioPromedioComparado_Click;
            var icoPrecioPromedio = CrearIcono(MaterialDesignThemes.Wpf.PackIconKind.InformationOutline);
            icoPrecioPromedio.Cursor = Cursors.Hand;
            icoPrecioPromedio.MouseLeftButtonUp += TxtPrecioPromedioComparado_Click;
            FilaResultadoGanancia = CrearFila(chipGanancia, txtDetalleGanancia, TxtPrecioPromedioComparado, icoPrecioPromedio);
            formulario.Children.Add(FilaResultadoGanancia);

            // Listas de precios
            txtResumenListas = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            icoResumenListas = CrearIcono(MaterialDesignThemes.Wpf.PackIconKind.ChevronDown);
            btnResumenListas = new StackPanel { Orientation = Orientation.Horizontal, Cursor = Cursors.Hand, Margin = new Thickness(0, 4, 0, 4) };
            btnResumenListas.Children.Add(txtResumenListas);
            btnResumenListas.Children.Add(icoResumenListas);
            btnResumenListas.MouseLeftButtonUp += ResumenListas_Click;
            formulario.Children.Add(btnResumenListas);

            btnAvisoOtraLista = new StackPanel { Orientation = Orientation.Horizontal, Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 0, 4) };
            btnAvisoOtraLista.Children.Add(CrearIcono(MaterialDesignThemes.Wpf.PackIconKind.InformationOutline));
            btnAvisoOtraLista.Children.Add(new TextBlock { Text = "Hay precios en otras listas", VerticalAlignment = VerticalAlignment.Center });
            btnAvisoOtraLista.MouseLeftButtonUp += AvisoOtraLista_Click;
            formulario.Children.Add(btnAvisoOtraLista);

            panelPrecioVenta2 = CrearListaExtra("Precio lista 2", out lblPrecioVenta2, out txtPrecioVenta2);
            panelPrecioVenta3 = CrearListaExtra("Precio lista 3", out lblPrecioVenta3, out txtPrecioVenta3);
            panelPrecioVenta4 = CrearListaExtra("Precio lista 4", out lblPrecioVenta4, out txtPrecioVenta4);
            panelPrecioVenta5 = CrearListaExtra("Precio lista 5", out lblPrecioVenta5, out txtPrecioVenta5);
            PanelListasExtra = CrearBloque(panelPrecioVenta2, panelPrecioVenta3, panelPrecioVenta4, panelPrecioVenta5);
            formulario.Children.Add(PanelListasExtra);

            // Inventario
            txtCantidad = CrearTextBoxDecimal();
            txtCantidad.Width = 120;
            txtCantidad.TextChanged += TextBox_ValueChanged;
            txtCantidadDesdeVariantes = CrearAyuda();
            chkVentaPorPeso = new CheckBox { Content = "Venta por peso", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            btnLeerBalanza = CrearBoton("Leer balanza", LeerBalanza_Click);
            txtStockMinimo = CrearTextBoxDecimal();
            txtStockMinimo.Width = 120;
            txtStockMinimo.TextChanged += TextBox_ValueChanged;
            txtToleranciaPeso = new TextBox { Width = 100, Margin = new Thickness(0, 2, 8, 8) };
            DataObject.AddPastingHandler(txtToleranciaPeso, Decimal_Paste);
            txtToleranciaPeso.LostFocus += ToleranciaPeso_LostFocus;
            txtToleranciaPeso.PreviewTextInput += Decimal_PreviewTextInput;
            // La pantalla guarda desde sus propiedades: venta por peso, tolerancia y qué se puede editar con variantes.
            chkVentaPorPeso.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(nameof(VentaPorPeso)) { Mode = System.Windows.Data.BindingMode.TwoWay });
            txtToleranciaPeso.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(ToleranciaPesoTexto)) { Mode = System.Windows.Data.BindingMode.TwoWay });
            txtCantidad.SetBinding(TextBoxBase.IsReadOnlyProperty, new System.Windows.Data.Binding(nameof(CantidadReadOnly)) { Mode = System.Windows.Data.BindingMode.OneWay });
            txtStockMinimo.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding(nameof(PuedeEditarStockMinimo)) { Mode = System.Windows.Data.BindingMode.OneWay });
            btnVariantes.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(MostrarBotonVariantes)) { Converter = new BooleanToVisibilityConverter() });
            WeightInventoryRow = CrearFila(
                CrearCampo("Cantidad", txtCantidad, txtCantidadDesdeVariantes),
                chkVentaPorPeso,
                btnLeerBalanza,
                CrearCampo("Stock mínimo", txtStockMinimo),
                CrearCampo("Tolerancia de peso", txtToleranciaPeso));
            formulario.Children.Add(WeightInventoryRow);

            // Acciones
            formulario.Children.Add(CrearFila(
                CrearBoton("Guardar", Guardar_Click),
                CrearBoton("Volver", Volver_Click)));

            // Overlays
            InitialLoadOverlay = new Border
            {
                Background = Brushes.White,
                Child = new TextBlock
                {
                    Text = "Cargando...",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };

            var panelOcupado = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            panelOcupado.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 200, Height = 4, Margin = new Thickness(0, 0, 0, 8) });
            panelOcupado.Children.Add(new TextBlock { Text = "Buscando datos del producto...", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) });
            var btnCancelarAutocompletado = CrearBoton("Cancelar", CancelarAutocompletado_Click);
            btnCancelarAutocompletado.HorizontalAlignment = HorizontalAlignment.Center;
            panelOcupado.Children.Add(btnCancelarAutocompletado);
            BusyOverlay = new Border
            {
                Background = Brushes.White,
                Opacity = 0.9,
                Visibility = Visibility.Collapsed,
                Child = panelOcupado
            };

            snackNuevoProducto = new MaterialDesignThemes.Wpf.Snackbar
            {
                MessageQueue = new MaterialDesignThemes.Wpf.SnackbarMessageQueue(),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom
            };

            RootGrid = new Grid { AllowDrop = true };
            RootGrid.PreviewDragOver += RootGrid_PreviewDragOver;
            RootGrid.PreviewDrop += RootGrid_PreviewDrop;
            RootGrid.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = EditorHost });
            RootGrid.Children.Add(InitialLoadOverlay);
            RootGrid.Children.Add(BusyOverlay);
            RootGrid.Children.Add(snackNuevoProducto);

            Content = RootGrid;
        }

        /// <summary>
        /// Every text box selects its whole text on focus, so typing replaces the old value instead
        /// of appending to it.
        /// </summary>
        private TextBox CrearTextBox()
        {
            var tb = new TextBox { Margin = new Thickness(0, 2, 8, 8) };
            tb.GotFocus += TextBox_GotFocus;
            return tb;
        }

        /// <summary>
        /// Both filters are needed. `PreviewTextInput` only sees typed characters, while the
        /// pasting handler checks text coming from the clipboard.
        /// </summary>
        private TextBox CrearTextBoxDecimal()
        {
            var tb = CrearTextBox();
            DataObject.AddPastingHandler(tb, Decimal_Paste);
            tb.PreviewTextInput += Decimal_PreviewTextInput;
            return tb;
        }

        /// <summary>
        /// Each extra list box uses the same `TextChanged` handler as the main sale price box, so
        /// editing any list price goes through one code path. The label and box are returned
        /// through `out` so the caller can keep them as fields.
        /// </summary>
        private StackPanel CrearListaExtra(string etiqueta, out TextBlock lbl, out TextBox txt)
        {
            lbl = CrearEtiqueta(etiqueta);
            txt = CrearTextBoxDecimal();
            txt.Width = 160;
            txt.TextChanged += TxtPrecioVentaLista_TextChanged;
            return CrearBloque(lbl, txt);
        }

        /// <summary>
        /// The list only reacts to keys and mouse release; the caller decides what choosing an item
        /// does. `MaxHeight` makes long suggestion sets scroll instead of growing off screen.
        /// </summary>
        private static ListBox CrearListaSugerencias(KeyEventHandler alPresionarTecla, MouseButtonEventHandler alSoltarClic)
        {
            var lista = new ListBox { MaxHeight = 220, MinWidth = 250 };
            lista.KeyDown += alPresionarTecla;
            lista.MouseLeftButtonUp += alSoltarClic;
            return lista;
        }

        /// <summary>
        /// `StaysOpen = false` closes the popup when the user clicks outside it. The white bordered
        /// wrapper keeps the list readable over the form.
        /// </summary>
        private static Popup CrearPopup(UIElement destino, UIElement contenido)
        {
            return new Popup
            {
                PlacementTarget = destino,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                Child = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    Child = contenido
                }
            };
        }

        /// <summary>
        /// The click handler is attached here, so each button gets exactly one `Click` subscription
        /// from this factory.
        /// </summary>
        private static Button CrearBoton(string texto, RoutedEventHandler alClic)
        {
            var boton = new Button { Content = texto, Margin = new Thickness(0, 2, 8, 8), Padding = new Thickness(10, 2, 10, 2) };
            boton.Click += alClic;
            return boton;
        }

        private static MaterialDesignThemes.Wpf.PackIcon CrearIcono(MaterialDesignThemes.Wpf.PackIconKind tipo)
        {
            return new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = tipo,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            };
        }

        private static TextBlock CrearEtiqueta(string texto)
        {
            return new TextBlock { Text = texto, Margin = new Thickness(0, 0, 0, 2) };
        }

        private static TextBlock CrearAyuda()
        {
            return new TextBlock { FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        }

        /// <summary>
        /// Adds the controls in argument order inside a vertical panel with an 8-unit right gap
        /// that separates blocks placed side by side in a row.
        /// </summary>
        private static StackPanel CrearBloque(params UIElement[] controles)
        {
            var bloque = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            foreach (var control in controles)
                bloque.Children.Add(control);
            return bloque;
        }

        /// <summary>
        /// The label always comes first, followed by the controls in argument order. For example,
        /// "Cantidad" then `txtCantidad` then `txtCantidadDesdeVariantes`.
        /// </summary>
        private static StackPanel CrearCampo(string etiqueta, params UIElement[] controles)
        {
            var campo = CrearBloque(CrearEtiqueta(etiqueta));
            foreach (var control in controles)
                campo.Children.Add(control);
            return campo;
        }

        /// <summary>
        /// A `WrapPanel` lets a row with many fields, such as the inventory row, flow onto a second
        /// line when the width runs short.
        /// </summary>
        private static WrapPanel CrearFila(params UIElement[] controles)
        {
            var fila = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var control in controles)
                fila.Children.Add(control);
            return fila;
        }

        /// <summary>
        /// Deletes images that no product references any more, first local files and then cloud
        /// objects. Local candidates are the given paths plus each variant's original path. Blanks
        /// are dropped and duplicates removed ignoring case, so "C:\img\a.jpg" and "C:\IMG\A.JPG"
        /// are checked once. A failure on one image is logged and the loop moves on to the rest.
        /// </summary>
        private async Task DescartarImagenesObsoletasAsync(
            IReadOnlyList<string> archivosLocales,
            IReadOnlyList<(string Original, string Detalle, string Archivo)> imagenesVariantes)
        {
            // Without a real database there is no way to know if an image is still used, so both
            // local and cloud cleanup are skipped.
            var db = _dbHelper;
            if (db == null || db is NullDatabaseHelper)
                return;

            var candidatos = archivosLocales
                .Concat(imagenesVariantes.Select(i => i.Original ?? string.Empty))
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var archivoLocal in candidatos)
            {
                try
                {
                    if (!File.Exists(archivoLocal))
                        continue;

                    // Matches on file name only. A stored `ImagenPath` of "a.jpg" counts as a
                    // reference for any candidate whose file name is "a.jpg", whatever its folder.
                    long otros = await db.ExecuteScalarAsync<long>(
                        "SELECT COUNT(1) FROM Productos WHERE ImagenPath = @Nombre",
                        new { Nombre = Path.GetFileName(archivoLocal) }
                    );

                    if (otros == 0)
                        File.Delete(archivoLocal);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error al limpiar imagen local: {ex.Message}");
                }
            }

            // Cloud deletion runs only in cloud mode with a configured service. Otherwise only
            // local files were handled.
            if (!IsCloudMode || _cloudImageService == null || !_cloudImageService.IsConfigured)
                return;

            foreach (var imagen in imagenesVariantes)
            {
                // An explicit `Archivo` key wins. Otherwise the key is taken from the `Detalle`
                // URL, and images where neither yields a key are skipped.
                var cloudKey = !string.IsNullOrWhiteSpace(imagen.Archivo)
                    ? imagen.Archivo
                    : ExtractKeyFromUrl(imagen.Detalle);

                if (string.IsNullOrWhiteSpace(cloudKey))
                    continue;

                try
                {
                    // `excludeId` is null, so no product is ignored when checking sharing. Any
                    // reference keeps the cloud image.
                    var compartida = await IsImageSharedAsync(cloudKey, imagen.Detalle, excludeId: null);
                    if (!compartida)
                        await _cloudImageService.DeleteImageAsync(cloudKey);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error al limpiar imagen cloud: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Unlike `DescartarImagenesObsoletasAsync`, this deletes every existing path given without
        /// checking references. Per-file errors are only logged.
        /// </summary>
        private static void BorrarArchivosImagen(IEnumerable<string> archivos)
        {
            foreach (var ruta in archivos)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(ruta) && File.Exists(ruta))
                        File.Delete(ruta);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error al borrar archivo de imagen {ruta}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Enter saves, Esc goes back without saving and F2 opens variants.
        /// </summary>
        private void UserControl_KeyDown(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Guardar (Enter)
                Guardar_Click(s, new RoutedEventArgs());
            }
            else if (e.Key == Key.Escape)
            {
                // Volver sin guardar (Esc)
                Volver_Click(s, new RoutedEventArgs());
                // Marking the key handled stops Esc from reaching other handlers after navigation
                // has started.
                e.Handled = true;
            }
            else if (e.Key == Key.F2)
            {
                // Variantes (F2)
                BtnVariantes_Click(btnVariantes, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void TextBox_GotFocus(object s, RoutedEventArgs e)
        {
            if (s is TextBox tb)
                tb.SelectAll();
        }

        /// <summary>
        /// Finds the host through `Application.Current.MainWindow`, not the window containing this
        /// control as `Volver_Click` does.
        /// </summary>
        private async void VerStock_Click(object s, RoutedEventArgs e)
        {
            // MOSTRAR LA VISTA DE STOCK
            if (Application.Current.MainWindow is MainWindow mw)
                await mw.MostrarStockAsync();
            else
                Msg("No se pudo abrir la vista de Stock.");

        }

        /// <summary>
        /// Uses the window hosting this control, so it only navigates when that window is the
        /// `MainWindow`. Otherwise it shows a warning instead.
        /// </summary>
        private async void Volver_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mw)
                await mw.MostrarStockAsync();
            else
                CustomMessageBox.Show("No se pudo volver al listado de stock.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void txtPrecioVenta_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Guardar_Click(sender, new RoutedEventArgs());
                // Handled so the Enter that triggered saving is not processed again by outer key
                // handlers.
                e.Handled = true;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// `CallerMemberName` fills in the calling property's name when a setter calls this without
        /// arguments.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
