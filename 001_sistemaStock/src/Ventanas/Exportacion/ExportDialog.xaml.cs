// src/UI/Ventanas/Exportacion/ExportDialog.xaml.cs
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas.Exportacion
{
    // ------------------------------------------------------------------
    // ExportDialog — Diálogo modal para exportar datos (Excel o PDF).
    // ------------------------------------------------------------------
    // Permite elegir:
    //   * el formato (Excel o PDF) y, para PDF, la orientación de la hoja;
    //   * los registros a exportar (todos, un rango de ids o ids específicos);
    //   * las columnas a incluir;
    //   * opciones adicionales de "Ranking", "Agrupación" y "Sección
    //     opcional", que la ventana que abre el diálogo muestra con
    //     Mostrar...() y luego lee por las propiedades públicas.
    //
    // Opciones del constructor:
    //   * mostrarFiltros: muestra el panel "Registros a exportar".
    //   * mostrarColumnas: muestra el panel "Columnas" (solo si hay columnas).
    //   * soloPdf: oculta formato, filtros y columnas; exporta solo PDF.
    //   * verticalInicial: marca la orientación vertical por defecto.
    // ------------------------------------------------------------------
    public partial class ExportDialog : Window
    {
        private readonly bool _mostrarFiltros;

        // Opciones de Ranking y Agrupación: control RadioButton y valor
        // expuesto por la propiedad pública (null = sin valor asociado).
        private readonly List<(RadioButton Control, int? Valor)> _opcionesRanking = new();
        private readonly List<(RadioButton Control, string? Valor)> _opcionesAgrupacion = new();

        public ExportDialog(
            IEnumerable<ColumnSelection>? columnasDisponibles = null,
            bool mostrarFiltros = true,
            bool mostrarColumnas = true,
            bool soloPdf = false,
            bool verticalInicial = false)
        {
            InitializeComponent();
            _mostrarFiltros = mostrarFiltros;

            ColumnasSeleccionadas = columnasDisponibles?.ToList() ?? new List<ColumnSelection>();
            itemsColumnas.ItemsSource = ColumnasSeleccionadas;

            if (soloPdf)
            {
                // Turning off the filters here also makes FiltroPorRango and FiltroEspecifico
                // false, so a range typed earlier can never apply to a PDF-only export.
                _mostrarFiltros = false;
                grpFormato.Visibility = Visibility.Collapsed;
                grpFiltroIds.Visibility = Visibility.Collapsed;
                grpColumnas.Visibility = Visibility.Collapsed;
                radPdf.IsChecked = true;
                txtTituloDialogo.Text = "Exportar PDF";
                txtSubtituloDialogo.Text = "Elegí la orientación de la hoja antes de guardar.";
                MinHeight = 300;
            }

            if (verticalInicial)
                radVertical.IsChecked = true;

            if (!_mostrarFiltros)
                grpFiltroIds.Visibility = Visibility.Collapsed;
            if (!mostrarColumnas || ColumnasSeleccionadas.Count == 0)
                grpColumnas.Visibility = Visibility.Collapsed;

            // The PDF radio is set in code above without going through the handler's usual order,
            // so the orientation panel's visibility has to be recomputed once every radio has its
            // final state.
            ActualizarOrientacionVisible();
        }

        public bool ExportarAExcel => radExcel.IsChecked == true;
        public bool PdfEnVertical => radPdf.IsChecked == true && radVertical.IsChecked == true;

        public List<ColumnSelection> ColumnasSeleccionadas { get; private set; }

        /// <summary>
        /// Both filters require _mostrarFiltros, so when the panel is hidden the caller always gets
        /// "all records", whatever radio is still marked.
        /// </summary>
        public bool FiltroPorRango => _mostrarFiltros && radRango.IsChecked == true;
        public bool FiltroEspecifico => _mostrarFiltros && radEspecificos.IsChecked == true;
        /// <summary>
        /// A blank or non-numeric box gives null. The start is not checked against the end, so "10
        /// a 5" is returned as is.
        /// </summary>
        public int? RangoInicio => int.TryParse(txtRangoInicio.Text, out int v) ? v : (int?)null;
        public int? RangoFin => int.TryParse(txtRangoFin.Text, out int v) ? v : (int?)null;
        public List<int> IdsEspecificos
        {
            get
            {
                // Entries that are not integers are silently dropped and duplicates are kept. For
                // example, "3, x, 3,7" gives [3, 3, 7].
                if (string.IsNullOrWhiteSpace(txtEspecificos.Text)) return new List<int>();
                return txtEspecificos.Text.Split(',')
                    .Select(s => s.Trim())
                    .Where(s => int.TryParse(s, out _))
                    .Select(int.Parse)
                    .ToList();
            }
        }

        // Ranking ("Top N"): el valor de la opción marcada, o null si no
        // hay opción marcada o la opción no tiene valor.
        public int? LimiteRanking =>
            _opcionesRanking.FirstOrDefault(o => o.Control.IsChecked == true).Valor;

        // Agrupación: el valor de la opción marcada, o null si no hay
        // opción marcada.
        public string? AgrupacionElegida =>
            _opcionesAgrupacion.FirstOrDefault(o => o.Control.IsChecked == true).Valor;

        // Reemplaza las opciones de Agrupación mostradas; la primera queda
        // marcada. El exportador lee AgrupacionElegida.
        public void MostrarOpcionesAgrupacion(
            string titulo,
            string detalle,
            params (string Texto, string Valor)[] opciones)
        {
            // With no options, the previous panel and its choices are left untouched rather than
            // hidden.
            if (opciones == null || opciones.Length == 0)
                return;

            txtAgrupacionTitulo.Text = titulo;
            txtAgrupacionDetalle.Text = detalle;
            txtAgrupacionDetalle.Visibility = string.IsNullOrWhiteSpace(detalle)
                ? Visibility.Collapsed
                : Visibility.Visible;

            // The panel and the list are cleared together, so the controls and the value list stay
            // the same length and order.
            pnlAgrupacionOpciones.Children.Clear();
            _opcionesAgrupacion.Clear();
            for (int i = 0; i < opciones.Length; i++)
            {
                var (texto, valor) = opciones[i];
                var radio = new RadioButton
                {
                    Content = texto,
                    GroupName = "Agrupacion",
                    Margin = new Thickness(0, 0, 16, 4),
                    IsChecked = i == 0
                };
                pnlAgrupacionOpciones.Children.Add(radio);
                _opcionesAgrupacion.Add((radio, valor));
            }

            pnlAgrupacion.Visibility = Visibility.Visible;
            // The shared container starts collapsed; each Mostrar...() call reveals it, so it only
            // appears once the caller adds at least one extra option.
            grpContenido.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A hidden checkbox always reports false, even if IsChecked was set, so the caller only
        /// gets a section it asked to show.
        /// </summary>
        public bool IncluirSeccionOpcional =>
            chkSeccionOpcional.Visibility == Visibility.Visible && chkSeccionOpcional.IsChecked == true;

        public void MostrarOpcionesRanking(string titulo, string detalle, params (string Texto, int? Valor)[] opciones)
        {
            if (opciones == null || opciones.Length == 0)
                return;

            txtRankingTitulo.Text = titulo;
            txtRankingDetalle.Text = detalle;
            txtRankingDetalle.Visibility = string.IsNullOrWhiteSpace(detalle)
                ? Visibility.Collapsed
                : Visibility.Visible;

            pnlRankingOpciones.Children.Clear();
            _opcionesRanking.Clear();
            for (int i = 0; i < opciones.Length; i++)
            {
                var (texto, valor) = opciones[i];
                var radio = new RadioButton
                {
                    Content = texto,
                    GroupName = "Ranking",
                    Margin = new Thickness(0, 0, 16, 4),
                    IsChecked = i == 0
                };
                pnlRankingOpciones.Children.Add(radio);
                _opcionesRanking.Add((radio, valor));
            }

            pnlRanking.Visibility = Visibility.Visible;
            grpContenido.Visibility = Visibility.Visible;
        }

        // Muestra la casilla de sección opcional con su texto y estado
        // inicial; el exportador lee IncluirSeccionOpcional.
        public void MostrarSeccionOpcional(string texto, bool incluidaPorDefecto)
        {
            txtSeccionOpcional.Text = texto;
            chkSeccionOpcional.IsChecked = incluidaPorDefecto;
            chkSeccionOpcional.Visibility = Visibility.Visible;
            grpContenido.Visibility = Visibility.Visible;
        }

        private void Formato_Checked(object sender, RoutedEventArgs e)
        {
            ActualizarOrientacionVisible();
        }

        private void ActualizarOrientacionVisible()
        {
            // Formato_Checked fires while InitializeComponent is still parsing the XAML: radExcel
            // is declared checked before grpOrientacion exists, so the field can still be null
            // here.
            if (grpOrientacion == null)
                return;

            grpOrientacion.Visibility = radPdf.IsChecked == true
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // Copia el estado de cada casilla de columna a ColumnasSeleccionadas.
        internal void SynchronizeColumnSelection()
        {
            // Container i only lines up with ColumnasSeleccionadas[i] because the ItemsSource is
            // that same list. If the source is reordered or filtered, the indexes would no longer
            // match.
            for (int i = 0; i < itemsColumnas.Items.Count; i++)
            {
                // Containers that have not been generated yet are skipped, and those entries keep
                // the IsSelected value they already had.
                if (itemsColumnas.ItemContainerGenerator.ContainerFromIndex(i) is not ContentPresenter container)
                    continue;
                if (container.ContentTemplate?.FindName("ColumnCheckBox", container) is not CheckBox cb)
                    continue;
                // The TwoWay binding already writes IsSelected. Reading the checkbox here keeps
                // the list correct even if a binding update is still pending when Exportar is
                // clicked.
                ColumnasSeleccionadas[i].IsSelected = cb.IsChecked == true;
            }
        }

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            // The list is synced before validation, so the columns are current no matter which
            // path closes the dialog.
            SynchronizeColumnSelection();
            // Validaciones
            if (FiltroPorRango)
            {
                if (!RangoInicio.HasValue || !RangoFin.HasValue)
                {
                    CustomMessageBox.Show("Por favor ingrese números válidos para el rango de IDs.", "Error de Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning without setting DialogResult keeps the dialog open so the user can
                    // correct the input.
                    return;
                }
            }
            else if (FiltroEspecifico)
            {
                if (IdsEspecificos.Count == 0)
                {
                    CustomMessageBox.Show("Por favor ingrese al menos un ID válido separado por comas.", "Error de Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Setting DialogResult on a window opened with ShowDialog already closes it, so the
            // caller sees true.
            DialogResult = true;
            Close();
        }
    }

    public class ColumnSelection
    {
        public string Header { get; set; } = string.Empty;
        public string PropertyName { get; set; } = string.Empty;
        public bool IsSelected { get; set; }
    }
}
