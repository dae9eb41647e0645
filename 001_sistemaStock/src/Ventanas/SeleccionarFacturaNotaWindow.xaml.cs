using System;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;

namespace sistemaStock.Ventanas;

/// <summary>
/// Ventana donde el usuario selecciona un comprobante emitido para pasarlo al flujo de
/// notas de crédito. Delega la carga y los filtros en
/// <see cref="SeleccionarFacturaNotaViewModel"/>; este code-behind solo decide cuándo abrir
/// <see cref="EmitirNotaWindow"/> con el comprobante elegido y cerrar la modal según el
/// resultado de la emisión.
/// </summary>
public partial class SeleccionarFacturaNotaWindow : Window
{
    private readonly SeleccionarFacturaNotaViewModel _viewModel;
    /// <summary>
    /// Re-entrancy guard so a resize caused by EnsureVisible does not start another constraint pass
    /// inside the current one.
    /// </summary>
    private bool _applyingWorkArea;
    /// <summary>
    /// Coalesces bursts of SizeChanged into one queued pass at Background priority.
    /// </summary>
    private bool _pendingWorkAreaUpdate;
    /// <summary>
    /// Set while the assistant is being prepared or shown, so a double click and Continuar cannot
    /// both open it.
    /// </summary>
    private bool _abriendoAsistente;

    /// <summary>
    /// Abre el selector sin prefiltro.
    /// </summary>
    public SeleccionarFacturaNotaWindow() : this(null)
    {
    }

    /// <summary>
    /// Abre el selector preseleccionando con un prefiltro.
    /// </summary>
    /// <param name="prefiltro">
    /// Factura a precargar cuando la nota se abre desde el detalle de una venta concreta.
    /// </param>
    public SeleccionarFacturaNotaWindow(SeleccionarFacturaNotaPrefiltro? prefiltro)
    {
        // The origin scope is active only while the window and view model are built, so anything
        // they capture sees the prefilter.
        using (DocumentOriginScope.Capture(prefiltro))
        {
        InitializeComponent();
        IDatabaseHelper db = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
        _viewModel = new SeleccionarFacturaNotaViewModel(db, prefiltro);
        DataContext = _viewModel;

        AppLog.Info(
            modulo: "Notas",
            accion: "AbrirSelectorFactura",
            descripcion: "Se abre el selector de facturas para notas.",
            resultado: "OK",
            extra: new Dictionary<string, string>
            {
                ["Prefiltro"] = prefiltro == null ? "No" : "Si"
            });

        // First constraint pass after rendering, when the ScrollViewer has measured its content;
        // it is deferred like a resize.
        ContentRendered += (_, _) => RequestWorkAreaUpdate(false);
        Loaded += OnWindowLoaded;
        }
    }

    /// <summary>
    /// Dispara la carga inicial de comprobantes y deja la ventana lista para que el usuario
    /// elija una factura sobre la cual pedir una nota.
    /// </summary>
    /// <param name="sender">
    /// Origen del evento <see cref="Window.Loaded"/>.
    /// </param>
    /// <param name="e">
    /// Argumentos del evento, sin uso directo.
    /// </param>
    /// <remarks>
    /// Se desengancha inmediatamente para que la carga inicial se ejecute una sola vez.
    /// </remarks>
    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Unhooked before awaiting so the initial load runs only once, even if Loaded fires again.
        Loaded -= OnWindowLoaded;
        await _viewModel.InitializeAsync();

        if (_viewModel.PrefiltroSinResultados)
        {
            CustomMessageBox.Show(
                "No encontramos la factura asociada en los comprobantes disponibles.",
                "Notas",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        // Immediate pass after the data loads, because the grid rows can change whether content
        // overflows.
        RequestWorkAreaUpdate(true);
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.HeightChanged || e.WidthChanged)
        {
            RequestWorkAreaUpdate();
        }
    }

