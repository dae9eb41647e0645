/*
 * Runs a WPF wizard with five panels that sets this PC up either as the main PC hosting the shared
 * MySQL data or as a client that joins one. Inspection, network scans, connection tests and setup
 * are delegated to the injected IMySqlLanWizardHost. Control passes through ShowStep, which
 * switches panels and button labels, and BtnNext_Click, which sends the current _step to its async
 * continuation; the server and client continuations only advance when their checks pass. Results
 * are kept in fields for later steps: _local must be loaded on the role step, and the server or
 * client step must fill its data before the summary. SetBusy gates the buttons during host calls,
 * and after a run a pending credential confirmation blocks closing and restarting.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas;

/// <summary>
/// Asistente para elegir la base de datos compartida de una red de varias PC: una se convierte en
/// la PC principal con MySQL/MariaDB y las demás se conectan a sus datos.
/// </summary>
internal partial class MySqlLanWizardWindow : Window
{
    /// <summary>
    /// Panel indices held in _step. The server and client panels are alternatives for the same
    /// second step, and ShowStep shows both as "Paso 2 de 4".
    /// </summary>
    private const int StepRoleIndex = 0;
    private const int StepServerIndex = 1;
    private const int StepClientIndex = 2;
    private const int StepSummaryIndex = 3;
    private const int StepDoneIndex = 4;

    /// <summary>
    /// Icon names stored in StepView rows. The requirement list uses done or failed, and
    /// ShowProgress and FinishSteps move run steps from running to done or failed.
    /// </summary>
    private const string IconDone = "CheckCircleOutline";
    private const string IconRunning = "ProgressClock";
    private const string IconFailed = "AlertCircleOutline";
    private const string IconInfo = "InformationOutline";

    private readonly IMySqlLanWizardHost _host;
    private readonly List<StepView> _steps = new();
    /// <summary>
    /// Shared by the initial scan and the search button. It is cancelled when the window closes,
    /// which stops a scan that is still running.
    /// </summary>
    private readonly CancellationTokenSource _scanCts = new();

    /// <summary>
    /// Holds the last scan result. It starts empty and is set empty again when a scan fails, so
    /// ShowFoundServers and ServerNameFor can always enumerate it.
    /// </summary>
    private IReadOnlyList<LanServer> _foundServers = System.Array.Empty<LanServer>();
    /// <summary>
    /// Host data cached by the steps: requirements by EnterServerStep, the reuse check by
    /// ContinueServerAsync, the local summary by LoadLocalAsync, the tested connection by
    /// ContinueClientAsync, and the chosen server by ShowFoundServers or its radio buttons.
    /// </summary>
    private LanServerRequirements? _requirements;
    private LanReuseCheck? _reuse;
    private LanLocalSummary? _local;
    private LanConnectionInfo? _clientInfo;
    private LanServer? _pickedServer;
    /// <summary>
    /// _busy is set only by SetBusy and makes the click handlers return early. _succeeded is set by
    /// ShowResultFrame; it becomes the DialogResult on Cancel and is the condition for restarting.
    /// </summary>
    private int _step;
    private bool _busy;
    private bool _succeeded;

    public MySqlLanWizardWindow(IMySqlLanWizardHost host)
    {
        // The host is required because every step calls it.
        _host = host ?? throw new System.ArgumentNullException(nameof(host));
        InitializeComponent();
        Closing += Window_Closing;
        // Cancelling on Closed stops a background scan that outlives the window; the scan's catch
        // treats that cancellation silently.
        Closed += (_, _) => _scanCts.Cancel();
        // Showing the role step first sets _step to 0 and keeps Continue disabled until a role
        // radio button is checked.
        ShowStep(StepRoleIndex);
        // Buscar la red dura segundos: que corra por su cuenta mientras la persona lee.
        _ = ScanForServersAsync();
        // No debe quedar más alta que la pantalla, ni con su zona baja (los botones Cancelar y
        // Siguiente, y la confirmación antes de cerrar) más abajo del borde.
        SourceInitialized += (_, _) => WindowWorkAreaHelper.ApplyInitialWorkAreaHeight(this);
    }

    /// <summary>Recorrido de servidor, para que el host sepa qué ejecutar al cerrar.</summary>
    internal bool IsServerPath => RbServer.IsChecked == true;

    /// <summary>
    /// Exposes the live progress list that RunAsync clears and ShowProgress appends to.
    /// </summary>
    internal IReadOnlyList<StepView> Steps => _steps;

    private async System.Threading.Tasks.Task ScanForServersAsync()
    {
        // The scanning indicator stays up until the finally block hides it, whether the host
        // returns, fails or is cancelled.
        PanelScanning.Visibility = Visibility.Visible;
        try
        {
            _foundServers = await _host.FindServersAsync(_scanCts.Token);
        }
        catch (System.Exception ex)
        {
            // Cancellation only comes from closing the window, so it is not logged. Any other
            // exception is logged by type name only.
            if (ex is not System.OperationCanceledException)
            {
                AppLog.Advertencia("AsistenteRed", "Buscar", "No se pudo revisar la red.",
                    resultado: "FALLA", extra: new Dictionary<string, string>
                    {
                        ["ExceptionType"] = ex.GetType().Name,
                    });
            }
            // Falling back to an empty list lets the role advice below run as if no main PC had
            // been found.
            _foundServers = System.Array.Empty<LanServer>();
        }
        finally
        {
            PanelScanning.Visibility = Visibility.Collapsed;
        }

        // Advice runs after the finally, so it uses the final list. Example: one server found
        // gives PreferClient true and the scanner's description as the warning; zero servers gives
        // false and null, which hides the warning panel.
        var (preferClient, warning) = RoleAdvice(_foundServers);
        if (preferClient)
        {
            // Si la persona ya eligió ser la PC principal, el aviso no cambia su elección.
            if (RbServer.IsChecked != true)
                RbClient.IsChecked = true;
        }
        ShowRoleWarning(warning);
    }

    /// <summary>
    /// A null or empty text collapses the panel. The server, client and summary message helpers use
    /// the same pattern.
    /// </summary>
    private void ShowRoleWarning(string? warning)
    {
        TxtRoleWarning.Text = warning ?? string.Empty;
        PanelRoleWarning.Visibility = string.IsNullOrEmpty(warning) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RbRole_Checked(object sender, RoutedEventArgs e)
    {
        // Only the role step depends on the radio choice. A load in progress keeps the button
        // disabled until SetBusy(false) re-evaluates it.
        if (_step == StepRoleIndex) BtnNext.IsEnabled = !_busy;
    }

    // ---------------- pasos ----------------

    private void ShowStep(int step)
    {
        // _step is updated first because BtnNext_Click, BtnBack_Click and SetBusy all branch on
        // it.
        _step = step;
        StepRole.Visibility = step == StepRoleIndex ? Visibility.Visible : Visibility.Collapsed;
        StepServer.Visibility = step == StepServerIndex ? Visibility.Visible : Visibility.Collapsed;
        StepClient.Visibility = step == StepClientIndex ? Visibility.Visible : Visibility.Collapsed;
        StepSummary.Visibility = step == StepSummaryIndex ? Visibility.Visible : Visibility.Collapsed;
        StepDone.Visibility = step == StepDoneIndex ? Visibility.Visible : Visibility.Collapsed;

        // Five panels map onto four numbered steps: role is 1, server or client is 2, summary is
        // 3, and the done panel (the default branch) is 4.
        var number = step switch
        {
            StepRoleIndex => 1,
            StepServerIndex => 2,
            StepClientIndex => 2,
            StepSummaryIndex => 3,
            _ => 4,
        };
        TxtStepCounter.Text = $"Paso {number} de 4";
        // The progress bar shares the step number; ShowResultFrame later pins it to its maximum.
        PrgSteps.Value = number;
        // Back is offered only on the middle steps. The role step has nothing before it, and the
        // done step cannot be undone.
        BtnBack.Visibility = step is StepServerIndex or StepClientIndex or StepSummaryIndex ? Visibility.Visible : Visibility.Collapsed;
        BtnNext.Visibility = Visibility.Visible;
        // Next is reset to visible and enabled on every step, then each case narrows it. RunAsync
        // hides it again right after showing the done step.
        BtnNext.IsEnabled = true;
        BtnCancel.Content = "Cancelar";

        switch (step)
        {
            case StepRoleIndex:
                TxtStepTitle.Text = "¿Qué es esta PC?";
                BtnNext.Content = "Continuar";
                // Continue stays disabled until a role is picked; RbRole_Checked enables it later.
                BtnNext.IsEnabled = RbServer.IsChecked == true || RbClient.IsChecked == true;
                break;
            case StepServerIndex:
                TxtStepTitle.Text = "Preparar la PC principal";
                // Entering the server step rebuilds the requirement list and decides whether
                // Continue is allowed.
                EnterServerStep();
                break;
            case StepClientIndex:
                TxtStepTitle.Text = "Conectar con la PC principal";
                BtnNext.Content = "Probar y continuar";
                break;
            case StepSummaryIndex:
                TxtStepTitle.Text = "Revisá antes de confirmar";
                EnterSummaryStep();
                break;
            case StepDoneIndex:
                TxtStepTitle.Text = IsServerPath ? "Configurando la PC principal" : "Conectando esta PC";
                break;
        }
    }

    private void EnterServerStep()
    {
        // Requirements are inspected once per window and reused when the user goes back and forth.
        // Freeing disk space is therefore only seen after reopening the wizard, which is what the
        // disk-space message asks for.
        _requirements ??= _host.InspectServer();
        var r = _requirements;

        // Each requirement line becomes a StepView with the done icon when it passes and the
        // failed icon otherwise.
        ListRequirements.ItemsSource = RequirementLines(r)
            .Select(l => new StepView(l.Text, l.Ok ? IconDone : IconFailed))
            .ToList();
        // The root password box only matters for Reuse, where ContinueServerAsync sends it to the
        // host to check the existing server.
        PanelRootPassword.Visibility = r.Kind == LanInstallKind.Reuse ? Visibility.Visible : Visibility.Collapsed;

        // A blocking issue shows the error panel with a fixed title and disables Continue. With no
        // issue, ShowServerError(null, null) hides any earlier error.
        var issue = BlockingIssue(r);
        ShowServerError(issue == null ? null : "No se puede configurar esta PC", issue);
        BtnNext.Content = "Continuar";
        BtnNext.IsEnabled = issue == null;
    }

    private void ShowServerError(string? title, string? message)
    {
        TxtServerErrorTitle.Text = title ?? string.Empty;
        TxtServerError.Text = message ?? string.Empty;
        PanelServerError.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowClientError(string? title, string? message)
    {
        TxtClientErrorTitle.Text = title ?? string.Empty;
        TxtClientError.Text = message ?? string.Empty;
        PanelClientError.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void EnterSummaryStep()
    {
        // LoadLocalAsync always sets _local before the wizard leaves the role step, even when the
        // read fails, so the summary can dereference it.
        var local = _local!;
        if (IsServerPath)
        {
            // The server path needs _requirements from EnterServerStep. _reuse is set only for the
            // Reuse kind and stays null otherwise, which the text builders accept.
            ListSummary.ItemsSource = ServerSummaryLines(_requirements!, local, _reuse);
            SetSummaryWarning(ServerSummaryWarning(_requirements!, local, _reuse));
            BtnNext.Content = PrimaryActionLabel(_requirements!.Kind);
        }
        else
        {
            // The client path reaches here only after ContinueClientAsync has stored a tested
            // _clientInfo.
            ListSummary.ItemsSource = ClientSummaryLines(_clientInfo!, ServerNameFor(_clientInfo!));
            SetSummaryWarning(ClientWarning(local));
            BtnNext.Content = "Conectar esta PC";
        }
    }

    /// <summary>
    /// Looks up a scanned server whose IP equals the connection host, so its host name can be
    /// shown. A pasted code for a server missing from the scan gives null, and the summary then
    /// shows the host alone.
    /// </summary>
    private string? ServerNameFor(LanConnectionInfo info)
        => _foundServers.FirstOrDefault(s => s.Ip == info.Host)?.HostName;

    private void SetSummaryWarning(string? warning)
    {
        TxtSummaryWarning.Text = warning ?? string.Empty;
        PanelSummaryWarning.Visibility = string.IsNullOrEmpty(warning) ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---------------- acciones ----------------

    private async void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        // A second click while a host call runs is ignored; otherwise the async handler would
        // start overlapping work.
        if (_busy) return;

        switch (_step)
        {
            case StepRoleIndex:
                // Without a chosen role there is nothing to do; the button is normally disabled in
                // that state too.
                if (RbServer.IsChecked != true && RbClient.IsChecked != true) return;
                // Los datos de esta PC se cuentan antes de seguir por cualquiera de los dos caminos.
                await LoadLocalAsync();
                ShowStep(IsServerPath ? StepServerIndex : StepClientIndex);
                break;

            case StepServerIndex:
                await ContinueServerAsync();
                break;

            case StepClientIndex:
                await ContinueClientAsync();
                break;

            case StepSummaryIndex:
                await RunAsync();
                break;

            case StepDoneIndex:
                // On the done step, Next reads "Reiniciar ahora". It restarts only after success
                // and once the credential checkbox, if shown, is ticked.
                if (_succeeded && !CredencialesPendientes) _host.Restart();
                break;
        }
    }

    private async System.Threading.Tasks.Task LoadLocalAsync()
    {
        // The local summary is read once. Going back to the role step and continuing again skips
        // the host call.
        if (_local != null) return;
        SetBusy(true);
        try
        {
            _local = await _host.ReadLocalAsync();
        }
        catch (System.Exception ex)
        {
            AppLog.Advertencia("AsistenteRed", "LeerLocal", "No se pudieron contar los datos de esta PC.",
                resultado: "FALLA", extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
            // A failed read still leaves a non-null summary built from false and zero values, so
            // later steps can go on instead of dereferencing null.
            _local = new LanLocalSummary(false, 0, 0, 0, 0, false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async System.Threading.Tasks.Task ContinueServerAsync()
    {
        var r = _requirements!;
        // Re-checks the same rule that disabled Continue, in case the handler is reached anyway.
        if (BlockingIssue(r) != null) return;

        // Only the Reuse kind contacts an existing server before the summary. Other kinds go
        // straight to the summary.
        if (r.Kind == LanInstallKind.Reuse)
        {
            ShowServerError(null, null);
            SetBusy(true);
            PanelServerChecking.Visibility = Visibility.Visible;
            try
            {
                // The root password goes to the host to check the existing server. The result is
                // kept for the summary lines, the warning text and the setup plan.
                _reuse = await _host.CheckExistingServerAsync(TxtRootPassword.Password);
            }
            finally
            {
                PanelServerChecking.Visibility = Visibility.Collapsed;
                SetBusy(false);
            }
            // On failure the host's own title and message are shown, and the user stays on this
            // step to retype the password.
            if (!_reuse.Ok)
            {
                ShowServerError(_reuse.Title, _reuse.Message);
                return;
            }
        }
        ShowStep(StepSummaryIndex);
    }

    private async System.Threading.Tasks.Task ContinueClientAsync()
    {
        ShowClientError(null, null);

        // El codigo de conexión, si se pegó, manda: trae la contraseña y no hay nada que elegir.
        LanConnectionInfo info;
        // Whitespace-only input counts as no code, so a stray space does not block choosing a
        // scanned server.
        if (TxtCode.Text.Trim().Length > 0)
        {
            // TryParse fills the connection info on success and, on failure, the reason shown to
            // the user.
            if (!LanConnectionCode.TryParse(TxtCode.Text, out info, out string why))
            {
                ShowClientError("Revisá el código", why);
                return;
            }
        }
        else if (_pickedServer != null)
        {
            // A scanned server supplies only address and port, so the password has to be typed.
            if (TxtClientPassword.Password.Length == 0)
            {
                ShowClientError("Falta la contraseña", "Escribí la contraseña del usuario prirato de la PC principal, o pegá el código de conexión.");
                return;
            }
            // The two fixed prirato values and the typed password complete the connection info for
            // the scanned server's IP and port.
            info = new LanConnectionInfo(_pickedServer.Ip, _pickedServer.Port, "prirato", "prirato", TxtClientPassword.Password);
        }
        else
        {
            ShowClientError("Falta la PC principal", "Pegá el código de conexión o buscá la PC principal en la red.");
            return;
        }

        // The test runs busy so no button can change the inputs or the step while it awaits.
        SetBusy(true);
        PanelClientChecking.Visibility = Visibility.Visible;
        LanClientCheck? check;
        try
        {
            check = await _host.TestClientAsync(info);
        }
        finally
        {
            PanelClientChecking.Visibility = Visibility.Collapsed;
            SetBusy(false);
        }

        // Only a successful test stores the info, so the summary and JoinAsync never use an
        // untested connection.
        if (!check.Ok)
        {
            ShowClientError(check.Title, check.Message);
            return;
        }

        _clientInfo = info;
        ShowStep(StepSummaryIndex);
    }

    private void TxtCode_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Un error viejo no debe seguir diciendo que algo esta mal mientras la persona corrige.
        if (PanelClientError.Visibility == Visibility.Visible) ShowClientError(null, null);
    }

    private async void BtnSearchLan_Click(object sender, RoutedEventArgs e)
    {
        // Sharing the busy gate keeps a search from overlapping a connection test, since both use
        // PanelClientChecking.
        if (_busy) return;
        SetBusy(true);
        // The shared checking panel gets search wording here and its default test wording back in
        // the finally.
        TxtClientChecking.Text = "Buscando la PC principal en la red...";
        PanelClientChecking.Visibility = Visibility.Visible;
        try
        {
            _foundServers = await _host.FindServersAsync(_scanCts.Token);
        }
        catch (System.OperationCanceledException)
        {
            // Cancellation only comes from closing the window, so nothing is shown. The finally
            // still restores the panel and the busy state.
            return;
        }
        catch (System.Exception ex)
        {
            AppLog.Advertencia("AsistenteRed", "Buscar", "No se pudo revisar la red.",
                resultado: "FALLA", extra: new Dictionary<string, string>
                {
                    ["ExceptionType"] = ex.GetType().Name,
                });
            _foundServers = System.Array.Empty<LanServer>();
        }
        finally
        {
            PanelClientChecking.Visibility = Visibility.Collapsed;
            // El texto por defecto del panel es "probando", que aqui seria mentira.
            TxtClientChecking.Text = "Probando la conexión con la PC principal...";
            SetBusy(false);
        }
        // Reached after a success or a logged failure. An empty list shows the not-found error
        // instead of radio buttons.
        ShowFoundServers();
    }

    private void ShowFoundServers()
    {
        // The radio list is rebuilt from scratch on every search, so old entries never linger.
        PanelFoundServers.Children.Clear();
        if (_foundServers.Count == 0)
        {
            PanelFound.Visibility = Visibility.Collapsed;
            ShowClientError("No encontramos la PC principal",
                "Revisá que la PC principal esté prendida, conectada a la misma red y con su configuración terminada. Si sigue sin aparecer, pegá el código de conexión.");
            return;
        }

        // The first server is preselected so "Probar y continuar" works without a click. Each
        // radio's Checked handler replaces the choice.
        _pickedServer = _foundServers[0];
        foreach (var server in _foundServers)
        {
            var radio = new RadioButton
            {
                GroupName = "LanServer",
                Margin = new Thickness(0, 0, 0, 8),
                Content = server.ServerVersion == null
                    ? server.DisplayName
                    : server.DisplayName + " · MySQL " + server.ServerVersion,
                Tag = server,
                IsChecked = ReferenceEquals(server, _pickedServer),
            };
            // Tag carries the LanServer, so the handler can recover it from the sender.
            radio.Checked += (s, _) => _pickedServer = (LanServer)((RadioButton)s).Tag;
            PanelFoundServers.Children.Add(radio);
        }
        PanelFound.Visibility = Visibility.Visible;
    }

    private async System.Threading.Tasks.Task RunAsync()
    {
        // Switching to the done step first sets its title and step number. The lines after replace
        // the step's buttons with the working panel.
        ShowStep(StepDoneIndex);
        PanelWorking.Visibility = Visibility.Visible;
        PrgWorking.Visibility = Visibility.Visible;
        TxtWorking.Visibility = Visibility.Visible;
        PanelResult.Visibility = Visibility.Collapsed;
        BtnNext.Visibility = Visibility.Collapsed;
        // The step list is cleared so steps from an earlier run do not mix with this run's
        // progress reports.
        _steps.Clear();

        SetBusy(true);
        // UiProgress marshals host reports to the UI thread, so the host may report from any
        // thread.
        var progress = new UiProgress(this);
        try
        {
            if (IsServerPath)
            {
                // Toda instalación puede fallar (MySQL cerrado por el antivirus, un puerto
                // tomado): la persona tiene que ver aviso y cómo seguir, no un reporte de error.
                LanServerOutcome outcome;
                try
                {
                    // The root password is passed only for Reuse, the only kind that showed the
                    // password box. _reuse is non-null only for Reuse, because ContinueServerAsync
                    // sets it only there and the kind is cached.
                    var plan = new LanServerPlan(
                        _requirements!,
                        _local!,
                        _requirements!.Kind == LanInstallKind.Reuse ? TxtRootPassword.Password : null,
                        _reuse);
                    outcome = await _host.SetUpServerAsync(plan, progress);
                }
                catch (System.Exception ex)
                {
                    // Any exception is logged and turned into a failed outcome carrying its
                    // message. The done step then still shows a result frame instead of leaving
                    // the working panel up.
                    AppLog.Error("AsistenteRed", "Servidor", "Error inesperado al configurar la PC principal.",
                        ex, null, null, null, null, null, null);
                    outcome = new LanServerOutcome(false,
                        $"Ocurrió un error y no se terminó la configuración.\n\nDetalle: {ex.Message}", null, null, null, true, null);
                }
                ShowServerResult(outcome);
            }
            else
            {
                LanClientOutcome outcome;
                try
                {
                    // JoinAsync receives the tested connection, the local summary and the same
                    // progress reporter.
                    outcome = await _host.JoinAsync(_clientInfo!, _local!, progress);
                }
                catch (System.Exception ex)
                {
                    AppLog.Error("AsistenteRed", "Cliente", "Error inesperado al conectar esta PC.",
                        ex, null, null, null, null, null, null);
                    // Same conversion as the server path: a failed outcome that carries the
                    // exception message.
                    outcome = new LanClientOutcome(false,
                        $"Ocurrió un error y no se terminó la conexión.\n\nDetalle: {ex.Message}", null);
                }
                ShowClientResult(outcome);
            }
        }
        finally
        {
            // Clearing busy after the result frame re-evaluates the exit buttons, which stay
            // disabled while the credential confirmation is pending.
            SetBusy(false);
        }
    }

    private void ShowProgress(CloudWizardProgress update)
    {
        // Step reports open a new row; other reports only replace the detail text under the list.
        if (update.IsStep)
        {
            // El paso que estaba en curso queda hecho antes de abrir el siguiente.
            for (var i = 0; i < _steps.Count; i++) _steps[i] = _steps[i] with { Icon = IconDone };
            // Example: after steps A and B, a report for C marks A and B done and appends C as
            // running, so only the latest step is ever running.
            _steps.Add(new StepView(update.Text, IconRunning));
            TxtWorking.Text = string.Empty;
            // A fresh copy is assigned because List<T> raises no change notifications, so the
            // bound list only refreshes when ItemsSource gets a new instance.
            ListSteps.ItemsSource = _steps.ToList();
        }
        else
        {
            TxtWorking.Text = update.Text;
        }
    }

    private void FinishSteps(bool success)
    {
        // With no steps reported there is nothing to mark, and indexing the last element would
        // throw.
        if (_steps.Count == 0) return;
        if (success)
        {
            // On success every step, including the one still running, is marked done.
            for (var i = 0; i < _steps.Count; i++) _steps[i] = _steps[i] with { Icon = IconDone };
        }
        else
        {
            // El último paso fue el que se cortó.
            _steps[^1] = _steps[^1] with { Icon = IconFailed };
        }
        ListSteps.ItemsSource = _steps.ToList();
    }

    private void ShowServerResult(LanServerOutcome outcome)
    {
        // ShowResultFrame records success and finishes the step list before the specific panels
        // are filled.
        ShowResultFrame(outcome.Success, outcome.Success ? "¡Listo! Esta PC ya es la principal" : "No se pudo terminar");
        TxtResultMessage.Text = ResultMessage(outcome.Success, outcome.Message, outcome.BackupPath);

        // The connection code appears only on success. The root password appears whenever the host
        // returned one, even after a failure.
        var showCode = outcome.Success && !string.IsNullOrEmpty(outcome.ConnectionCode);
        TxtConnectionCode.Text = outcome.ConnectionCode ?? string.Empty;
        PanelConnectionCode.Visibility = showCode ? Visibility.Visible : Visibility.Collapsed;

        var showRoot = !string.IsNullOrEmpty(outcome.RootPassword);
        TxtRootPasswordResult.Text = outcome.RootPassword ?? string.Empty;
        PanelRootPasswordResult.Visibility = showRoot ? Visibility.Visible : Visibility.Collapsed;

        // The firewall warning needs success, a failed firewall step and a non-empty message. The
        // panel's text is set even when the panel stays hidden.
        var showFirewall = outcome.Success && !outcome.FirewallOk && !string.IsNullOrEmpty(outcome.FirewallMessage);
        TxtFirewallWarning.Text = outcome.FirewallMessage ?? string.Empty;
        PanelFirewallWarning.Visibility = showFirewall ? Visibility.Visible : Visibility.Collapsed;

        // If either credential is shown, the save confirmation is required before restarting or
        // closing.
        MostrarConfirmacionCredenciales(showCode || showRoot);
    }

    private void ShowClientResult(LanClientOutcome outcome)
    {
        ShowResultFrame(outcome.Success, outcome.Success ? "¡Listo! Esta PC ya usa los datos de la principal" : "No se pudo terminar");
        TxtResultMessage.Text = ResultMessage(outcome.Success, outcome.Message, outcome.BackupPath);
        // The client path shows none of the server-only panels and asks for no confirmation, which
        // unlocks the exit buttons.
        PanelConnectionCode.Visibility = Visibility.Collapsed;
        PanelRootPasswordResult.Visibility = Visibility.Collapsed;
        PanelFirewallWarning.Visibility = Visibility.Collapsed;

        MostrarConfirmacionCredenciales(false);
    }

    /// <summary>
    /// True mientras el panel muestra la confirmación y la casilla todavía no está marcada. El host no
    /// reinicia sin eso, así que la ventana tampoco debe poder cerrarse: sería dejar un reinicio pendiente.
    /// </summary>
    private bool CredencialesPendientes => ChkCredencialesGuardadas.Visibility == Visibility.Visible
                                           && ChkCredencialesGuardadas.IsChecked != true;

    /// <summary>
    /// Si se puede cerrar ahora. Es lo que consulta el código que decide el DialogResult, para no
    /// reinicializarlo en línea y para que esa regla sea probable sin abrir la ventana.
    /// </summary>
    internal bool PuedeCerrar() => !_busy && !CredencialesPendientes;

    private void MostrarConfirmacionCredenciales(bool hayCredenciales)
    {
        // The checkbox is unticked on every result, so a new confirmation always starts pending.
        ChkCredencialesGuardadas.IsChecked = false;
        ChkCredencialesGuardadas.Visibility = hayCredenciales ? Visibility.Visible : Visibility.Collapsed;
        ActualizarBotonesDeSalida();
    }

    private void ChkCredencialesGuardadas_Changed(object sender, RoutedEventArgs e)
        => ActualizarBotonesDeSalida();

    private void ActualizarBotonesDeSalida()
    {
        // While busy, SetBusy owns the button state and applies this same rule itself when it
        // clears busy.
        if (_busy) return;
        var bloqueado = CredencialesPendientes;
        BtnNext.IsEnabled = !bloqueado;
        BtnCancel.IsEnabled = !bloqueado;
    }

    /// <summary>
    /// Cerrar la ventana sigue las mismas reglas que los botones: no durante un trabajo, y no con una
    /// confirmación pendiente (lo demás se relee al arrancar, esa clave no). Llega por debajo de la X y de Alt+F4.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Allowed closes go ahead untouched; otherwise the close is cancelled.
        if (PuedeCerrar()) return;
        e.Cancel = true;
        // No va al sitio cuando esta trabajando: cancelar un trabajo en curso no es seguro.
        if (!_busy)
        {
            // When only the confirmation is pending, the checkbox is scrolled into view and
            // focused to show what blocks closing.
            ChkCredencialesGuardadas.BringIntoView();
            ChkCredencialesGuardadas.Focus();
        }
    }

    private void ShowResultFrame(bool success, string title)
    {
        // _succeeded drives the restart on Next and the DialogResult on Cancel.
        _succeeded = success;
        FinishSteps(success);
        PrgWorking.Visibility = Visibility.Collapsed;
        TxtWorking.Visibility = Visibility.Collapsed;
        PanelResult.Visibility = Visibility.Visible;

        TxtStepTitle.Text = "Conectar varias PC del local";
        TxtResultTitle.Text = title;
        TxtStepCounter.Text = string.Empty;
        // Pinning the bar to its maximum shows completion whether the run succeeded or failed.
        PrgSteps.Value = PrgSteps.Maximum;
        BtnBack.Visibility = Visibility.Collapsed;
        // After a failure only "Cerrar" remains, so no restart can be triggered. After success,
        // Next restarts and Cancel becomes "Más tarde".
        BtnNext.Visibility = success ? Visibility.Visible : Visibility.Collapsed;
        BtnNext.Content = "Reiniciar ahora";
        BtnCancel.Content = success ? "Más tarde" : "Cerrar";
    }

    /// <summary>
    /// Both copy buttons take their text from the result fields that ShowServerResult filled.
    /// </summary>
    private void BtnCopyCode_Click(object sender, RoutedEventArgs e) => _host.CopyToClipboard(TxtConnectionCode.Text);
    private void BtnCopyRoot_Click(object sender, RoutedEventArgs e) => _host.CopyToClipboard(TxtRootPasswordResult.Text);

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // The role and done steps have no back target, so no case handles them.
        switch (_step)
        {
            case StepServerIndex:
                ShowStep(StepRoleIndex);
                break;
            case StepClientIndex:
                ShowStep(StepRoleIndex);
                break;
            case StepSummaryIndex:
                // From the summary, Back returns to whichever path step led there. Returning to
                // the server step re-runs EnterServerStep with the cached requirements.
                ShowStep(IsServerPath ? StepServerIndex : StepClientIndex);
                break;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Setting DialogResult closes a dialog window and still passes through Window_Closing. The
        // value tells the caller whether setup succeeded.
        DialogResult = _succeeded;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Next needs three things: not busy, no pending credential confirmation, and a chosen role
        // when on the role step.
        BtnNext.IsEnabled = !busy && !CredencialesPendientes && !(_step == StepRoleIndex && RbServer.IsChecked != true && RbClient.IsChecked != true);
        BtnBack.IsEnabled = !busy;
        BtnCancel.IsEnabled = !busy && !CredencialesPendientes;
        BtnSearchLan.IsEnabled = !busy;
        // The role radio buttons are locked during work so IsServerPath cannot change during a
        // host call.
        RbServer.IsEnabled = !busy;
        RbClient.IsEnabled = !busy;
    }

    // ---------------- textos (estáticos para que se prueben) ----------------

    internal static (bool PreferClient, string? Warning) RoleAdvice(IReadOnlyList<LanServer> found)
    {
        // Any server found suggests joining as a client and describes the others; none found gives
        // no advice.
        if (found.Count > 0) return (true, LanServerScanner.DescribeOtherServers(found));
        return (false, null);
    }

    /// <summary>Lo que se le va a hacer a esta PC, en una lista legible.</summary>
    internal static IReadOnlyList<(bool Ok, string Text)> RequirementLines(LanServerRequirements r)
    {
        var lines = new List<(bool, string)>();
        // The first line describes the install kind. The default branch covers every kind other
        // than Reuse and SideBySide.
        lines.Add(r.Kind switch
        {
            LanInstallKind.Reuse => (true, $"MySQL ya está instalado en esta PC (servicio MySQLPRIRATO, puerto {r.Port}): se usa ese, sin reinstalar."),
            LanInstallKind.SideBySide => (true, $"Hay otro MySQL instalado ({r.OtherServiceName}). No se toca: se instala MySQL {r.MySqlVersion} aparte, en el puerto {r.Port}."),
            _ => (true, $"Se descarga MySQL {r.MySqlVersion} del sitio oficial (unos 245 MB) y se instala en el puerto {r.Port}."),
        });
        // Reuse installs nothing, so the runtime and disk-space lines only apply when MySQL will
        // be installed.
        if (r.Kind != LanInstallKind.Reuse)
        {
            lines.Add(r.VisualCppInstalled
                ? (true, "Visual C++ ya está instalado.")
                : (true, "Falta Visual C++ de Microsoft: se descarga e instala solo."));
            // Only this line and the Windows line can be false, matching the two cases
            // BlockingIssue rejects. Example: 1.5 GB free of 2.0 GB required gives a failed line.
            lines.Add(r.FreeBytes >= r.RequiredBytes
                ? (true, $"Espacio en el disco del sistema: {FormatGb(r.FreeBytes)} libres de {FormatGb(r.RequiredBytes)} necesarios.")
                : (false, $"Espacio en el disco del sistema: {FormatGb(r.FreeBytes)} libres de {FormatGb(r.RequiredBytes)} necesarios."));
        }
        lines.Add(r.SupportedWindows
            ? (true, "Windows es compatible.")
            : (false, "MySQL 8.0 necesita Windows 10 o posterior."));
        // Missing admin rights is shown as a notice, not a failure.
        lines.Add(r.IsAdministrator
            ? (true, "PRIRATO tiene permisos de administrador.")
            : (true, "Windows te va a pedir permiso de administrador una sola vez."));
        return lines;
    }

    /// <summary>Lo que bloquea seguir. Sin bloqueo no se dice nada: la lista de arriba ya lo muestra.</summary>
    internal static string? BlockingIssue(LanServerRequirements r)
    {
        // Windows support is checked first, so an unsupported PC shows that message even when disk
        // space is also short.
        if (!r.SupportedWindows)
        {
            return "MySQL 8.0 no funciona en esta versión de Windows. Elegí como PC principal una con Windows 10 o posterior, o seguí los pasos del Anexo A del manual.";
        }
        // Disk space only blocks when something will be installed.
        if (r.Kind != LanInstallKind.Reuse && r.FreeBytes < r.RequiredBytes)
        {
            return $"El disco del sistema no tiene espacio suficiente: hacen falta {FormatGb(r.RequiredBytes)} libres. Liberá espacio y volvé a abrir el asistente.";
        }
        return null;
    }

    /// <summary>
    /// Esta PC aporta lo que tiene cargado cuando el servidor queda vacío. Si ya conserva ventas o
    /// productos no se suben: otra PC registró ventas después y, copiarlo encima, las borraba.
    /// </summary>
    internal static bool UploadsLocalData(LanServerRequirements r, LanLocalSummary local, LanReuseCheck? reuse) =>
        (r.Kind != LanInstallKind.Reuse || reuse?.ServerHasData == false) && local.Known && !local.IsMySql && local.Users > 0;

    /// <summary>Lo que está por pasar, en la voz de la persona.</summary>
    internal static IReadOnlyList<string> ServerSummaryLines(LanServerRequirements r, LanLocalSummary local, LanReuseCheck? reuse)
    {
        var lines = new List<string>();
        // The opening line differs between reusing an existing MySQL and installing a new service.
        if (r.Kind == LanInstallKind.Reuse)
            lines.Add($"Se usa el MySQL que ya tiene esta PC (puerto {r.Port}) y se crean la base y el usuario de PRIRATO si faltan.");
        else
            lines.Add($"Se descarga e instala MySQL {r.MySqlVersion} como servicio de Windows (MySQLPRIRATO, puerto {r.Port}).");

        lines.Add("Se abre el puerto en el firewall de Windows solo para las PC de esta red.");

        // Example: a fresh install with known non-MySQL local data and 3 users uploads them,
        // listing products, sales and clients when business data exists. With Reuse it uploads
        // only when the check reported an empty server. Otherwise the line says whether the server
        // already has data or starts empty.
        if (UploadsLocalData(r, local, reuse))
            lines.Add(local.HasBusinessData
                ? $"Se pasan al servidor {Count(local.Products, "producto", "productos")}, {Count(local.Sales, "venta", "ventas")} y {Count(local.Clients, "cliente", "clientes")} de esta PC."
                : "Se pasan al servidor los usuarios de esta PC.");
        else if (reuse?.ServerHasData == true)
            lines.Add("El servidor ya tiene datos: esta PC empieza a usarlos y no sube los suyos.");
        else
            lines.Add("El servidor empieza vacío: al reiniciar creás el usuario administrador.");

        lines.Add("Al terminar vas a ver el código para conectar las demás PC.");
        lines.Add("Después reiniciás PRIRATO para empezar a usar el servidor.");
        return lines;
    }

    /// <summary>Avisa lo que cambia con los datos ya cargados; null si no hay nada que avisar.</summary>
    internal static string? ServerSummaryWarning(LanServerRequirements r, LanLocalSummary local, LanReuseCheck? reuse)
    {
        var warnings = new List<string>();
        // Warnings are collected independently and joined with blank lines, so up to three can
        // appear together.
        if (reuse?.ChangesAppPassword == true)
            warnings.Add("El usuario prirato del servidor recibe una contraseña nueva: las PC que ya estaban conectadas a este servidor tienen que volver a conectarse con el código nuevo.");
        // Local business data is reported as not uploaded only when the existing server already
        // has data and the local data is known and not MySQL.
        if (reuse?.ServerHasData == true && local.Known && !local.IsMySql && local.HasBusinessData)
            warnings.Add($"Esta PC tiene {Count(local.Products, "producto", "productos")} y {Count(local.Sales, "venta", "ventas")} que no se suben, porque el servidor ya tiene datos. Antes de cambiar se guarda un respaldo de esta PC.");
        if (!local.Known)
            warnings.Add("No se pudieron contar los datos de esta PC, así que no se va a pasar nada al servidor.");
        // No warning returns null, which SetSummaryWarning turns into a hidden panel.
        return warnings.Count == 0 ? null : string.Join("\n\n", warnings);
    }

    internal static IReadOnlyList<string> ClientSummaryLines(LanConnectionInfo info, string? serverName)
    {
        // Example: a server name gives "NAME (host)"; a missing or blank name shows only the host.
        var name = string.IsNullOrWhiteSpace(serverName) ? info.Host : $"{serverName} ({info.Host})";
        return new[]
        {
            $"Esta PC se conecta a la PC principal {name}, puerto {info.Port}.",
            "Usa los datos de la principal; no se sube nada desde esta PC.",
            "Después reiniciás PRIRATO para empezar a usar los datos compartidos.",
        };
    }

    internal static string? ClientWarning(LanLocalSummary local)
    {
        // A warning is only needed when local data is known, not already MySQL, and holds business
        // records.
        if (!local.Known || local.IsMySql || !local.HasBusinessData) return null;
        return $"Esta PC tiene {Count(local.Products, "producto", "productos")} y {Count(local.Sales, "venta", "ventas")} que no se van a subir. " +
               "Antes de conectar se guarda un respaldo de esta PC.";
    }

    internal static string PrimaryActionLabel(LanInstallKind kind)
        => kind == LanInstallKind.Reuse ? "Configurar esta PC" : "Instalar y configurar";

    internal static string ResultMessage(bool success, string message, string? backupPath)
    {
        // Failures show the host message alone, without the restart prompt.
        if (!success) return message;
        // A backup path adds a blank line and the path sentence; the restart sentence always ends
        // a successful message.
        var backup = string.IsNullOrWhiteSpace(backupPath) ? string.Empty : $"\n\nEl respaldo de esta PC quedó en {backupPath}.";
        return $"{message}{backup}\n\nReiniciá PRIRATO para empezar a usar los datos compartidos.";
    }

    /// <summary>
    /// Divides by 1024 three times and formats one decimal in the current culture. Example:
    /// 2147483648 bytes gives 2.0 GB, using the culture's decimal separator.
    /// </summary>
    private static string FormatGb(long bytes) => $"{bytes / 1024.0 / 1024.0 / 1024.0:0.0} GB";

    private static string Count(int value, string singular, string plural)
        => value == 1 ? $"1 {singular}" : $"{value:N0} {plural}";

    /// <summary>
    /// Text and icon name for one row of the requirement or progress list. Rows are replaced with
    /// with-expressions, not changed in place.
    /// </summary>
    internal sealed record StepView(string Text, string Icon);

    /// <summary>
    /// Passes host progress reports on to the window's ShowProgress.
    /// </summary>
    private sealed class UiProgress : System.IProgress<CloudWizardProgress>
    {
        private readonly MySqlLanWizardWindow _window;
        public UiProgress(MySqlLanWizardWindow window) => _window = window;

        public void Report(CloudWizardProgress value)
        {
            // Calls on the UI thread update the window at once. Other calls are queued with
            // BeginInvoke, so they apply in order but after Report returns.
            if (_window.Dispatcher.CheckAccess()) _window.ShowProgress(value);
            else _window.Dispatcher.BeginInvoke(new System.Action(() => _window.ShowProgress(value)));
        }
    }
}
