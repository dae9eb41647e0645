/*
 * Builds a read-only product detail report window from a plain data object, filled in one pass by
 * Poblar from the constructor. The period panel shows sales figures and the product panel shows
 * stock and prices. Each row is built in code as a two-column grid, and optional rows or notes are
 * added only when their data is present. Cost and profit rows appear only when
 * MostrarCostoYGanancia is set, and every number is formatted with Argentine Spanish culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Carries values that are already computed; the window only formats and lays them out.
    /// </summary>
    public class ProductoDetalleInformeData
    {
        /// <summary>
        /// Defaults to "-" so the title is not blank when no name is set.
        /// </summary>
        public string Titulo { get; set; } = "-";
        public string CodigoBarra { get; set; }
        public string Categoria { get; set; }
        public string Ranking { get; set; }
        public string ImagenPath { get; set; }

        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        /// <summary>
        /// Null leaves out the units-sold row.
        /// </summary>
        public decimal? UnidadesVendidas { get; set; }
        /// <summary>
        /// Selects kilogram formatting for both units sold and current stock.
        /// </summary>
        public bool VentaPorPeso { get; set; }
        public decimal TotalFacturado { get; set; }
        public decimal GananciaPesos { get; set; }
        /// <summary>
        /// Null leaves out the margin row, even when cost and profit are shown.
        /// </summary>
        public decimal? GananciaPct { get; set; }
        public string EtiquetaBaseImportes { get; set; }
        public bool MostrarCostoYGanancia { get; set; }

        /// <summary>
        /// False replaces the whole product section with a single "not found" row, while the period
        /// section is still filled.
        /// </summary>
        public bool TieneProducto { get; set; }
        public decimal StockActual { get; set; }
        public decimal PrecioCosto { get; set; }
        public decimal CostoUnitario { get; set; }
        public decimal PrecioVenta { get; set; }
        /// <summary>
        /// Prices 2 to 5 get a row only when greater than zero, whereas PrecioVenta always gets
        /// one.
        /// </summary>
        public decimal PrecioVenta2 { get; set; }
        public decimal PrecioVenta3 { get; set; }
        public decimal PrecioVenta4 { get; set; }
        public decimal PrecioVenta5 { get; set; }
        public string UnidadMedida { get; set; }
    }

    public partial class ProductoDetalleInformeWindow : Window
    {
        /// <summary>
        /// es-AR uses "." for thousands and "," for decimals, so 1234.5 becomes "1.234,5".
        /// </summary>
        private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

        public ProductoDetalleInformeWindow(ProductoDetalleInformeData d)
        {
            InitializeComponent();
            Poblar(d);
        }

        private void Poblar(ProductoDetalleInformeData d)
        {
            txtTitulo.Text = d.Titulo;
            string sub = string.Empty;
            // Joins whichever parts are present. A code alone gives "Cód. 779", a code and
            // category give "Cód. 779  ·  Bebidas", and a category alone gives "Bebidas". With
            // neither, the subtitle is collapsed.
            if (!string.IsNullOrWhiteSpace(d.CodigoBarra)) sub = "Cód. " + d.CodigoBarra;
            if (!string.IsNullOrWhiteSpace(d.Categoria))
                sub = string.IsNullOrEmpty(sub) ? d.Categoria : sub + "  ·  " + d.Categoria;
            txtSubtitulo.Text = sub;
            txtSubtitulo.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;

            txtRanking.Text = d.Ranking ?? string.Empty;
            txtRanking.Visibility = string.IsNullOrWhiteSpace(d.Ranking) ? Visibility.Collapsed : Visibility.Visible;

            CargarImagen(d.ImagenPath);

            txtPeriodoHeader.Text =
                $"En el período  ({d.Desde:dd/MM/yyyy} – {d.Hasta:dd/MM/yyyy})";

            // The note is added before the rows so it sits above the figures it qualifies.
            if (!string.IsNullOrWhiteSpace(d.EtiquetaBaseImportes))
                AddNota(panelPeriodo, d.EtiquetaBaseImportes);

            if (d.UnidadesVendidas.HasValue)
                AddRow(panelPeriodo, "Unidades vendidas", FormatCantidad(d.UnidadesVendidas.Value, d.VentaPorPeso));
            AddRow(panelPeriodo, "Total facturado", Money(d.TotalFacturado));
            if (d.MostrarCostoYGanancia)
            {
                AddRow(panelPeriodo, "Ganancia", Money(d.GananciaPesos));
                if (d.GananciaPct.HasValue)
                    AddRow(panelPeriodo, "Margen (%)", Pct(d.GananciaPct.Value));
            }

            // Returns early, so the product panel holds only this row and none of the stock or
            // price rows.
            if (!d.TieneProducto)
            {
                AddRow(panelProducto, "Sin datos", "Producto no encontrado");
                return;
            }

            AddRow(panelProducto, "Stock actual", FormatCantidad(d.StockActual, d.VentaPorPeso));
            if (d.MostrarCostoYGanancia)
            {
                AddRow(panelProducto, "Costo (lote)", Money(d.PrecioCosto));
                AddRow(panelProducto, "Costo unitario", Money(d.CostoUnitario));
            }
            AddRow(panelProducto, "P. Venta", Money(d.PrecioVenta));
            if (d.PrecioVenta2 > 0) AddRow(panelProducto, "P. Venta 2", Money(d.PrecioVenta2));
            if (d.PrecioVenta3 > 0) AddRow(panelProducto, "P. Venta 3", Money(d.PrecioVenta3));
            if (d.PrecioVenta4 > 0) AddRow(panelProducto, "P. Venta 4", Money(d.PrecioVenta4));
            if (d.PrecioVenta5 > 0) AddRow(panelProducto, "P. Venta 5", Money(d.PrecioVenta5));
            if (!string.IsNullOrWhiteSpace(d.UnidadMedida))
                AddRow(panelProducto, "Unidad", d.UnidadMedida);
        }

        private void CargarImagen(string path)
        {
            // Nothing is shown for an empty path or a missing file, because the image border is
            // made visible only after a successful load.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            // Any decoding or file access failure is swallowed, and the window opens without a
            // picture.
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open
                // afterwards. Freeze then makes the bitmap immutable.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                imgProducto.Source = bmp;
                bordeImagen.Visibility = Visibility.Visible;
            }
            catch { }
        }

        private static void AddNota(System.Windows.Controls.Panel panel, string texto)
        {
            var tb = new System.Windows.Controls.TextBlock
            {
                Text = texto,
                Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap
            };
            tb.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AppMutedTextBrush");
            // Gives screen readers the note text as the element's name.
            System.Windows.Automation.AutomationProperties.SetName(tb, texto);
            panel.Children.Add(tb);
        }

        private static void AddRow(System.Windows.Controls.Panel panel, string label, string value)
        {
            // Two equal star columns: the label takes the left half and the value is right-aligned
            // in the right half.
            var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var l = new System.Windows.Controls.TextBlock
            {
                Text = label,
                TextWrapping = TextWrapping.Wrap
            };
            l.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AppMutedTextBrush");

            var v = new System.Windows.Controls.TextBlock
            {
                Text = value,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(12, 0, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Right
            };
            v.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "InicioTitleBrush");

            // A transparent background, unlike a null one, makes the whole row area respond to hit
            // testing and not only the text.
            grid.Background = Brushes.Transparent;

            System.Windows.Controls.Grid.SetColumn(l, 0);
            System.Windows.Controls.Grid.SetColumn(v, 1);
            grid.Children.Add(l);
            grid.Children.Add(v);
            panel.Children.Add(grid);
        }

        /// <summary>
        /// Keeps at most two decimals and drops trailing zeros. For example, 1500 gives "$ 1.500",
        /// 1500.5 gives "$ 1.500,5" and 0 gives "$ 0".
        /// </summary>
        private static string Money(decimal v)
            => "$ " + v.ToString("#,##0.##", Ar);

        /// <summary>
        /// For example, 12.3 gives "12,3 %" and 40 gives "40 %".
        /// </summary>
        private static string Pct(decimal v)
            => v.ToString("0.##", Ar) + " %";

        /// <summary>
        /// Up to three decimals: 2.5 sold by weight gives "2,5 kg", and 3 sold by unit gives "3".
        /// </summary>
        private static string FormatCantidad(decimal v, bool porPeso)
            => porPeso
                ? v.ToString("0.###", Ar) + " kg"
                : v.ToString("0.###", Ar);

        private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
