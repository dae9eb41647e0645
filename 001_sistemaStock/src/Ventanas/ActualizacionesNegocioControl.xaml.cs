using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas;

/// <summary>
/// "Actualizaciones del negocio": el panel donde el dueño decide cómo se actualizan las PC.
///
/// Esta pantalla MUESTRA la política, el estado y la lista de PCs, y guarda los cambios de ajustes
/// a través de ActualizacionesNegocioStore.
/// </summary>
public partial class ActualizacionesNegocioControl : UserControl
{
    private readonly IDatabaseHelper? _db;

    /// <summary>
    /// Filtro de re-entrada: <see cref="MostrarPolitica"/> lo sube mientras pinta los controles, para
    /// que esos cambios no se tomen como cambios de la persona.
    /// </summary>
    private bool _cargando;

    /// <summary>Evita dos guardados al mismo tiempo si la persona da dos clics seguidos.</summary>
    private bool _guardando;

    /// <summary>Política con la que se pinta la pantalla. Arranca con la que ya conoce la app.</summary>
    private ActualizacionesNegocioPolitica _politica = ActualizacionesNegocioStore.Actual;

    public ActualizacionesNegocioControl()
    {
        InitializeComponent();
        // When there is no service provider, _db stays null. Saves then do nothing and the
        // computer section stays hidden.
        _db = App.ServiceProvider?.GetService<IDatabaseHelper>();
    }

    /// <summary>
    /// Solo para pruebas: recibe la base directamente, sin pasar por el contenedor de servicios, y
    /// desengancha el evento <c>Loaded</c>.
    /// </summary>
    internal ActualizacionesNegocioControl(IDatabaseHelper db)
    {
        InitializeComponent();
        // Unhooking Loaded lets tests paint the screen through MostrarAsync without the
        // environment read that RefrescarAsync would do.
        Loaded -= Control_Loaded;
        _db = db;
    }

    /// <summary>
    /// Pinta la pantalla con la política indicada.
    /// </summary>
    internal async Task MostrarAsync(ActualizacionesNegocioPolitica politica)
    {
        _politica = politica;
        MostrarPolitica();
        MostrarEstado();
        await MostrarPcsAsync();
    }

    /// <summary>
    /// RefrescarAsync catches every exception, so this async void handler never lets an error reach
    /// the dispatcher.
    /// </summary>
    private async void Control_Loaded(object sender, RoutedEventArgs e)
    {
        await RefrescarAsync();
    }

    /// <summary>
    /// Vuelve a leer la política del ambiente y refresca lo que ya estaba a la vista.
    ///
    /// <b>No</b> revisa si hay versión nueva: solo <i>muestra</i> el resultado recordado con
    /// <c>MostrarEstado()</c>.
    /// </summary>
    private async Task RefrescarAsync()
    {
        try
        {
            var lectura = await ActualizacionesNegocioStore.LeerAmbienteAsync(
                _db,
                ActualizacionesNegocioStore.EsperaCorta);
            await MostrarAsync(lectura.Politica);
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Actualizaciones", "PantallaRefrescarFalla",
                "No se pudo refrescar la pantalla de actualizaciones del negocio.",
                "FALLA", null, null, null, null,
                new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
        }
    }

