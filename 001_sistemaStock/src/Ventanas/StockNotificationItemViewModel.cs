using System.Windows.Media;

namespace sistemaStock.Ventanas
{
    /// <summary>Lo común a los ítems del panel de avisos de stock: el ícono de campana de cada fila.</summary>
    public static class StockNotificationItemViewModel
    {
        /// <summary>Campana dibujada (sin archivo de imagen), una sola instancia congelada para todas las filas.</summary>
        public static ImageSource BellIconSource { get; } = CrearCampana();

        private static ImageSource CrearCampana()
        {
            var campana = Geometry.Parse(
                "M12,22 A2,2 0 0 0 14,20 L10,20 A2,2 0 0 0 12,22 Z " +
                "M18,16 L18,11 C18,7.9 16.4,5.4 13.5,4.7 L13.5,4 A1.5,1.5 0 0 0 10.5,4 L10.5,4.7 " +
                "C7.6,5.4 6,7.9 6,11 L6,16 L4,18 L4,19 L20,19 L20,18 Z");
            var brush = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
            brush.Freeze();
            var imagen = new DrawingImage(new GeometryDrawing(brush, null, campana));
            imagen.Freeze();
            return imagen;
        }
    }
}
