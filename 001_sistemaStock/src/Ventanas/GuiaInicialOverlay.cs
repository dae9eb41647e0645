/*
 * Three WPF windows and controls. The first is an overlay that dims its whole surface except a
 * rounded hole around a target control. It draws a ring around that hole, places a card of text
 * through GuiaInicialPolicy.UbicarTarjeta, and repeats that layout on a 200 ms timer while
 * visible. It reports button clicks and Escape as events and leaves the step logic to the
 * listener. The second is a print dialog whose properties reflect its checkboxes and copy radios.
 * The third is an image preview that loads an http(s) URL or a local file and falls back to a
 * given image or a shared placeholder.
 */
namespace sistemaStock.Ventanas
{
    #pragma warning disable 1591

    /// <summary>
    /// Overlay interactivo para la guía inicial: atenúa la pantalla, resalta
    /// un control y muestra una tarjeta con el paso o consejo actual.
    /// </summary>
    public partial class GuiaInicialOverlay : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Margin added on each side of the target before the hole is cut; a 100x30 button gives a
        /// 112x42 hole.
        /// </summary>
        private const double Holgura = 6d;
        /// <summary>
        /// Runs only while the overlay is visible, because IsVisibleChanged starts and stops it.
        /// This lets the hole follow a target that moves without raising SizeChanged on the
        /// overlay.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _seguimiento;
        /// <summary>
        /// The highlighted control, or null for no hole. Mostrar sets it, Ocultar clears it, and
        /// every call to ActualizarPosiciones reads it.
        /// </summary>
        private System.Windows.FrameworkElement _objetivo;

        /// <summary>
        /// The overlay never advances steps itself; it only raises these events, so the listener
        /// decides what each button means in the current mode.
        /// </summary>
        public event System.EventHandler PrimarioPulsado;
        public event System.EventHandler SecundarioPulsado;
        public event System.EventHandler SalirPulsado;

        public GuiaInicialOverlay()
        {
            InitializeComponent();

            _seguimiento = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Render)
            {
                Interval = System.TimeSpan.FromMilliseconds(200),
            };
            _seguimiento.Tick += (_, _) => ActualizarPosiciones();

