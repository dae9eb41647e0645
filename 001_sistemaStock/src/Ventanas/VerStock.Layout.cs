/*
 * Builds the whole stock screen in code and declares the fields and small helper types the rest of
 * the class works with. InitializeComponent creates each control and subscribes it to its
 * handlers. It then stacks a header, search row, filter panels, card/grid area, pagination bar and
 * action bar as rows of one Grid inside a ScrollViewer, shown in the first of three tabs. Editable
 * numeric grid columns come from CrearColumnaEditable. AgregarColumna and AgregarFila each append
 * one definition per element, so the order of calls decides the on-screen order.
 */
using Microsoft.Win32;
using ClosedXML.Excel;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using Path = System.IO.Path;

namespace sistemaStock.Ventanas
{
    public partial class VerStock : UserControl
    {
        /// <summary>
        /// Static, so the default price lists are built once and shared by every VerStock instance.
        /// </summary>
        private static readonly IReadOnlyList<ListaPrecio> _listasPreciosDefault = PrecioListaHelper.BuildDefaultListas();
        private static readonly TimeSpan StockSoftRefreshThreshold = TimeSpan.FromMinutes(2);
        private static readonly IReadOnlyList<PageSizeOption> _pageSizeOptions = new[]
        {
            new PageSizeOption(25, "25"),
            new PageSizeOption(50, "50"),
            new PageSizeOption(100, "100"),
            new PageSizeOption(200, "200"),
            new PageSizeOption(0, "Todo")
        };

        /// <summary>
        /// Static, so the rows-per-page value is shared by every instance for the life of the
        /// process; it starts at 50, which matches one of the listed options.
        /// </summary>
        private static int _sessionRowsPerPage = 50;

        private ScrollViewer stockPageScroll;
        private Grid stockPageContent;
        private Border bdAvisoEjemplos;
        private Button btnBorrarEjemplos;
        private TextBlock txtAvisoEjemplos;
        private Button btnNuevo;
        private Grid stockSearchRow;
        private TextBox txtBusqueda;
        private CheckBox chkOcultarSinStock;
        private CheckBox chkDesglose;
        private Button btnToggleFiltros;
        private Button btnExportar;
        private Button btnConfigurarColumnas;
        private WrapPanel panelFiltrosAvanzados;
        private ComboBox cmbCategoria;
        private ComboBox cmbProveedor;
        private Label lblFiltroVariante1;
        private ComboBox cmbVariante1;
        private Label lblFiltroVariante2;
        private ComboBox cmbVariante2;
        private WrapPanel panelFiltroListas;
        private Button btnFiltroTodas;
        private ItemsControl itemsListasFiltro;
        private Button btnAgregarLista;
        private StackPanel panelAgregarListaSolo;
        private Button btnAgregarListaSolo;
        private Image imgSeleccion;
        private CardGridHost stockCards;
        private DataGrid gridProductos;
        private DataGridTemplateColumn colSeleccion;
        private DataGridTemplateColumn colImagen;
        private DataGridTextColumn colId;
        private DataGridTextColumn colArticulo;
        private DataGridTextColumn colMarca;
        private DataGridTextColumn colCodigoBarra;
        private DataGridTextColumn colCategoria;
        private DataGridTemplateColumn colIva;
        private DataGridTextColumn colTalle;
        private DataGridTextColumn colColor;
        private DataGridTextColumn colDato;
        private DataGridTextColumn colUnidad;
        private DataGridTextColumn colProveedor;
        private DataGridTemplateColumn colCantidad;
        private DataGridTemplateColumn colStockMinimo;
        private DataGridTemplateColumn colPrecioCosto;
        private DataGridTemplateColumn colPrecioUnitarioCosto;
        private DataGridTemplateColumn colPrecioVenta;
        private DataGridTemplateColumn colPrecioVenta2;
        private DataGridTemplateColumn colPrecioVenta3;
        private DataGridTemplateColumn colPrecioVenta4;
        private DataGridTemplateColumn colPrecioVenta5;
        private DataGridTextColumn colFechaRegistro;
        private Border BusyOverlay;
        private ComboBox cmbFilasPorPagina;
        private TextBlock txtResumenPaginacion;
        private Button btnPaginaAnterior;
        private ComboBox cmbPaginaActual;
        private TextBlock txtPaginaTotal;
        private Button btnPaginaSiguiente;
        private BulkSelectionBar StockSelectionSummary;
        private Button btnEditar;
        private Button btnAjustarPrecios;
        private Button btnImprimirEtiquetas;
        private Button btnEliminar;
        private Button btnEliminarTodo;
        private Button btnImportar;
        private Button btnDeshacerImportacion;
        private TabItem tabFacturas;
        private FacturasCompraControl facturasControl;

