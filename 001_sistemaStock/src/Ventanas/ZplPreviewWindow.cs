/*
 * Builds a label preview window entirely in code. PNG bytes are decoded into a frozen bitmap and
 * shown scaled inside a white bordered box. Below it, a read-only monospace box shows the ZPL
 * text, followed by copy and close buttons, all laid out in a three-row grid.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Media;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Ventana simple que previsualiza la etiqueta — recibe el PNG ya renderizado
    /// por Labelary — y permite copiar el ZPL al portapapeles.
    /// </summary>
    public sealed class ZplPreviewWindow : Window
    {
        public ZplPreviewWindow(byte[] pngBytes, string zpl)
        {
            Title = "Previsualización ZPL real (Labelary)";
            // A resource reference, unlike a plain assignment, follows later changes to the theme
            // font resource.
            SetResourceReference(Control.FontFamilyProperty, "PriratoBodyFontFamily");
            Width = 580;
            Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var bitmap = new BitmapImage();
            using (var ms = new MemoryStream(pngBytes))
            {
                bitmap.BeginInit();
                // OnLoad decodes all pixels during EndInit, so the MemoryStream can be disposed
                // when the using block ends without blanking the image.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                // Freezing makes the bitmap immutable and usable from other threads.
                bitmap.Freeze();
            }

            var image = new Image
            {
                Source = bitmap,
                Stretch = Stretch.Uniform
            };
            // Nearest-neighbour scaling keeps barcode bars and small text crisp when the preview
            // is enlarged, instead of blurring their edges.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);

            // StretchDirection.Both lets the Viewbox both enlarge and shrink the label to fit the
            // available row.
            var imageHost = new Viewbox
            {
                Child = image,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.Both,
                Margin = new Thickness(16)
            };
            var imageBorder = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                Child = imageHost
            };

            var zplBox = new TextBox
            {
                Text = zpl,
                IsReadOnly = true,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 11.756,
                Height = 110,
                Margin = new Thickness(8, 8, 8, 0)
            };

            var copyBtn = new Button
            {
                Content = "Copiar ZPL",
                Margin = new Thickness(8, 8, 4, 8),
                Padding = new Thickness(10, 4, 10, 4)
            };
            copyBtn.Click += (_, __) =>
            {
                // Clipboard.SetText can throw when another process holds the clipboard, and the
                // failure is ignored so the window stays open.
                try { Clipboard.SetText(zpl); } catch { }
            };
            var closeBtn = new Button
            {
                Content = "Cerrar",
                Margin = new Thickness(4, 8, 8, 8),
                Padding = new Thickness(10, 4, 10, 4),
                IsCancel = true
            };
            closeBtn.Click += (_, __) => Close();

            var buttonsPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            buttonsPanel.Children.Add(copyBtn);
            buttonsPanel.Children.Add(closeBtn);

            var grid = new Grid();
            // The star row takes whatever height remains, so resizing the window scales only the
            // image. The ZPL box stays at 110 and the button row sizes to its content.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid.SetRow(imageBorder, 0);
            Grid.SetRow(zplBox, 1);
            Grid.SetRow(buttonsPanel, 2);

            grid.Children.Add(imageBorder);
            grid.Children.Add(zplBox);
            grid.Children.Add(buttonsPanel);

            Content = grid;
        }
    }
}