    private void RequestWorkAreaUpdate(bool immediate = false)
    {
        if (immediate)
        {
            // An immediate pass supersedes any queued one; the flag is cleared so a later resize
            // can queue again.
            _pendingWorkAreaUpdate = false;
            ApplyWorkAreaConstraints();
            return;
        }

        if (_pendingWorkAreaUpdate)
        {
            return;
        }

        _pendingWorkAreaUpdate = true;
        _ = Dispatcher.BeginInvoke(new Action(ApplyWorkAreaConstraints), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ApplyWorkAreaConstraints()
    {
        if (_applyingWorkArea)
        {
            return;
        }

        // Cleared here too so a queued pass that runs also unblocks further requests.
        _pendingWorkAreaUpdate = false;
        _applyingWorkArea = true;

        try
        {
            WindowWorkAreaHelper.EnsureVisible(this, ShouldExpandToWorkAreaHeight());
        }
        finally
        {
            _applyingWorkArea = false;
        }
    }

    /// <summary>
    /// The window grows to the work-area height only when the content overflows; a scrollable
    /// height of 1 or less is treated as rounding and ignored.
    /// </summary>
    private bool ShouldExpandToWorkAreaHeight()
    {
        // This handler can fire before InitializeComponent has set the named element.
        if (ContentScrollViewer == null)
        {
            return false;
        }

        if (ContentScrollViewer.ScrollableHeight > 1)
        {
            return true;
        }

        return ContentScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible;
    }

    /// <summary>
    /// Atiende el botón <c>Continuar</c>.
    /// </summary>
    /// <param name="sender">
    /// Origen del evento, sin uso directo.
    /// </param>
    /// <param name="e">
    /// Argumentos del evento, sin uso directo.
    /// </param>
    private async void Continuar_Click(object sender, RoutedEventArgs e)
    {
        await AbrirAsistenteAsync();
    }

    /// <summary>
    /// Atiende el botón <c>Cancelar</c>.
    /// </summary>
    /// <param name="sender">
    /// Origen del evento, sin uso directo.
    /// </param>
    /// <param name="e">
    /// Argumentos del evento, sin uso directo.
    /// </param>
    /// <remarks>
    /// Cierra la modal con resultado <c>false</c> para que el padre pueda detectar la
    /// cancelación.
    /// </remarks>
    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        AppLog.Info(
            modulo: "Notas",
            accion: "CancelarSelectorFactura",
            descripcion: "El usuario cancelo la seleccion de factura.",
            resultado: "OK");
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Atajo de doble clic sobre una fila del grilla. Equivale a clickear el botón
    /// <c>Continuar</c> pero evita un clic extra cuando el usuario ya identificó el
    /// comprobante correcto.
    /// </summary>
    /// <param name="sender">
    /// Origen del evento, sin uso directo.
    /// </param>
    /// <param name="e">
    /// Argumentos del evento; se marca <see cref="System.Windows.RoutedEventArgs.Handled"/>
    /// para que no propague a otros controles del grilla.
    /// </param>
    private async void FacturasGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Same gate as the Continuar button binding, so a double click does nothing while
        // continuing is not allowed.
        if (!_viewModel.PuedeContinuar)
        {
            return;
        }

        // Marked handled only when the assistant is about to open, so blocked double clicks still
        // route normally.
        e.Handled = true;
        await AbrirAsistenteAsync();
    }

    /// <summary>
    /// Abre el asistente de notas con el comprobante seleccionado. No cierra esta modal de
    /// forma incondicional: solo aceptamos el selector cuando el asistente terminó y la
    /// nota se emitió; en cualquier cancelación el usuario vuelve a esta lista.
    /// </summary>
    /// <remarks>
    /// La guardia evita doble apertura cuando el usuario dispara el asistente desde un
    /// doble clic o desde el botón <c>Continuar</c> en simultáneo. Además resuelve la
    /// factura completa antes de abrir el asistente.
    /// </remarks>
    private async Task AbrirAsistenteAsync()
    {
        if (_abriendoAsistente)
        {
            return;
        }

        _abriendoAsistente = true;
        try
        {
            await AbrirAsistenteCoreAsync();
        }
        finally
        {
            // Reset in finally so an exception or early return does not leave the assistant
            // blocked for good.
            _abriendoAsistente = false;
        }
    }

    private async Task AbrirAsistenteCoreAsync()
    {
        // Reapplies the document origin taken by the view model, so code that runs while the note
        // is prepared and issued sees the same origin as the selector.
        using (DocumentOriginScope.Use(_viewModel.OriginReference))
        {
            FacturaNotaListadoItem? comprobante = _viewModel.FacturaSeleccionada;
            // Continuar can be reached without a selected row, so the missing selection is
            // reported instead of opening the assistant.
            if (comprobante == null)
            {
                AppLog.Advertencia("Notas", "SeleccionFactura", "No se selecciono una factura.", "FALLA");
                CustomMessageBox.Show("Seleccioná una factura para continuar.", "Notas", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                FacturaAfip? facturaCompleta = await _viewModel.ObtenerFacturaCompletaAsync(comprobante);
                if (facturaCompleta == null)
                {
                    AppLog.Advertencia(
                        modulo: "Notas",
                        accion: "SeleccionFactura",
                        descripcion: "No se encontro la factura completa.",
                        resultado: "FALLA",
                        extra: new Dictionary<string, string> { ["VentaId"] = comprobante.VentaId.ToString(CultureInfo.InvariantCulture) });
                    CustomMessageBox.Show("No se encontró la información completa del comprobante seleccionado.", "Notas", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The assistant gets the full invoice plus the row's sale id and fiscal flag,
                // which are not taken from the full invoice.
                EmitirNotaWindow asistente = new(comprobante.VentaId, facturaCompleta, comprobante.EsFiscal);
                asistente.Owner = this;

                AppLog.Info(
                    modulo: "Notas",
                    accion: "AbrirAsistenteNota",
                    descripcion: "Se abre el asistente de notas desde el selector.",
                    resultado: "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["VentaId"] = comprobante.VentaId.ToString(CultureInfo.InvariantCulture),
                        ["EsFiscal"] = comprobante.EsFiscal ? "Si" : "No"
                    });

                bool? notaEmitida = asistente.ShowDialog();
                // Only an explicit true closes the selector; false or null from the assistant
                // returns the user to this list.
                if (notaEmitida == true)
                {
                    AppLog.Info(
                        modulo: "Notas",
                        accion: "AsistenteNota",
                        descripcion: "La nota se emitio correctamente desde el selector.",
                        resultado: "OK",
                        extra: new Dictionary<string, string>
                        {
                            ["VentaId"] = comprobante.VentaId.ToString(CultureInfo.InvariantCulture)
                        });
                    // Closing with a result only works while the window is modal; when it is not,
                    // the failure is logged as a warning and the window is not treated as
                    // accepted.
                    if (!DialogWindowHelper.CerrarConResultado(this, true))
                    {
                        AppLog.Advertencia(
                            modulo: "Notas",
                            accion: "CerrarSelectorFactura",
                            descripcion: "El selector ya no era modal al terminar la nota; se cerró sin resultado.",
                            resultado: "OK",
                            extra: new Dictionary<string, string>
                            {
                                ["VentaId"] = comprobante.VentaId.ToString(CultureInfo.InvariantCulture),
                                ["IsLoaded"] = IsLoaded ? "Si" : "No",
                                ["IsVisible"] = IsVisible ? "Si" : "No"
                            });
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch reports preparation and issue errors to the user and keeps the
                // selector open, so another invoice can be picked.
                AppLog.Error(
                    modulo: "Notas",
                    accion: "AbrirAsistenteNota",
                    descripcion: "Error al preparar la nota desde el selector.",
                    ex: ex,
                    resultado: "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["VentaId"] = comprobante?.VentaId.ToString(CultureInfo.InvariantCulture)
                    });
                CustomMessageBox.Show($"Ocurrió un error al preparar la nota: {ex.Message}", "Notas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