        /// <summary>
        /// Snapshot of filters, paging, scroll offsets and product ids; RowsPerPage defaults to 50
        /// and CurrentPage to 1, so page numbers here start at 1.
        /// </summary>
        private sealed class StockGridReturnState
        {
            public string SearchTerm { get; init; } = string.Empty;
            public string? Categoria { get; init; }
            public string? Proveedor { get; init; }
            public string? Variante1 { get; init; }
            public string? Variante2 { get; init; }
            public bool OcultarSinStock { get; init; }
            public bool MostrarDesglose { get; init; }
            public int? ListaPrecioFiltroId { get; init; }
            public int RowsPerPage { get; init; } = 50;
            public int CurrentPage { get; init; } = 1;
            public double VerticalOffset { get; init; }
            public double HorizontalOffset { get; init; }
            public int? TopProductId { get; init; }
            public int? HighlightedProductId { get; init; }
            public int? HighlightedVisibleRowId { get; init; }
            public bool SkipLocateOnReturn { get; init; }
        }

        /// <summary>
        /// Pairs a page-size value with the text shown for it.
        /// </summary>
        private sealed class PageSizeOption
        {
            public PageSizeOption(int value, string displayName)
            {
                Value = value;
                DisplayName = displayName;
            }

            public int Value { get; }
            public string DisplayName { get; }
        }

        /// <summary>
        /// Result of a quick search; both lists default to empty instances, and TotalPages and
        /// CurrentPage default to 1 rather than 0.
        /// </summary>
        private sealed class QuickSearchCacheResult
        {
            public List<Producto> PageItems { get; init; } = new();
            public List<Producto> SourceItems { get; init; } = new();
            public int FilteredItemsCount { get; init; }
            public int VisibleImageItems { get; init; }
            public int TotalPages { get; init; } = 1;
            public int CurrentPage { get; init; } = 1;
            public bool IsCanceled { get; init; }
        }
        /// <summary>
        /// Maps a sale-price column id to its price number from 1 to 5; the case-insensitive
        /// comparer makes "precioventa3" map to 3 as well.
        /// </summary>
        private static readonly Dictionary<string, int> _precioVentaColumnMap
            = new(StringComparer.OrdinalIgnoreCase)
            {
                ["PrecioVenta"]  = 1,
                ["PrecioVenta2"] = 2,
                ["PrecioVenta3"] = 3,
                ["PrecioVenta4"] = 4,
                ["PrecioVenta5"] = 5
            };
        /// <summary>
        /// Ties a grid column to its id, display name, default visibility and the modes it applies
        /// to; only DisplayName can change after construction.
        /// </summary>
        private sealed class ColumnVisibilityOption
        {
            public ColumnVisibilityOption(string id, string displayName, DataGridColumn column, bool defaultVisible, bool appliesInIndumentaria, bool appliesInGeneral)
            {
                Id = id;
                DisplayName = displayName;
                Column = column;
                DefaultVisible = defaultVisible;
                AppliesInIndumentaria = appliesInIndumentaria;
                AppliesInGeneral = appliesInGeneral;
            }

            public string Id { get; }
            public string DisplayName { get; set; }
            public DataGridColumn Column { get; }
            public bool DefaultVisible { get; }
            public bool AppliesInIndumentaria { get; }
            public bool AppliesInGeneral { get; }

            /// <summary>
            /// Picks the flag for the current mode: a column built with appliesInIndumentaria true
            /// and appliesInGeneral false applies only when modoIndumentaria is true.
            /// </summary>
            public bool AppliesToModo(bool modoIndumentaria) => modoIndumentaria ? AppliesInIndumentaria : AppliesInGeneral;
            /// <summary>
            /// Copies id, name and default visibility into a selection, adding the visibility
            /// passed in.
            /// </summary>
            public ColumnVisibilitySelection CreateSelection(bool isVisible) => new(Id, DisplayName, DefaultVisible, isVisible);
        }