    private void MostrarPolitica()
    {
        // The flag goes up before any control is touched and drops in finally, so a failure while
        // painting cannot leave the handlers muted.
        _cargando = true;
        try
        {
            var ahora = DateTime.UtcNow;
            // Whether the screen is paused depends only on PausaEfectivaHastaUtc for the current
            // time. When it returns null, the pause buttons are shown instead of the resume panel.
            var hasta = ActualizacionesNegocioPolicy.PausaEfectivaHastaUtc(_politica, ahora);
            var enPausa = hasta != null;

            PanelPausar.Visibility = enPausa ? Visibility.Collapsed : Visibility.Visible;
            PanelEnPausa.Visibility = enPausa ? Visibility.Visible : Visibility.Collapsed;
            TxtEnPausa.Text = enPausa
                ? "En pausa hasta el " + ActualizacionesNegocioPolicy.FormatearFecha(hasta!.Value)
                : string.Empty;

            RbTodos.IsChecked = _politica.QuienInstala == ActualizacionesQuienInstala.Todos;
            RbAdministradores.IsChecked = _politica.QuienInstala == ActualizacionesQuienInstala.Administradores;

            // Selecciono por el Tag en vez de asumir el índice: así sigue andando si se
            // agrega o se saca una opción del combo.
            CmbFrecuencia.SelectedItem = CmbFrecuencia.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(
                    item.Tag as string,
                    _politica.FrecuenciaMinutos.ToString(CultureInfo.InvariantCulture),
                    StringComparison.Ordinal));

            // Disabling the controls only affects the view. CambiarAsync still checks permission
            // before it writes.
            var puede = PuedeCambiarAjustes;
            PanelPausar.IsEnabled = puede;
            BtnReanudar.IsEnabled = puede;
            RbTodos.IsEnabled = puede;
            RbAdministradores.IsEnabled = puede;
            CmbFrecuencia.IsEnabled = puede;

            TxtSoloLectura.Text = ActualizacionesNegocioPolicy.TextoSoloLectura(App.CurrentUser?.Role);
            TxtSoloLectura.Visibility = puede ? Visibility.Collapsed : Visibility.Visible;
        }
        finally
        {
            _cargando = false;
        }
    }

    private static bool PuedeCambiarAjustes => ActualizacionesNegocioStore.UsuarioActualPuedeCambiarAjustes;

    /// <summary>
    /// Versión instalada, última búsqueda y si hay algo listo. Todo sale de lo ya recordado,
    /// <b>sin</b> ir a la red.
    /// </summary>
    private void MostrarEstado()
    {
        // Everything here comes from values already remembered in the app, so painting the screen
        // never waits on the network.
        TxtVersion.Text = "Versión instalada: " + UpdateChecker.GetCurrentVersion();
        var ultima = ActualizacionesNegocioStore.UltimaBusquedaUtc;
        TxtUltimaBusqueda.Text = ultima == null
            ? "Última búsqueda: todavía no se buscó desde que abriste PRIRATO."
            : $"Última búsqueda: {ultima.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)}";

        var lista = UpdateChecker.GetPreparedUpdateInfo();
        TxtActualizacionLista.Text = lista == null
            ? "Actualización lista para instalar: no."
            : $"Actualización lista para instalar: sí, la versión {lista.LatestVersion}.";
    }

    /// <summary>
    /// Lee qué versión tiene cada PC del negocio y la pinta en la lista, con el nombre que arma
    /// ActualizacionesNegocioPolicy a partir de la máquina y su sucursal.
    ///
    /// Solo funciona en el modo PC en red (MySQL); en otro motor la sección queda oculta.
    /// Si la consulta falla, avisa en lugar de mostrar la sección vacía como si no hubiera PCs.
    /// </summary>
    private async Task MostrarPcsAsync()
    {
        // The list is only read with the MySql engine, compared case-insensitively. Without a
        // database the section is hidden as well.
        var disponible = string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase);
        SeccionPcs.Visibility = disponible && _db != null ? Visibility.Visible : Visibility.Collapsed;
        if (!disponible || _db == null) return;

        try
        {
            var pcs = await _db.GetDeviceVersionsAsync();
            // Computers with no LastSeen sort as DateTime.MinValue, so they go last, and their row
            // shows "—".
            ListaPcs.ItemsSource = pcs
                .OrderByDescending(d => d.LastSeen ?? DateTime.MinValue)
                .Select(d => new PcFila(
                    ActualizacionesNegocioPolicy.NombrePc(d.DeviceName, d.SucursalNombre, d.SucursalesActivas),
                    d.Version,
                    d.LastSeen?.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) ?? "—"))
                .ToList();

            // The text is set on every success because a previous failure may have left the error
            // message here.
            TxtPcsVacio.Text = "Todavía no hay PC registradas.";
            TxtPcsVacio.Visibility = pcs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Clearing the rows keeps an older list from appearing beside the error message.
            // Cancellation is not caught and goes up to the caller.
            ListaPcs.ItemsSource = null;
            TxtPcsVacio.Text = "No pudimos leer la lista de PC ahora. Probá de nuevo en un rato.";
            TxtPcsVacio.Visibility = Visibility.Visible;
            AppLog.Advertencia("Actualizaciones", "PantallaListaPcFalla",
                "No se pudo leer la lista de PC del negocio.",
                "FALLA", null, null, null, null,
                new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
        }
    }

    // -------------------------------------------------------------------------
    // Cambios de los ajustes
    // -------------------------------------------------------------------------

    /// <summary>
    /// Aplica un cambio a la política y lo guarda.
    ///
    /// Si el usuario no tiene permiso de ajustes no guarda nada —así, si el botón alguna vez queda
    /// activado, de todos modos no escribe—.
    ///
    /// Si el cambio queda idéntico, no escribe y no anota: abrir la pestaña no es un cambio.
    /// </summary>
    private async Task CambiarAsync(Func<ActualizacionesNegocioPolitica, ActualizacionesNegocioPolitica> cambio, string que)
    {
        // MostrarPolitica sets IsChecked and SelectedItem, which raise Checked and
        // SelectionChanged, so _cargando keeps that repaint from being saved as a user change. The
        // handlers are async void and can overlap, so _guardando lets only one save run at a time.
        // Without a database nothing can be written.
        if (_cargando || _guardando || _db == null) return;
        if (!PuedeCambiarAjustes) return;

        _guardando = true;
        try
        {
            var anterior = _politica;
            var nueva = cambio(anterior);
            // Records compare by value, so a change that leaves every field equal skips both the
            // write and the log entry.
            if (nueva != anterior)
            {
                await ActualizacionesNegocioStore.GuardarAsync(
                    _db,
                    nueva,
                    anterior,
                    App.CurrentUser?.Username);

                _politica = nueva;
                AppLog.Info("Actualizaciones", "PoliticaNegocioGuardada",
                    "Se cambió la política de actualizaciones del negocio: " + que + ".",
                    "OK");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Advertencia("Actualizaciones", "PoliticaNegocioGuardarFalla",
                "No se pudo guardar la política de actualizaciones del negocio (" + que + ").",
                "FALLA", null, null, null, null,
                new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
            CustomMessageBox.ShowInfo(
                "No pudimos guardar el cambio. Revisá la conexión e intentá de nuevo.",
                "Actualizaciones");
        }
        finally
        {
            _guardando = false;
        }

        // This runs even after a failed save, so the controls are repainted from the stored policy
        // and no longer show a choice that was not saved.
        await RefrescarAsync();
    }

    /// <summary>Los botones de pausa traen en el Tag la cantidad de días.</summary>
    private async void BtnPausar_Click(object sender, RoutedEventArgs e)
    {
        // NumberStyles.None rejects signs, spaces and separators, so a malformed Tag leaves the
        // policy unchanged. The "Indefinida" button passes 0 days, and CalcularPausaHastaUtc
        // decides what that means.
        if (((sender as FrameworkElement)?.Tag as string) is not { } tag
            || !int.TryParse(tag, NumberStyles.None, CultureInfo.InvariantCulture, out var dias))
            return;

        await CambiarAsync(
            p => p with
            {
                PausaDesdeUtc = DateTime.UtcNow,
                PausaHastaUtc = ActualizacionesNegocioPolicy.CalcularPausaHastaUtc(dias, DateTime.UtcNow)
            },
            $"pausa de {dias} días");
    }

    private async void BtnReanudar_Click(object sender, RoutedEventArgs e)
    {
        await CambiarAsync(
            p => p with { PausaHastaUtc = null, PausaDesdeUtc = null },
            "reanudar");
    }

    /// <summary>
    /// El RadioButton elegido trae en el Tag quién puede instalar.
    /// </summary>
    private async void QuienInstala_Checked(object sender, RoutedEventArgs e)
    {
        // Checked fires only on the button being checked, not on the one losing its check, so one
        // click gives one save.
        if (_cargando || sender is not RadioButton { Tag: string tag }) return;

        var quien = ActualizacionesNegocioPolicy.ParsearQuienInstala(tag);
        await CambiarAsync(
            p => p with { QuienInstala = quien },
            "quién instala: " + tag);
    }

    private async void CmbFrecuencia_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Once MostrarPolitica has finished, a null selection reaches this line and is ignored
        // here.
        if (_cargando || CmbFrecuencia.SelectedItem is not ComboBoxItem { Tag: string tag }) return;

        var minutos = ActualizacionesNegocioPolicy.NormalizarFrecuencia(tag);
        await CambiarAsync(
            p => p with { FrecuenciaMinutos = minutos },
            $"frecuencia de búsqueda: {minutos} minutos");
    }

    /// <summary>
    /// Hace una búsqueda manual de versión nueva y después refresca la pantalla para que se vea
    /// la última búsqueda.
    /// </summary>
    private async void BtnBuscarAhora_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops a second manual search while one is running. The finally
        // turns it back on even if the search throws.
        BtnBuscarAhora.IsEnabled = false;
        try
        {
            AppLog.Info("Actualizaciones", "BuscarAhoraNegocio",
                "El usuario inició una búsqueda manual de actualizaciones desde Ajustes.");

            await UpdateChecker.PromptIfUpdateAvailableManualAsync(Window.GetWindow(this));

            (Window.GetWindow(this) as MainWindow)?.RefrescarChipActualizacion();
        }
        finally
        {
            BtnBuscarAhora.IsEnabled = true;
        }

        // This is reached only when the search completes without an exception, so the last-search
        // time it shows is the new one.
        await RefrescarAsync();
    }

    private sealed record PcFila(string Nombre, string Version, string UltimaVez);
}
