using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Miniatura de tarjeta de producto que solo se resuelve mientras el control
    /// esta cargado y visible. Cada pedido lleva una revision que descarta los
    /// resultados viejos al desmontarse o al cambiar la imagen.
    /// </summary>
    public sealed class ProductCardImage : Image
    {
        public static readonly DependencyProperty ImageUrlProperty = DependencyProperty.Register(
            nameof(ImageUrl), typeof(string), typeof(ProductCardImage),
            new PropertyMetadata(null, ImageChanged));

        public static readonly DependencyProperty ImagePathProperty = DependencyProperty.Register(
            nameof(ImagePath), typeof(string), typeof(ProductCardImage),
            new PropertyMetadata(null, ImageChanged));

        private int revision;
        private string? requestedUrl;
        private string? requestedPath;
        private bool hasRequestedSource;

        public string? ImageUrl
        {
            get => (string?)GetValue(ImageUrlProperty);
            set => SetValue(ImageUrlProperty, value);
        }

        public string? ImagePath
        {
            get => (string?)GetValue(ImagePathProperty);
            set => SetValue(ImagePathProperty, value);
        }

        public ProductCardImage()
        {
            // Starts on the placeholder so the card never shows an empty area before the first
            // Refresh runs.
            Source = Converters.ProductThumbnailConverter.PlaceholderImage;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            Loaded += (_, _) => Refresh();
            // Unloading bumps the revision so any pending RefreshAsync sees a stale request and
            // drops its result; clearing the requested pair forces a fresh request on the next
            // Loaded.
            Unloaded += (_, _) =>
            {
                revision++;
                hasRequestedSource = false;
                requestedUrl = null;
                requestedPath = null;
                Source = Converters.ProductThumbnailConverter.PlaceholderImage;
            };
            IsVisibleChanged += (_, _) => Refresh();
        }

        private static void ImageChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
            => ((ProductCardImage)sender).Refresh();

        private void Refresh()
        {
            var url = string.IsNullOrWhiteSpace(ImageUrl) ? null : ImageUrl.Trim();
            var path = string.IsNullOrWhiteSpace(ImagePath) ? null : ImagePath.Trim();
            // A URL wins over a path: when both are set, only the URL is recorded, so a change to
            // the path alone does not trigger a new request.
            var source = url is null ? path : null;

            // Hidden or unloaded cards resolve nothing; bumping the revision cancels work already
            // in flight, and resetting hasRequestedSource makes the next visible Refresh request
            // again.
            if (!IsLoaded || !IsVisible)
            {
                revision++;
                hasRequestedSource = false;
                Source = Converters.ProductThumbnailConverter.PlaceholderImage;
                return;
            }

            // Repeated Loaded, IsVisibleChanged and property-change events for the same source are
            // ignored, so one image is not resolved several times.
            if (hasRequestedSource
                && string.Equals(requestedUrl, url, System.StringComparison.Ordinal)
                && string.Equals(requestedPath, source, System.StringComparison.Ordinal))
                return;

            requestedUrl = url;
            requestedPath = source;
            hasRequestedSource = true;
            // Each request takes a new revision; RefreshAsync only applies its bitmap while that
            // number is still current.
            var request = ++revision;

            // Primero se muestra lo que ya esta resuelto; si no hay nada se
            // espera un momento antes de resolver la imagen.
            var yaResuelta = Converters.ProductThumbnailConverter.TryGetResolvedForBinding(url, path, out var inmediata);
            Source = yaResuelta ? inmediata! : Converters.ProductThumbnailConverter.PlaceholderImage;
            // Fire-and-forget is acceptable here because RefreshAsync catches every exception
            // itself.
            _ = RefreshAsync(request, url, path, yaResuelta);
        }

        private async System.Threading.Tasks.Task RefreshAsync(int request, string? url, string? path, bool yaResuelta)
        {
            try
            {
                // The 60 ms wait lets cards that scroll quickly past cancel themselves (via the
                // revision) before any resolve starts; an already resolved image skips the wait.
                if (!yaResuelta)
                    await System.Threading.Tasks.Task.Delay(60);
                // Checked again after each await because Unloaded, a visibility change or a new
                // source may have happened meanwhile.
                if (request != revision || !IsLoaded || !IsVisible)
                    return;

                var bitmap = await Converters.ProductThumbnailConverter.ResolveCardAsync(url, path);
                if (request != revision || !IsLoaded || !IsVisible)
                    return;

                // Si ya estabamos mostrando la miniatura resuelta en el primer paso y la
                // revalidacion tardia no encontro nada mejor, no la dejamos retroceder
                // al cuadrito de "sin imagen".
                if (ReferenceEquals(bitmap, Converters.ProductThumbnailConverter.PlaceholderImage) && yaResuelta)
                    return;

                Source = bitmap;
            }
            catch (System.Exception)
            {
                // Una miniatura que no se resolvio no debe tumbar la pantalla completa;
                // la tarjeta queda con lo que estaba mostrando.
            }
        }
    }

    /// <summary>
    /// Miniatura que al hacerle clic abre la imagen ampliada del producto.
    /// Solo se habilita si la fuente es la foto real y no el cuadrito gris
    /// de "sin imagen".
    /// </summary>
    public sealed class ProductImageZoom : Button
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
            nameof(Source), typeof(ImageSource), typeof(ProductImageZoom),
            new PropertyMetadata(null, OnSourceChanged));

        /// <summary>
        /// Origen de la imagen a mostrar ampliada. Si esta vacio se usa el
        /// origen del producto del DataContext.
        /// </summary>
        public static readonly DependencyProperty PreviewSourceProperty = DependencyProperty.Register(
            nameof(PreviewSource), typeof(string), typeof(ProductImageZoom));

        private readonly Border _frame;
        private readonly Image _image;

        public ImageSource? Source
        {
            get => (ImageSource?)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public string? PreviewSource
        {
            get => (string?)GetValue(PreviewSourceProperty);
            set => SetValue(PreviewSourceProperty, value);
        }

        public ProductImageZoom()
        {
            Padding = new Thickness(0);
            Background = System.Windows.Media.Brushes.Transparent;
            BorderBrush = System.Windows.Media.Brushes.Transparent;
            BorderThickness = new Thickness(0);
            Cursor = System.Windows.Input.Cursors.Hand;
            Focusable = true;
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
            ToolTip = "Click para ver la imagen en grande";
            System.Windows.Automation.AutomationProperties.SetName(this, "Ver imagen del producto en grande");

            _image = new Image
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
            _image.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding(nameof(Source)) { Source = this });
            _frame = new Border
            {
                Margin = new Thickness(2),
                ClipToBounds = true,
                BorderThickness = new Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(4),
                Child = _image,
            };
            _frame.SetResourceReference(Border.BackgroundProperty, "PlaceholderBackgroundBrush");
            _frame.SetResourceReference(Border.BorderBrushProperty, "MaterialDesignDivider");

            Content = _frame;
            Click += OnClick;
        }

        private static void OnSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is not ProductImageZoom zoom)
                return;
            // The button is only enabled while a real thumbnail is shown; null or the shared
            // placeholder disables it.
            zoom.IsEnabled = EsMiniaturaReal(args.NewValue as ImageSource);
        }

        /// <summary>
        /// Compares by reference against the shared placeholder instance, so a different bitmap
        /// that looks identical still counts as real.
        /// </summary>
        private static bool EsMiniaturaReal(ImageSource? miniatura)
            => miniatura is not null && miniatura != Converters.ProductThumbnailConverter.PlaceholderImage;

        private void OnClick(object sender, RoutedEventArgs e)
        {
            // IsEnabled tracks only Source, so this also covers a click while only PreviewSource
            // is set.
            if (!EsMiniaturaReal(Source) && string.IsNullOrWhiteSpace(PreviewSource))
                return;

            // PreviewSource takes precedence; the DataContext is only read when it is null (an
            // empty string is passed as is).
            AbrirVistaAmpliada(PreviewSource ?? ResolverOrigenGrande(DataContext), Source, Window.GetWindow(this));
        }

        /// <summary>
        /// Punto unico para ampliar cualquier imagen de producto. Si hay un
        /// observador registrado en el hilo, se le entrega el pedido en lugar
        /// de abrir la ventana.
        /// </summary>
        [ThreadStatic]
        internal static Action<string?, ImageSource?>? ObservadorVistaAmpliada;

        internal static void AbrirVistaAmpliada(string? previewSource, ImageSource? miniatura, Window? owner)
        {
            // The field is ThreadStatic, so an observer registered on one thread never intercepts
            // requests from another.
            var observador = ObservadorVistaAmpliada;
            if (observador is not null)
            {
                observador(previewSource, miniatura);
                return;
            }

            try
            {
                var detalle = new Ventanas.ImagePreviewWindow(previewSource, miniatura)
                {
                    Owner = owner,
                };
                detalle.ShowDialog();
            }
            catch (Exception ex)
            {
                // Un error al ampliar la imagen solo se registra.
                AppLog.Advertencia("Productos", "VerImagen", "No se pudo abrir la imagen del producto.", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Envuelve una miniatura ya armada en un boton para que al hacerle clic
        /// se amplie. El clic se marca como resuelto para que no siga subiendo.
        /// Si no hay imagen real ni origen, no hace nada.
        /// </summary>
        public static Button EnvolverParaAmpliar(FrameworkElement contenido, double ancho, double alto)
        {
            var boton = new Button
            {
                Width = ancho,
                Height = alto,
                Padding = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = "Click para ver la imagen en grande",
                Content = contenido,
            };
            System.Windows.Automation.AutomationProperties.SetName(boton, "Ver imagen del producto en grande");
            // Marking the click handled keeps it from reaching an enclosing row or card that has
            // its own click behaviour.
            boton.Click += (_, e) =>
            {
                e.Handled = true;
                var miniatura = ExtraerMiniatura(contenido);
                // Se lee el DataContext del boton y no el del contenido: asi sirve tanto
                // para la celda de la grilla del detalle como para las tarjetas de
                // ventas, que vienen envueltas con su miniatura y su precio.
                var origen = ResolverOrigenGrande(boton.DataContext);
                if (!EsMiniaturaReal(miniatura) && string.IsNullOrWhiteSpace(origen))
                    return;
                AbrirVistaAmpliada(origen, miniatura, Window.GetWindow(boton));
            };
            return boton;
        }

        /// <summary>
        /// Obtiene el origen de la imagen del producto para mostrarla ampliada.
        /// Si el item es un <see cref="Models.Producto"/> se usa su URL o su ruta.
        /// Si no, se busca por reflexion una propiedad <c>Producto</c> y, como
        /// ultimo recurso, las propiedades <c>ImagenUrl</c> o <c>ImagenPath</c>.
        /// </summary>
        internal static string? ResolverOrigenGrande(object? item)
        {
            if (item is null)
                return null;

            // The URL is preferred; the path is returned only when the URL is null or blank, even
            // if the path is blank too.
            if (item is Models.Producto producto)
                return string.IsNullOrWhiteSpace(producto.ImagenUrl) ? producto.ImagenPath : producto.ImagenUrl;

            var tipo = item.GetType();
            // A nested Producto is resolved with the same URL-first rule; if it exists but is not
            // a Producto, the direct properties are tried.
            if (tipo.GetProperty("Producto")?.GetValue(item) is Models.Producto productoAnidado)
                return ResolverOrigenGrande(productoAnidado);
            if (tipo.GetProperty("ImagenUrl")?.GetValue(item) is string imagenUrl
                && !string.IsNullOrWhiteSpace(imagenUrl))
                return imagenUrl;
            // No blank check here, so an empty ImagenPath comes back as is and callers test it
            // with IsNullOrWhiteSpace.
            return tipo.GetProperty("ImagenPath")?.GetValue(item) as string;
        }

        /// <summary>
        /// Del contenido del boton (una Image suelta o un panel que la contiene)
        /// saca el ImageSource de la miniatura ya resuelta.
        /// </summary>
        private static ImageSource? ExtraerMiniatura(FrameworkElement contenido)
        {
            switch (contenido)
            {
                case Image directa:
                    return directa.Source;
                case Panel panel:
                    // Depth-first search: the first descendant Image with a non-null Source wins,
                    // whether or not it is the placeholder.
                    foreach (var hijo in panel.Children)
                    {
                        if (hijo is not FrameworkElement hijoFe)
                            continue;
                        var adentro = ExtraerMiniatura(hijoFe);
                        if (adentro is not null)
                            return adentro;
                    }
                    break;
            }
            return null;
        }
    }
}