        /// <summary>
        /// Item shown in itemsListasFiltro; its template binds Nombre to each button's content and
        /// Id to its Tag, which FiltroListaPrecio_Click then receives.
        /// </summary>
        private sealed class ListaPrecioFiltroItem
        {
            public ListaPrecioFiltroItem(int id, string nombre)
            {
                Id = id;
                Nombre = nombre;
            }

            public int Id { get; }
            public string Nombre { get; }
        }
        /// <summary>
        /// The constructor is private, so only three shapes exist: Changed is valid with a product,
        /// NoChanges is valid without one, and Invalid carries an error message and no product.
        /// </summary>
        private sealed class InlineEditPreparationResult
        {
            public bool IsValid { get; }
            public bool HasChanges { get; }
            public Producto? ProductoActualizado { get; }
            public string? ErrorMessage { get; }
            public bool RefreshMetadata { get; }

            private InlineEditPreparationResult(bool isValid, bool hasChanges, Producto? productoActualizado, string? errorMessage, bool refreshMetadata)
            {
                IsValid = isValid;
                HasChanges = hasChanges;
                ProductoActualizado = productoActualizado;
                ErrorMessage = errorMessage;
                RefreshMetadata = refreshMetadata;
            }

            public static InlineEditPreparationResult Changed(Producto producto, bool refreshMetadata = false) =>
                new(true, true, producto, null, refreshMetadata);

            public static InlineEditPreparationResult NoChanges() =>
                new(true, false, null, null, false);

            public static InlineEditPreparationResult Invalid(string errorMessage) =>
                new(false, false, null, errorMessage, false);
        }

        /// <summary>
        /// A null column is skipped without error; the other options are appended to _columnOptions
        /// in call order.
        /// </summary>
        private void AddColumnOption(DataGridColumn column, string id, string displayName, bool defaultVisible, bool appliesInIndumentaria, bool appliesInGeneral)
        {
            if (column == null)
                return;

            _columnOptions.Add(new ColumnVisibilityOption(id, displayName, column, defaultVisible, appliesInIndumentaria, appliesInGeneral));
        }

