// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): DataGridAssist's cell and column
// header padding, applied to the DataGrid they are set on.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MaterialDesignThemes.Wpf
{
    public static class DataGridAssist
    {
        public static readonly DependencyProperty CellPaddingProperty = DependencyProperty.RegisterAttached(
            "CellPadding", typeof(Thickness), typeof(DataGridAssist),
            new FrameworkPropertyMetadata(new Thickness(0), OnCellPaddingChanged));

        public static readonly DependencyProperty ColumnHeaderPaddingProperty = DependencyProperty.RegisterAttached(
            "ColumnHeaderPadding", typeof(Thickness), typeof(DataGridAssist),
            new FrameworkPropertyMetadata(new Thickness(0), OnColumnHeaderPaddingChanged));

        public static Thickness GetCellPadding(DependencyObject element) => (Thickness)element.GetValue(CellPaddingProperty);

        public static void SetCellPadding(DependencyObject element, Thickness value) => element.SetValue(CellPaddingProperty, value);

        public static Thickness GetColumnHeaderPadding(DependencyObject element) => (Thickness)element.GetValue(ColumnHeaderPaddingProperty);

        public static void SetColumnHeaderPadding(DependencyObject element, Thickness value) => element.SetValue(ColumnHeaderPaddingProperty, value);

        /// <summary>
        /// Unlike the library, where MaterialDesign's DataGrid styles read this value themselves,
        /// this stub pushes it by replacing the grid's CellStyle with a new one based on the old. A
        /// CellStyle set on the grid afterwards therefore drops the padding.
        /// </summary>
        private static void OnCellPaddingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DataGrid grid)
                return;
            // DataGridCell's own template ignores Padding, so the cell gets a border that applies it.
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.AppendChild(presenter);
            var style = new Style(typeof(DataGridCell), grid.CellStyle);
            style.Setters.Add(new Setter(Control.PaddingProperty, e.NewValue));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(DataGridCell)) { VisualTree = border }));
            grid.CellStyle = style;
        }

        private static void OnColumnHeaderPaddingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DataGrid grid)
                return;
            var style = new Style(typeof(DataGridColumnHeader), grid.ColumnHeaderStyle);
            style.Setters.Add(new Setter(Control.PaddingProperty, e.NewValue));
            grid.ColumnHeaderStyle = style;
        }
    }
}
