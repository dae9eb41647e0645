using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace sistemaStock.Converters
{
    public class ImagePathConverter : IValueConverter
    {
        /// <summary>
        /// Created once and shared by every image that has no usable file.
        /// </summary>
        private static readonly BitmapImage Placeholder =
            new BitmapImage(new Uri("pack://application:,,,/Assets/placeholder-200.png"));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Any exception, including a malformed path or image, returns the placeholder.
                var p = value as string;
                if (!string.IsNullOrWhiteSpace(p))
                {
                    // 1) Si el path existe tal cual, usarlo
                    if (File.Exists(p))
                        return new BitmapImage(new Uri(p));

                    // 2) Fallback: si existe la versión optimizada en .webp, usarla
                    var optimizedPath = Path.ChangeExtension(p, ".webp");
                    if (File.Exists(optimizedPath))
                        return new BitmapImage(new Uri(optimizedPath));
                }
            }
            catch
            {
                // si algo falla, devolver placeholder
            }

            return Placeholder; // Placeholder si nada existe o hay error
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