        /// <summary>
        /// The TextBox style attaches mouse, focus and load handlers to every inline editor, and
        /// the cell style adds a mouse handler to editable cells. Each context menu item binds
        /// CommandParameter to the grid's SelectedItem through the menu's PlacementTarget. The
        /// order of the Columns.Add calls is the display order. stockCards hosts gridProductos
        /// through its Table property. BusyOverlay spans both columns of areaProductos and is added
        /// last, so it draws over the cards and the image. The header, pagination, action bar and
        /// scroll viewer all raise StockPage_SizeChanged.
        /// </summary>
        private void InitializeComponent()
        {
            var inlineTextBoxStyle = new Style(typeof(TextBox));
            inlineTextBoxStyle.Setters.Add(new EventSetter(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(StockInlineTextBox_PreviewMouseLeftButtonDown)));
            inlineTextBoxStyle.Setters.Add(new EventSetter(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(StockInlineTextBox_GotKeyboardFocus)));
            inlineTextBoxStyle.Setters.Add(new EventSetter(FrameworkElement.LoadedEvent, new RoutedEventHandler(StockInlineTextBox_Loaded)));

            var editableCellStyle = new Style(typeof(DataGridCell));
            editableCellStyle.Setters.Add(new EventSetter(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(StockEditableCell_PreviewMouseLeftButtonDown)));

            btnBorrarEjemplos = new Button();
            btnBorrarEjemplos.Click += BtnBorrarEjemplos_Click;
            txtAvisoEjemplos = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            var avisoPanel = new DockPanel();
            DockPanel.SetDock(btnBorrarEjemplos, Dock.Right);
            avisoPanel.Children.Add(btnBorrarEjemplos);
            avisoPanel.Children.Add(txtAvisoEjemplos);
            bdAvisoEjemplos = new Border { Child = avisoPanel };

            btnNuevo = new Button { Content = "Nuevo producto" };
            btnNuevo.Click += btnNuevo_Click;

            var encabezado = new StackPanel();
            encabezado.SizeChanged += StockPage_SizeChanged;
            encabezado.Children.Add(bdAvisoEjemplos);
            encabezado.Children.Add(btnNuevo);

            txtBusqueda = new TextBox();
            txtBusqueda.GotFocus += TextBox_GotFocus;
            txtBusqueda.TextChanged += TxtBusqueda_TextChanged;
            chkOcultarSinStock = new CheckBox();
            chkOcultarSinStock.Checked += ChkOcultarSinStock_Changed;
            chkOcultarSinStock.Unchecked += ChkOcultarSinStock_Changed;
            chkDesglose = new CheckBox();
            chkDesglose.Checked += ChkDesglose_Changed;
            chkDesglose.Unchecked += ChkDesglose_Changed;
            btnToggleFiltros = new Button { Content = "Filtros" };
            btnToggleFiltros.Click += BtnToggleFiltros_Click;
            btnExportar = new Button { Content = "Exportar" };
            btnExportar.Click += BtnExportar_Click;
            btnConfigurarColumnas = new Button { Content = "Columnas" };
            btnConfigurarColumnas.Click += BtnConfigurarColumnas_Click;

            stockSearchRow = new Grid();
            AgregarColumna(stockSearchRow, txtBusqueda, new GridLength(1, GridUnitType.Star));
            AgregarColumna(stockSearchRow, chkOcultarSinStock, GridLength.Auto);
            AgregarColumna(stockSearchRow, chkDesglose, GridLength.Auto);
            AgregarColumna(stockSearchRow, btnToggleFiltros, GridLength.Auto);
            AgregarColumna(stockSearchRow, btnExportar, GridLength.Auto);
            AgregarColumna(stockSearchRow, btnConfigurarColumnas, GridLength.Auto);

            cmbCategoria = new ComboBox();
            cmbCategoria.SelectionChanged += FiltroCombo_Changed;
            cmbProveedor = new ComboBox();
            cmbProveedor.SelectionChanged += FiltroCombo_Changed;
            lblFiltroVariante1 = new Label();
            cmbVariante1 = new ComboBox();
            cmbVariante1.SelectionChanged += FiltroCombo_Changed;
            lblFiltroVariante2 = new Label();
            cmbVariante2 = new ComboBox();
            cmbVariante2.SelectionChanged += FiltroCombo_Changed;
            var btnResetFiltros = new Button { Content = "Limpiar filtros" };
            btnResetFiltros.Click += ResetFiltros_Click;
            var btnSeleccionarTodos = new Button { Content = "Seleccionar visibles" };
            btnSeleccionarTodos.Click += BtnSeleccionarTodosVisibles_Click;
            var btnDeseleccionarTodos = new Button { Content = "Deseleccionar visibles" };
            btnDeseleccionarTodos.Click += BtnDeseleccionarTodosVisibles_Click;

            panelFiltrosAvanzados = new WrapPanel();
            panelFiltrosAvanzados.Children.Add(cmbCategoria);
            panelFiltrosAvanzados.Children.Add(cmbProveedor);
            panelFiltrosAvanzados.Children.Add(lblFiltroVariante1);
            panelFiltrosAvanzados.Children.Add(cmbVariante1);
            panelFiltrosAvanzados.Children.Add(lblFiltroVariante2);
            panelFiltrosAvanzados.Children.Add(cmbVariante2);
            panelFiltrosAvanzados.Children.Add(btnResetFiltros);
            panelFiltrosAvanzados.Children.Add(btnSeleccionarTodos);
            panelFiltrosAvanzados.Children.Add(btnDeseleccionarTodos);

            btnFiltroTodas = new Button { Content = "Todas" };
            btnFiltroTodas.Click += FiltroListaPrecio_Click;

            var listaButton = new FrameworkElementFactory(typeof(Button));
            listaButton.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ListaPrecioFiltroItem.Nombre)));
            listaButton.SetBinding(FrameworkElement.TagProperty, new Binding(nameof(ListaPrecioFiltroItem.Id)));
            listaButton.AddHandler(Button.ClickEvent, new RoutedEventHandler(FiltroListaPrecio_Click));
            var listasPanel = new FrameworkElementFactory(typeof(WrapPanel));
            itemsListasFiltro = new ItemsControl
            {
                ItemTemplate = new DataTemplate { VisualTree = listaButton },
                ItemsPanel = new ItemsPanelTemplate(listasPanel)
            };

            btnAgregarLista = new Button { Content = "Agregar lista" };
            btnAgregarLista.Click += BtnIrAjustesListas_Click;

            panelFiltroListas = new WrapPanel();
            panelFiltroListas.Children.Add(btnFiltroTodas);
            panelFiltroListas.Children.Add(itemsListasFiltro);
            panelFiltroListas.Children.Add(btnAgregarLista);

            btnAgregarListaSolo = new Button { Content = "Agregar lista de precios" };
            btnAgregarListaSolo.Click += BtnIrAjustesListas_Click;
            panelAgregarListaSolo = new StackPanel();
            panelAgregarListaSolo.Children.Add(btnAgregarListaSolo);

            var cardEditButton = new FrameworkElementFactory(typeof(Button));
            cardEditButton.AddHandler(Button.ClickEvent, new RoutedEventHandler(CardEditarProducto_Click));
            Resources.Add("StockCardTemplate", new DataTemplate { VisualTree = cardEditButton });

            stockCards = new CardGridHost
            {
                EmptyTitle = "Todavía no hay productos",
                EmptyText = "Cargá el primero o importalos desde Excel.",
                EmptyActionText = "Nuevo producto"
            };
            stockCards.EmptyActionClick += btnNuevo_Click;
            stockCards.NoResultsActionClick += LimpiarFiltrosStockVacio_Click;
            stockCards.PreviewMouseWheel += StockCards_PreviewMouseWheel;

            gridProductos = new DataGrid { AutoGenerateColumns = false };
            gridProductos.BeginningEdit += gridProductos_BeginningEdit;
            gridProductos.CellEditEnding += gridProductos_CellEditEnding;
            gridProductos.LoadingRow += gridProductos_LoadingRow;
            gridProductos.PreparingCellForEdit += gridProductos_PreparingCellForEdit;
            gridProductos.SelectionChanged += gridProductos_SelectionChanged;
            gridProductos.Sorting += gridProductos_Sorting;

            // Cada opción recibe el producto de la fila seleccionada (el clic derecho la selecciona).
            var menuProducto = new ContextMenu();
            foreach (var (texto, handler) in new (string, RoutedEventHandler)[]
            {
                ("Editar", EditarProductoContext_Click),
                ("Copiar", CopiarProducto_Click),
                ("Eliminar", EliminarProductoContext_Click)
            })
            {
                var item = new MenuItem { Header = texto };
                item.SetBinding(MenuItem.CommandParameterProperty, new Binding("PlacementTarget.SelectedItem")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ContextMenu), 1)
                });
                item.Click += handler;
                menuProducto.Items.Add(item);
            }
            gridProductos.ContextMenu = menuProducto;

            var seleccionCheckBox = new FrameworkElementFactory(typeof(CheckBox));
            seleccionCheckBox.AddHandler(CheckBox.ClickEvent, new RoutedEventHandler(SeleccionCheckBox_Click));
            seleccionCheckBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(Producto.IsSelected)) { Mode = BindingMode.OneWay });
            colSeleccion = new DataGridTemplateColumn { Header = "Sel", CellTemplate = new DataTemplate { VisualTree = seleccionCheckBox } };
            var imagen = new FrameworkElementFactory(typeof(ProductCardImage));
            imagen.SetValue(FrameworkElement.WidthProperty, 40.0);
            imagen.SetValue(FrameworkElement.HeightProperty, 40.0);
            imagen.SetBinding(ProductCardImage.ImageUrlProperty, new Binding(nameof(Producto.ImagenUrl)));
            imagen.SetBinding(ProductCardImage.ImagePathProperty, new Binding(nameof(Producto.ImagenPath)));
            colImagen = new DataGridTemplateColumn { Header = "Img", CellTemplate = new DataTemplate { VisualTree = imagen } };
            colId = new DataGridTextColumn { Header = "N°", Binding = new Binding(nameof(Producto.NumeroVisibleStock)), IsReadOnly = true };
            colArticulo = new DataGridTextColumn { Header = "Artículo", Binding = new Binding(nameof(Producto.Articulo)) };
            colMarca = new DataGridTextColumn { Header = "Marca", Binding = new Binding(nameof(Producto.Marca)) };
            colCodigoBarra = new DataGridTextColumn { Header = "Código de barra", Binding = new Binding(nameof(Producto.CodigoBarra)) };
            colCategoria = new DataGridTextColumn { Header = "Categoría", Binding = new Binding(nameof(Producto.Categoria)) };
            var iva = new FrameworkElementFactory(typeof(TextBlock));
            iva.SetBinding(TextBlock.TextProperty, new Binding(BuildIvaExportColumn().PropertyName) { StringFormat = "{0:0.##}%" });
            colIva = new DataGridTemplateColumn { Header = "IVA", CellTemplate = new DataTemplate { VisualTree = iva } };
            colTalle = new DataGridTextColumn { Header = "Talle", Binding = new Binding(nameof(Producto.Talle)), IsReadOnly = true };
            colColor = new DataGridTextColumn { Header = "Color", Binding = new Binding(nameof(Producto.Color)), IsReadOnly = true };
            colDato = new DataGridTextColumn { Header = "Dato", Binding = new Binding(nameof(Producto.Dato)) };
            colUnidad = new DataGridTextColumn { Header = "Unidad", Binding = new Binding(nameof(Producto.UnidadMedida)), IsReadOnly = true };
            colProveedor = new DataGridTextColumn { Header = "Proveedor", Binding = new Binding(nameof(Producto.NombreProveedor)) };
            colCantidad = CrearColumnaEditable(inlineTextBoxStyle, editableCellStyle, StockCantidadEditTextBox_PreviewTextInput, "Cantidad", nameof(Producto.Cantidad));
            colStockMinimo = CrearColumnaEditable(inlineTextBoxStyle, editableCellStyle, StockCantidadEditTextBox_PreviewTextInput, "Stock mínimo", nameof(Producto.StockMinimo));
            colPrecioCosto = CrearColumnaEditable(inlineTextBoxStyle, editableCellStyle, StockDecimalEditTextBox_PreviewTextInput, "P. Costo (Lote)", nameof(Producto.Precio));
            colPrecioUnitarioCosto = CrearColumnaEditable(inlineTextBoxStyle, editableCellStyle, StockDecimalEditTextBox_PreviewTextInput, "P. Unit. Costo", nameof(Producto.PrecioUnitario));
            colPrecioVenta = CrearColumnaEditable(inlineTextBoxStyle, editableCellStyle, StockDecimalEditTextBox_PreviewTextInput, "P. Venta", nameof(Producto.PrecioVenta));
            colPrecioVenta2 = CrearColumnaEditable(inlineTextBoxStyle, editableCellStyle, StockDecimalEditTextBox_PreviewTextInput, "P. Venta 2", nameof(Producto.PrecioVenta2));
            colPrecioVenta3 = CrearColumnaEditable(inlineTextBoxStyle, editableCellStyle, StockDecimalEditTextBox_PreviewTextInput, "P. Venta 3", nameof(Producto.PrecioVenta3));
            colPrecioVenta4 = CrearColumnaEditable(inlineTextBoxStyle, editableCellStyle, StockDecimalEditTextBox_PreviewTextInput, "P. Venta 4", nameof(Producto.PrecioVenta4));
            colPrecioVenta5 = CrearColumnaEditable(inlineTextBoxStyle, editableCellStyle, StockDecimalEditTextBox_PreviewTextInput, "P. Venta 5", nameof(Producto.PrecioVenta5));
            colFechaRegistro = new DataGridTextColumn { Header = "Fecha de registro", Binding = new Binding(nameof(Producto.FechaRegistro)), IsReadOnly = true };

            gridProductos.Columns.Add(colSeleccion);
            gridProductos.Columns.Add(colImagen);
            gridProductos.Columns.Add(colId);
            gridProductos.Columns.Add(colArticulo);
            gridProductos.Columns.Add(colMarca);
            gridProductos.Columns.Add(colCodigoBarra);
            gridProductos.Columns.Add(colCategoria);
            gridProductos.Columns.Add(colIva);
            gridProductos.Columns.Add(colTalle);
            gridProductos.Columns.Add(colColor);
            gridProductos.Columns.Add(colDato);
            gridProductos.Columns.Add(colUnidad);
            gridProductos.Columns.Add(colProveedor);
            gridProductos.Columns.Add(colCantidad);
            gridProductos.Columns.Add(colStockMinimo);
            gridProductos.Columns.Add(colPrecioCosto);
            gridProductos.Columns.Add(colPrecioUnitarioCosto);
            gridProductos.Columns.Add(colPrecioVenta);
            gridProductos.Columns.Add(colPrecioVenta2);
            gridProductos.Columns.Add(colPrecioVenta3);
            gridProductos.Columns.Add(colPrecioVenta4);
            gridProductos.Columns.Add(colPrecioVenta5);
            gridProductos.Columns.Add(colFechaRegistro);

            imgSeleccion = new Image();
            BusyOverlay = new Border { Visibility = Visibility.Collapsed };

            var areaProductos = new Grid();
            areaProductos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            areaProductos.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            stockCards.Table = gridProductos;
            areaProductos.Children.Add(stockCards);
            Grid.SetColumn(imgSeleccion, 1);
            areaProductos.Children.Add(imgSeleccion);
            Grid.SetColumnSpan(BusyOverlay, 2);
            areaProductos.Children.Add(BusyOverlay);

            cmbFilasPorPagina = new ComboBox();
            cmbFilasPorPagina.SelectionChanged += CmbFilasPorPagina_SelectionChanged;
            txtResumenPaginacion = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            btnPaginaAnterior = new Button { Content = "<" };
            btnPaginaAnterior.Click += BtnPaginaAnterior_Click;
            cmbPaginaActual = new ComboBox();
            cmbPaginaActual.LostKeyboardFocus += CmbPaginaActual_LostKeyboardFocus;
            cmbPaginaActual.PreviewKeyDown += CmbPaginaActual_PreviewKeyDown;
            cmbPaginaActual.SelectionChanged += CmbPaginaActual_SelectionChanged;
            txtPaginaTotal = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            btnPaginaSiguiente = new Button { Content = ">" };
            btnPaginaSiguiente.Click += BtnPaginaSiguiente_Click;

            var paginacion = new Grid();
            paginacion.SizeChanged += StockPage_SizeChanged;
            AgregarColumna(paginacion, cmbFilasPorPagina, GridLength.Auto);
            AgregarColumna(paginacion, txtResumenPaginacion, new GridLength(1, GridUnitType.Star));
            AgregarColumna(paginacion, btnPaginaAnterior, GridLength.Auto);
            AgregarColumna(paginacion, cmbPaginaActual, GridLength.Auto);
            AgregarColumna(paginacion, txtPaginaTotal, GridLength.Auto);
            AgregarColumna(paginacion, btnPaginaSiguiente, GridLength.Auto);

            StockSelectionSummary = new BulkSelectionBar();
            StockSelectionSummary.ClearRequested += ClearStockSelection_Click;
            btnEditar = new Button { Content = "Editar" };
            btnEditar.Click += btnEditar_Click;
            btnAjustarPrecios = new Button { Content = "Ajustar precios" };
            btnAjustarPrecios.Click += btnAjustarPrecios_Click;
            btnImprimirEtiquetas = new Button { Content = "Imprimir etiquetas" };
            btnImprimirEtiquetas.Click += btnImprimirEtiquetas_Click;
            btnEliminar = new Button { Content = "Eliminar" };
            btnEliminar.Click += btnEliminar_Click;
            btnEliminarTodo = new Button { Content = "Eliminar todo" };
            btnEliminarTodo.Click += btnEliminarTodo_Click;
            btnImportar = new Button { Content = "Importar Excel" };
            btnImportar.Click += btnImportar_Click;
            btnDeshacerImportacion = new Button { Content = "Deshacer importación" };
            btnDeshacerImportacion.Click += btnDeshacerImportacion_Click;

            var acciones = new StackPanel { Orientation = Orientation.Horizontal };
            acciones.SizeChanged += StockPage_SizeChanged;
            acciones.Children.Add(StockSelectionSummary);
            acciones.Children.Add(btnEditar);
            acciones.Children.Add(btnAjustarPrecios);
            acciones.Children.Add(btnImprimirEtiquetas);
            acciones.Children.Add(btnEliminar);
            acciones.Children.Add(btnEliminarTodo);
            acciones.Children.Add(btnImportar);
            acciones.Children.Add(btnDeshacerImportacion);

            stockPageContent = new Grid();
            AgregarFila(stockPageContent, encabezado, GridLength.Auto);
            AgregarFila(stockPageContent, stockSearchRow, GridLength.Auto);
            AgregarFila(stockPageContent, panelFiltrosAvanzados, GridLength.Auto);
            AgregarFila(stockPageContent, panelFiltroListas, GridLength.Auto);
            AgregarFila(stockPageContent, panelAgregarListaSolo, GridLength.Auto);
            AgregarFila(stockPageContent, areaProductos, new GridLength(1, GridUnitType.Star));
            AgregarFila(stockPageContent, paginacion, GridLength.Auto);
            AgregarFila(stockPageContent, acciones, GridLength.Auto);

            stockPageScroll = new ScrollViewer { Content = stockPageContent };
            stockPageScroll.SizeChanged += StockPage_SizeChanged;

            facturasControl = new FacturasCompraControl();
            tabFacturas = new TabItem { Header = "Facturas de compra", Content = facturasControl };

            var tabs = new TabControl();
            tabs.Items.Add(new TabItem { Header = "Stock", Content = stockPageScroll });
            tabs.Items.Add(tabFacturas);
            // MostrarEtiquetas busca esta pestaña por su contenido para pasarle los productos.
            tabs.Items.Add(new TabItem { Header = "Etiquetas", Content = new CustomBarcodeControl() });
            Content = tabs;
        }

        /// <summary>
        /// Builds an editable column whose editing TextBox filters typed characters with
        /// previewTextInput and filters pasted text through StockNumericTextBox_Paste. Both
        /// templates show the product's value one way: CellEditEnding saves the typed text itself.
        /// </summary>
        private DataGridTemplateColumn CrearColumnaEditable(Style textBoxStyle, Style cellStyle, TextCompositionEventHandler previewTextInput, string header, string path)
        {
            // "{0:0.##}" shows at most two decimals and drops trailing zeros: 12.50 shows "12.5",
            // 3.456 shows "3.46" and 3.0 shows "3".
            var texto = new FrameworkElementFactory(typeof(TextBlock));
            texto.SetBinding(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay, StringFormat = "{0:0.##}" });
            var editor = new FrameworkElementFactory(typeof(TextBox));
            // The editor uses the same formatted one-way binding, so editing starts from the
            // rounded text (3.456 opens as "3.46") and typing never writes back to the product.
            editor.SetBinding(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.OneWay, StringFormat = "{0:0.##}" });
            // The shared style gives each editor the mouse, focus and load handlers set up in
            // InitializeComponent.
            editor.SetValue(FrameworkElement.StyleProperty, textBoxStyle);
            editor.AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(StockNumericTextBox_Paste));
            editor.AddHandler(UIElement.PreviewTextInputEvent, previewTextInput);

            // A template column has no Binding of its own, so SortMemberPath is what lets the grid
            // sort by the underlying property; CellStyle attaches the cell click handler.
            return new DataGridTemplateColumn
            {
                Header = header,
                SortMemberPath = path,
                CellStyle = cellStyle,
                CellTemplate = new DataTemplate { VisualTree = texto },
                CellEditingTemplate = new DataTemplate { VisualTree = editor }
            };
        }

        /// <summary>
        /// Adds one column definition and places the element at its index: the sixth call on
        /// stockSearchRow puts btnConfigurarColumnas in column 5.
        /// </summary>
        private static void AgregarColumna(Grid grid, UIElement element, GridLength width)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            Grid.SetColumn(element, grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(element);
        }

        /// <summary>
        /// Same as AgregarColumna but for rows: areaProductos, added sixth, lands in row 5 with the
        /// only star height, so it takes the leftover space.
        /// </summary>
        private static void AgregarFila(Grid grid, UIElement element, GridLength height)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = height });
            Grid.SetRow(element, grid.RowDefinitions.Count - 1);
            grid.Children.Add(element);
        }
    }

}