            // A resize changes both the dim frame and the clamp rectangle, so the layout is redone
            // at once instead of waiting up to 200 ms for the next tick.
            SizeChanged += (_, _) => ActualizarPosiciones();
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible) _seguimiento.Start();
                else _seguimiento.Stop();
            };

            // PreviewKeyDown tunnels, so Escape reaches this handler before the focused button
            // sees it.
            PreviewKeyDown += Overlay_PreviewKeyDown;
        }

        /// <summary>Primera pregunta: aceptar o negarse al aviso.</summary>
        internal void MostrarEntrada()
        {
            // With the counter and exit button hidden, Escape in this mode falls through to the
            // secondary button.
            Contador.Visibility = System.Windows.Visibility.Collapsed;
            BtnSalir.Visibility = System.Windows.Visibility.Collapsed;
            Titulo.Text = "¿Te muestro lo básico?";
            Texto.Text = "En un minuto te muestro dónde cargar tus productos, cómo vender y dónde pedir ayuda.";
            Configurar(BtnSecundario, "Prefiero mirar solo");
            Configurar(BtnPrimario, "Mostrame");
            Mostrar(null);
        }

        /// <summary>
        /// Muestra un consejo puntual, opcionalmente resaltando un control.
        /// </summary>
        internal void MostrarConsejo(Helpers.GuiaConsejo consejo,
            System.Windows.FrameworkElement objetivo)
        {
            Contador.Visibility = System.Windows.Visibility.Collapsed;
            BtnSalir.Visibility = System.Windows.Visibility.Collapsed;
            Titulo.Text = consejo.Titulo;
            Texto.Text = consejo.Texto;
            // Null text collapses the secondary button; with exit also hidden, Escape raises
            // PrimarioPulsado.
            Configurar(BtnSecundario, null);
            Configurar(BtnPrimario, "Entendido");
            Mostrar(objetivo);
        }

        /// <summary>
        /// Muestra el mensaje de apertura del paso, sin control resaltado y
        /// con el botón Siguiente bloqueado.
        /// </summary>
        internal void MostrarAbriendo(Helpers.GuiaPaso paso, int indice, int total)
        {
            MostrarCabecera(indice, total);
            Titulo.Text = paso.Titulo;
            Texto.Text = paso.Abriendo;
            // Indices are zero-based, so Back appears from the second step onward.
            Configurar(BtnSecundario, indice > 0 ? "Atrás" : null);
            Configurar(BtnPrimario, "Siguiente");
            // Disabled after Configurar, so Mostrar's focus falls on BtnSalir; a later MostrarPaso
            // re-enables the button through Configurar.
            BtnPrimario.IsEnabled = false;
            Mostrar(objetivo: null);
        }

        /// <summary>
        /// With total 5, index 4 labels the primary button "Terminar" and indices 0 to 3 label it
        /// "Siguiente".
        /// </summary>
        internal void MostrarPaso(Helpers.GuiaPaso paso, int indice, int total,
            System.Windows.FrameworkElement objetivo)
        {
            MostrarCabecera(indice, total);
            Titulo.Text = paso.Titulo;
            Texto.Text = paso.Texto;
            Configurar(BtnSecundario, indice > 0 ? "Atrás" : null);
            Configurar(BtnPrimario, indice == total - 1 ? "Terminar" : "Siguiente");
            Mostrar(objetivo);
        }

        private void MostrarCabecera(int indice, int total)
        {
            Contador.Visibility = System.Windows.Visibility.Visible;
            // Converts the zero-based index for display: index 0 of 4 shows "Paso 1 de 4".
            Contador.Text = $"Paso {indice + 1} de {total}";
            BtnSalir.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Null text collapses the button. Re-enabling it every time stops a disabled state left by
        /// MostrarAbriendo from carrying into the next mode.
        /// </summary>
        private static void Configurar(System.Windows.Controls.Button boton, string texto)
        {
            boton.Content = texto;
            boton.Visibility = texto == null
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
            boton.IsEnabled = true;
        }

        private void Mostrar(System.Windows.FrameworkElement objetivo)
        {
            // The target is stored before layout so the positioning below uses it. UpdateLayout
            // supplies ActualWidth and ActualHeight on the first show; otherwise the size guard in
            // ActualizarPosiciones would skip it.
            _objetivo = objetivo;
            Visibility = System.Windows.Visibility.Visible;
            UpdateLayout();
            ActualizarPosiciones();

            // Tras el layout se recoloca y se da foco al botón que corresponda.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                ActualizarPosiciones();
                var foco = BtnPrimario.IsEnabled ? BtnPrimario
                    : BtnSalir.Visibility == System.Windows.Visibility.Visible ? BtnSalir
                    : BtnSecundario;
                foco.Focus();
                System.Windows.Input.Keyboard.Focus(foco);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        internal void Ocultar()
        {
            _objetivo = null;
            // Collapsing fires IsVisibleChanged, which stops the tracking timer.
            Visibility = System.Windows.Visibility.Collapsed;
        }

        private void ActualizarPosiciones()
        {
            // Skips work while hidden or unmeasured, so timer ticks or resizes after collapse do
            // nothing.
            if (!IsVisible || ActualWidth <= 0 || ActualHeight <= 0) return;
            var alWea = new System.Windows.Rect(0, 0, ActualWidth, ActualHeight);
            var hueco = RectanguloDelObjetivo();

            // Atenúa todo menos el hueco.
            System.Windows.Media.Geometry marco =
                new System.Windows.Media.RectangleGeometry(alWea);
            // Exclude subtracts a rectangle with 10-unit corner radii from the full frame, leaving
            // the target undimmed; an empty hole dims everything.
            Dim.Data = hueco.IsEmpty
                ? marco
                : new System.Windows.Media.CombinedGeometry(
                    System.Windows.Media.GeometryCombineMode.Exclude,
                    marco,
                    new System.Windows.Media.RectangleGeometry(hueco, 10, 10));

            if (hueco.IsEmpty)
            {
                Ring.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                Ring.Visibility = System.Windows.Visibility.Visible;
                // The ring's top-left margin and size equal the hole, so it outlines the hole
                // exactly.
                Ring.Margin = new System.Windows.Thickness(hueco.Left, hueco.Top, 0, 0);
                Ring.Width = hueco.Width;
                Ring.Height = hueco.Height;
            }

            // Medición sobre el ancho real de la tarjeta.
            Card.Measure(new System.Windows.Size(Card.Width, double.PositiveInfinity));
            var tamCarta = new System.Windows.Size(Card.Width, Card.DesiredSize.Height);
            // Receives the hole (possibly empty), the overlay size and the card size; the returned
            // point becomes the card's Canvas Left and Top.
            var punto = Helpers.GuiaInicialPolicy.UbicarTarjeta(hueco, alWea.Size, tamCarta);
            System.Windows.Controls.Canvas.SetLeft(Card, punto.X);
            System.Windows.Controls.Canvas.SetTop(Card, punto.Y);
        }

        /// <summary>
        /// Rectángulo del objetivo en coordenadas del recubrimiento, inflado y
        /// acotado a su área visible. Vacío si no hay objetivo o no tiene
        /// tamaño.
        /// </summary>
        private System.Windows.Rect RectanguloDelObjetivo()
        {
            // Copied once so every check below and the transform use the same reference.
            var objetivo = _objetivo;
            if (objetivo == null || !objetivo.IsVisible
                || objetivo.ActualWidth <= 0 || objetivo.ActualHeight <= 0)
                return System.Windows.Rect.Empty;
            try
            {
                // Rectángulo de render transformado a coordenadas del recubrimiento.
                var bruto = objetivo.TransformToVisual(this).TransformBounds(
                    new System.Windows.Rect(objetivo.RenderSize));
                bruto.Inflate(Holgura, Holgura);
                // Clamps to the overlay. A target at x = -50 and 40 wide inflates to -56..-4,
                // misses the overlay and becomes Empty, so no hole or ring is drawn.
                bruto.Intersect(new System.Windows.Rect(0, 0, ActualWidth, ActualHeight));
                return bruto;
            }
            catch (System.InvalidOperationException)
            {
                // Sin relación válida con el recubrimiento: se degrada a
                // pantalla completa.
                return System.Windows.Rect.Empty;
            }
        }

        private void Overlay_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape maps to the exit action that is visible: exit in step modes, secondary on
            // entry, primary for tips. Marking it handled stops further routing.
            if (e.Key != System.Windows.Input.Key.Escape) return;
            e.Handled = true;
            if (BtnSalir.Visibility == System.Windows.Visibility.Visible)
                SalirPulsado?.Invoke(this, System.EventArgs.Empty);
            else if (BtnSecundario.Visibility == System.Windows.Visibility.Visible)
                SecundarioPulsado?.Invoke(this, System.EventArgs.Empty);
            else
                PrimarioPulsado?.Invoke(this, System.EventArgs.Empty);
        }

        private void BtnPrimario_Click(object sender, System.Windows.RoutedEventArgs e)
            => PrimarioPulsado?.Invoke(this, System.EventArgs.Empty);

        private void BtnSecundario_Click(object sender, System.Windows.RoutedEventArgs e)
            => SecundarioPulsado?.Invoke(this, System.EventArgs.Empty);

        private void BtnSalir_Click(object sender, System.Windows.RoutedEventArgs e)
            => SalirPulsado?.Invoke(this, System.EventArgs.Empty);
    }


    public partial class HistorialPrintOptionsWindow : System.Windows.Window
    {
        /// <summary>
        /// Kept so ActualizarVisibilidadCopias can reapply it whenever ChkCompra toggles.
        /// </summary>
        private bool _mostrarOpcionesCopias;
        public int CantCopias { get; private set; } = 1;
        /// <summary>
        /// With the panel hidden, the purchase ticket counts as printed regardless of the checkbox.
        /// </summary>
        public bool ImprimirCompra => OpcionesTicketsPanel.Visibility == System.Windows.Visibility.Visible
            ? ChkCompra.IsChecked == true : true;
        /// <summary>
        /// True only when both the panel and the checkbox are visible and the box is checked.
        /// </summary>
        public bool ImprimirCambio => OpcionesTicketsPanel.Visibility == System.Windows.Visibility.Visible
            && ChkCambio.Visibility == System.Windows.Visibility.Visible
            && ChkCambio.IsChecked == true;

        public HistorialPrintOptionsWindow()
        {
            InitializeComponent();
        }

        public void Configurar(bool mostrarOpcionesCambio, bool mostrarOpcionesCopias)
        {
            OpcionesTicketsPanel.Visibility = mostrarOpcionesCambio
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            ChkCambio.Visibility = mostrarOpcionesCambio
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;

            // Both branches check ChkCompra; they differ only in whether the exchange ticket
            // starts checked.
            if (mostrarOpcionesCambio)
            {
                ChkCompra.IsChecked = true;
                ChkCambio.IsChecked = true;
            }
            else
            {
                ChkCompra.IsChecked = true;
                ChkCambio.IsChecked = false;
            }

            _mostrarOpcionesCopias = mostrarOpcionesCopias;
            // Checking RbOriginal may raise Copias_Checked and set CantCopias from its Tag. This
            // reset covers a null radio or a Tag that does not parse.
            CantCopias = 1;
            if (RbOriginal != null)
                RbOriginal.IsChecked = true;
            // Must follow the assignment of _mostrarOpcionesCopias, which it reads.
            ActualizarVisibilidadCopias();

            if (_mostrarOpcionesCopias && mostrarOpcionesCambio)
            {
                TxtDescripcion.Text = "Seleccione las opciones de impresión deseadas";
            }
            else if (_mostrarOpcionesCopias)
            {
                TxtDescripcion.Text = "Seleccione cuántas copias desea generar";
            }
            else
            {
                TxtDescripcion.Text = "Seleccione qué documentos desea imprimir";
            }
        }

        private void ActualizarVisibilidadCopias()
        {
            if (CopiasPanel == null)
                return;

            // Sólo se muestra copias si se debe y (se desactiva para indumentaria a menos que se imprima ticket de compra)
            bool mostrarCopias = _mostrarOpcionesCopias;
            // In this mode the copies panel tracks ChkCompra, so unchecking the purchase ticket
            // hides it.
            if (mostrarCopias && Settings.Default.ModoIndumentaria)
            {
                // En modo indumentaria sólo habilitamos si se imprime la compra (no el cambio)
                mostrarCopias = ChkCompra?.IsChecked == true;
            }

            CopiasPanel.Visibility = mostrarCopias ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void Copias_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.RadioButton rb)
            {
                if (int.TryParse(rb.Tag?.ToString(), out int val))
                {
                    // Clamps to 1..3: Tag "5" gives 3 and "0" gives 1; a non-numeric Tag leaves
                    // CantCopias unchanged.
                    if (val < 1) val = 1;
                    if (val > 3) val = 3;
                    CantCopias = val;
                }
            }
        }

        private void ChkCompra_CheckedChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Any exception from the visibility update is swallowed, so toggling the checkbox
                // never breaks the dialog.
                ActualizarVisibilidadCopias();
            }
            catch (System.Exception)
            {
            }
        }

        private void Aceptar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // In a dialog opened with ShowDialog, this closes the window and returns true, after
            // which the properties above hold the choices.
            DialogResult = true;
        }
    }


    /// <summary>
    /// Ventana de vista previa de una imagen local o remota.
    /// </summary>
    public partial class ImagePreviewWindow : System.Windows.Window
    {
        /// <summary>
        /// Built once for the class from AssetPathHelper.PlaceholderUri and shared by every
        /// preview.
        /// </summary>
        private static readonly System.Windows.Media.Imaging.BitmapImage Placeholder =
            new System.Windows.Media.Imaging.BitmapImage(new System.Uri(PlaceholderUri));

        private static string PlaceholderUri => sistemaStock.Helpers.AssetPathHelper.PlaceholderUri;

        public ImagePreviewWindow(string imagePath) : this(imagePath, null)
        {
        }

        public ImagePreviewWindow(string imagePath, System.Windows.Media.ImageSource fallback)
        {
            InitializeComponent();
            // async void, so the constructor returns before the image arrives; all load failures
            // are caught inside and end in the fallback.
            LoadImageAsync(imagePath, fallback);
        }

        private async void LoadImageAsync(string source, System.Windows.Media.ImageSource fallback)
        {
            // Used for empty input, a null remote result, a missing file, a null bitmap and any
            // exception.
            var respaldo = fallback ?? Placeholder;
            if (string.IsNullOrWhiteSpace(source))
            {
                imgPreview.Source = respaldo;
                return;
            }

            try
            {
                // Only absolute http or https URIs load remotely; other absolute URIs and relative
                // strings are treated as file paths.
                if (System.Uri.TryCreate(source, System.UriKind.Absolute, out var uri) &&
                    (uri.Scheme.Equals("http", System.StringComparison.OrdinalIgnoreCase) ||
                     uri.Scheme.Equals("https", System.StringComparison.OrdinalIgnoreCase)))
                {
                    var remoto = await sistemaStock.Helpers.ImageHelper.LoadImageFromUrlAsync(source);
                    imgPreview.Source = remoto ?? respaldo;
                    return;
                }

                var ruta = source;
                if (!System.IO.File.Exists(ruta))
                {
                    // A missing file retries the same name with a .webp extension, for example
                    // foto.jpg becomes foto.webp.
                    var alternativa = System.IO.Path.ChangeExtension(ruta, ".webp");
                    if (System.IO.File.Exists(alternativa))
                        ruta = alternativa;
                }

                // A null result from LoadBitmapImage also falls back.
                imgPreview.Source = System.IO.File.Exists(ruta)
                    ? sistemaStock.Helpers.ImageHelper.LoadBitmapImage(ruta) ?? respaldo
                    : respaldo;
            }
            catch
            {
                // Covers the awaited download and the file access alike, so the window always
                // shows some image.
                imgPreview.Source = respaldo;
            }
        }
    }
}
