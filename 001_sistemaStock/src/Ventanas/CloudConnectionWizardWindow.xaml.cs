/*
 * A step-by-step wizard that connects this PC to a cloud account. The steps are credentials, a
 * screen explaining what will happen to this PC, an optional branch choice, a summary, and a final
 * progress and result screen. All remote and setup work goes through the host interface.
 * CheckAsync produces the CloudWizardCheck kept in _check, which every later step reads, and
 * UploadAsync or JoinAsync then run while UiProgress feeds their reports into the visible step
 * list. ShowStep is the only way panels change, and it also resets the buttons and the counter.
 * _busy blocks navigation, cancelling and closing while async work runs.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas;

/// <summary>
/// V1.7.0: asistente de conexión a Nube. Un solo lugar con todo el camino en
/// pasos chicos: alias y clave en un paso, que acá y en web son los mismos datos; una pantalla
/// que dice qué va a pasar con esta PC y deja elegir la sucursal si el negocio tiene varias;
/// los datos que se van a subir -o el aviso de que NO se van a subir, y por qué- sin términos
/// técnicos; y al final cada paso con ✓, nada de registro de sistema.
/// </summary>
public partial class CloudConnectionWizardWindow : Window
{
    /// <summary>
    /// Step indices, in screen order. ShowStep's counter does arithmetic on these values, so their
    /// order matters as well as their identity.
    /// </summary>
    private const int StepAccountIndex = 0;
    private const int StepPathIndex = 1;
    private const int StepBranchIndex = 2;
    private const int StepSummaryIndex = 3;
    private const int StepDoneIndex = 4;

    /// <summary>
    /// Icon names stored in StepView.Icon; each progress row is in one of these three states:
    /// finished, running or failed.
    /// </summary>
    private const string IconDone = "CheckCircleOutline";
    private const string IconRunning = "ProgressClock";
    private const string IconFailed = "AlertCircleOutline";

    private readonly ICloudConnectionWizardHost _host;
    /// <summary>
    /// Progress rows for the final screen. Records are replaced with 'with' copies rather than
    /// mutated, and the list is reassigned as a fresh copy so the bound list redraws.
    /// </summary>
    private readonly List<StepView> _steps = new();

    /// <summary>
    /// Null until the first successful account check. The later steps dereference it with '!'
    /// because they can only be reached after CheckAccountAsync has set it.
    /// </summary>
    private CloudWizardCheck? _check;
    /// <summary>
    /// The branch this PC will join. It survives Back/Next navigation and is cleared only when a
    /// check returns a different alias.
    /// </summary>
    private CloudBranchInfo? _branch;
    private int _step;
    private bool _busy;
    /// <summary>
    /// Set only by ShowResult. It decides the DialogResult and whether Next restarts the app.
    /// </summary>
    private bool _succeeded;

    public CloudConnectionWizardWindow(ICloudConnectionWizardHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        InitializeComponent();
        BtnEnableTls12.ToolTip = "Windows trae apagada una forma segura de conectarse " +
            "que PRIRATO Nube necesita para proteger tus datos. Este botón solo la " +
            "enciende: no instala nada ni toca tus archivos. Windows te va a pedir " +
            "permiso, y después hay que reiniciar la PC.";
        // Cancelling Closing while busy keeps the title-bar close from interrupting a check, a TLS
        // change or the upload/join.
        Closing += (_, e) => e.Cancel = _busy;
        Loaded += (_, _) => TxtAlias.Focus();
        // The wizard always opens on the account step.
        ShowStep(StepAccountIndex);
    }

    /// <summary>La última revisión de la cuenta y de esta PC.</summary>
    internal CloudWizardCheck? Check => _check;

    /// <summary>Hay un paso de sucursal solo cuando la nube tiene más de una.</summary>
    private bool HasBranchStep => _check is not null && _check.Branches.Count > 1;

    /// <summary>
    /// Shows exactly one step panel, then recomputes the counter, resets the buttons and runs the
    /// step's enter logic. The enter logic runs last so it can override the defaults set here.
    /// </summary>
    private void ShowStep(int step)
    {
        _step = step;
        StepAccount.Visibility = step == StepAccountIndex ? Visibility.Visible : Visibility.Collapsed;
        StepPath.Visibility = step == StepPathIndex ? Visibility.Visible : Visibility.Collapsed;
        StepBranch.Visibility = step == StepBranchIndex ? Visibility.Visible : Visibility.Collapsed;
        StepSummary.Visibility = step == StepSummaryIndex ? Visibility.Visible : Visibility.Collapsed;
        StepDone.Visibility = step == StepDoneIndex ? Visibility.Visible : Visibility.Collapsed;

        // El contador cuenta solo los pasos que existen para este caso.
        var total = HasBranchStep ? 5 : 4;
        // The branch step is skipped in numbering when absent. With branches, summary (3) is 'Paso
        // 4 de 5'; without, summary (3) is 'Paso 3 de 4' and done (4) is 'Paso 4 de 4'.
        var number = step <= StepPathIndex || HasBranchStep ? step + 1 : step;
        TxtStepCounter.Text = $"Paso {Math.Min(number, total)} de {total}";
        PrgSteps.Maximum = total;
        PrgSteps.Value = Math.Min(number, total);

        BtnBack.Visibility = step is StepPathIndex or StepBranchIndex or StepSummaryIndex
            ? Visibility.Visible : Visibility.Collapsed;
        // Next is re-shown and re-enabled on every step. EnterPathStep and EnterSummaryStep may
        // disable it again, and RunAsync hides it.
        BtnNext.Visibility = Visibility.Visible;
        BtnNext.IsEnabled = true;
        BtnCancel.Content = "Cancelar";

        switch (step)
        {
            case StepAccountIndex:
                TxtStepTitle.Text = "Conectá tu cuenta";
                BtnNext.Content = "Continuar";
                break;
            case StepPathIndex:
                TxtStepTitle.Text = "¿Qué hacemos con esta PC?";
                EnterPathStep();
                break;
            case StepBranchIndex:
                TxtStepTitle.Text = "¿Qué sucursal es esta PC?";
                BtnNext.Content = "Continuar";
                EnterBranchStep();
                break;
            case StepSummaryIndex:
                TxtStepTitle.Text = "Revisá antes de conectar";
                EnterSummaryStep();
                break;
            case StepDoneIndex:
                TxtStepTitle.Text = "Conectando a PRIRATO Nube";
                break;
        }
    }

    private void EnterPathStep()
    {
        // Fills the account line and the path description from the last check. Next is enabled
        // only when DescribePath says this path can continue.
        var check = _check!;
        TxtAccountFound.Text = string.IsNullOrWhiteSpace(check.PlanName)
            ? "Encontramos tu cuenta: " + check.BusinessName
            : "Encontramos tu cuenta: " + check.BusinessName + " · Plan " + check.PlanName;

        var (title, description, warning, canContinue) = DescribePath(check);
        TxtPathBadge.Visibility = canContinue ? Visibility.Visible : Visibility.Collapsed;
        TxtPathTitle.Text = title;
        TxtPathDescription.Text = description;
        TxtPathWarning.Text = warning ?? string.Empty;
        PanelPathWarning.Visibility = string.IsNullOrEmpty(warning)
            ? Visibility.Collapsed : Visibility.Visible;
        BtnNext.Content = "Continuar";
        BtnNext.IsEnabled = canContinue;
    }

    private void EnterBranchStep()
    {
        var check = _check!;
        // Clearing first avoids duplicate radio buttons when the user comes back to this step.
        PanelBranches.Children.Clear();
        // Defaults to the first branch only when nothing is chosen yet, so a selection survives
        // going back and forth.
        if (_branch is null)
            _branch = check.Branches.FirstOrDefault();

        foreach (var branch in check.Branches)
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = branch.Name,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            if (!string.IsNullOrWhiteSpace(branch.Alias))
            {
                var code = new TextBlock
                {
                    Text = branch.Alias,
                    TextWrapping = System.Windows.TextWrapping.Wrap
                };
                code.SetResourceReference(FrameworkElement.StyleProperty, "ModernHelp");
                content.Children.Add(code);
            }

            // One radio button per branch, sharing a group so only one is checked. Selection is
            // matched by Id rather than by reference.
            var option = new RadioButton
            {
                GroupName = "CloudBranch",
                Margin = new Thickness(0, 0, 0, 10),
                Content = content,
                Tag = branch,
                IsChecked = _branch?.Id == branch.Id
            };
            // The handler is attached after IsChecked is set, so only user clicks update _branch;
            // the initial state already matches _branch.
            option.Checked += (sender, _) =>
                _branch = (CloudBranchInfo)((RadioButton)sender).Tag;
            PanelBranches.Children.Add(option);
        }
    }

    private void EnterSummaryStep()
    {
        var check = _check!;
        // Falls back to the first branch, or to a generic label when the check has no branches at
        // all.
        var branch = _branch ?? check.Branches.FirstOrDefault();
        ListSummary.ItemsSource = SummaryLines(check, branch?.Name ?? "Sucursal principal");
        BtnNext.Content = PrimaryActionLabel(check.Path);

        // No ofrecer un ida y vuelta al servidor si a simple vista el plan no alcanza.
        var limit = PlanLimitMessage(check);
        TxtPlanLimit.Text = limit ?? string.Empty;
        PanelPlanLimit.Visibility = limit is null ? Visibility.Collapsed : Visibility.Visible;
        // Next stays disabled while any plan-limit issue is shown, so the user can't start an
        // upload the plan can't hold.
        BtnNext.IsEnabled = limit is null;
    }

    /// <summary>
    /// Next does something different on each step. The _busy guard stops double clicks from
    /// starting a second check or run.
    /// </summary>
    private async void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        switch (_step)
        {
            case StepAccountIndex:
                await CheckAccountAsync();
                break;
            case StepPathIndex:
                if (HasBranchStep)
                    ShowStep(StepBranchIndex);
                else
                {
                    // Without a branch step, the first branch is taken silently; it is null when
                    // the check lists no branches.
                    _branch = _check!.Branches.FirstOrDefault();
                    ShowStep(StepSummaryIndex);
                }
                break;
            case StepBranchIndex:
                // Moving on from the branch step requires a selection.
                if (_branch is not null)
                    ShowStep(StepSummaryIndex);
                break;
            case StepSummaryIndex:
                await RunAsync();
                break;
            case StepDoneIndex:
                // On the done screen Next is labelled as a restart and only acts after a
                // successful run.
                if (_succeeded)
                    _host.Restart();
                break;
        }
    }

    /// <summary>
    /// On failure it shows the host's title and message, offers the TLS button when the check says
    /// it can help, and stays on the account step. The early return still runs the finally block,
    /// so the busy state is always released.
    /// </summary>
    private async Task CheckAccountAsync()
    {
        PanelAccountError.Visibility = Visibility.Collapsed;
        BtnEnableTls12.Visibility = Visibility.Collapsed;
        SetBusy(true);
        PanelChecking.Visibility = Visibility.Visible;
        try
        {
            var check = await _host.CheckAsync(TxtAlias.Text, TxtApiKey.Password);
            if (!check.Ok)
            {
                TxtAccountErrorTitle.Text = check.Title;
                TxtAccountError.Text = check.Message;
                BtnEnableTls12.Visibility = check.CanEnableTls12
                    ? Visibility.Visible : Visibility.Collapsed;
                PanelAccountError.Visibility = Visibility.Visible;
                return;
            }

            // Otra cuenta: las sucursales de antes no le sirven.
            if (_check is null || !string.Equals(_check.Alias, check.Alias, StringComparison.Ordinal))
                _branch = null;
            _check = check;
        }
        finally
        {
            PanelChecking.Visibility = Visibility.Collapsed;
            // The busy state is released before ShowStep. Otherwise SetBusy(false) would re-enable
            // Next after EnterPathStep had disabled it for a path that can't continue.
            SetBusy(false);
        }

        ShowStep(StepPathIndex);
    }

    /// <summary>
    /// Switches to the done screen, hides Next, and chooses upload or join from the path. Any
    /// exception is logged and turned into a failed outcome so the result screen always appears.
    /// </summary>
    private async Task RunAsync()
    {
        var check = _check!;
        ShowStep(StepDoneIndex);
        PanelWorking.Visibility = Visibility.Visible;
        PrgWorking.Visibility = Visibility.Visible;
        TxtWorking.Visibility = Visibility.Visible;
        PanelResult.Visibility = Visibility.Collapsed;
        BtnNext.Visibility = Visibility.Collapsed;
        _steps.Clear();

        // The first row appears before the host starts; the host's next step report marks it
        // finished.
        ShowProgress(new CloudWizardProgress("Revisar la cuenta y esta PC", IsStep: true));
        SetBusy(true);
        CloudWizardOutcome outcome;
        try
        {
            // Unlike the summary, First() throws when there are no branches. That throw happens
            // inside the try, so the catch below turns it into a failed outcome.
            var branch = _branch ?? check.Branches.First();
            var progress = new UiProgress(this);
            // UploadsData decides between creating the business from local data and joining
            // existing cloud data.
            outcome = CloudSetupService.UploadsData(check.Path)
                ? await _host.UploadAsync(check, branch, progress)
                : await _host.JoinAsync(check, branch, progress);
        }
        catch (Exception ex)
        {
            AppLog.Error("AsistenteNube", "Conectar",
                "Error inesperado en el asistente de conexión a Nube.", ex);
            outcome = new CloudWizardOutcome(false,
                "Ocurrió un error y no se terminó la conexión.\n\nDetalle: " + ex.Message, null);
        }
        finally
        {
            SetBusy(false);
        }

        ShowResult(check, outcome);
    }

    /// <summary>Cada paso avanza el camino y marca con ✓ el anterior.</summary>
    internal IReadOnlyList<StepView> Steps => _steps;

    /// <summary>
    /// A step report marks every earlier row finished and appends a running one; any other report
    /// only updates the detail text. For example, [A running] plus step B gives [A done, B
    /// running].
    /// </summary>
    private void ShowProgress(CloudWizardProgress update)
    {
        if (update.IsStep)
        {
            for (var i = 0; i < _steps.Count; i++)
                _steps[i] = _steps[i] with { Icon = IconDone };
            _steps.Add(new StepView(update.Text, IconRunning));
            TxtWorking.Text = string.Empty;
            ListSteps.ItemsSource = _steps.ToList();
        }
        else
            TxtWorking.Text = update.Text;
    }

    /// <summary>
    /// On success every row is marked finished. On failure only the last row, the one that was
    /// running, is marked failed, and earlier rows keep their finished icon.
    /// </summary>
    private void FinishSteps(bool success)
    {
        if (_steps.Count == 0)
            return;

        if (success)
        {
            for (var i = 0; i < _steps.Count; i++)
                _steps[i] = _steps[i] with { Icon = IconDone };
        }
        else
        {
            _steps[^1] = _steps[^1] with { Icon = IconFailed };
        }
        ListSteps.ItemsSource = _steps.ToList();
    }

    /// <summary>
    /// Turns the done screen into the result view. The counter is cleared and the bar is filled,
    /// and on success Next becomes the restart button.
    /// </summary>
    private void ShowResult(CloudWizardCheck check, CloudWizardOutcome outcome)
    {
        _succeeded = outcome.Success;
        FinishSteps(outcome.Success);
        PrgWorking.Visibility = Visibility.Collapsed;
        TxtWorking.Visibility = Visibility.Collapsed;
        PanelResult.Visibility = Visibility.Visible;
        PanelNextSteps.Visibility = outcome.Success ? Visibility.Visible : Visibility.Collapsed;

        TxtStepTitle.Text = "PRIRATO Nube";
        TxtResultTitle.Text = outcome.Success ? ResultTitle(check.Path) : "No se pudo terminar";
        TxtResultMessage.Text = ResultMessage(outcome);
        TxtStepCounter.Text = string.Empty;
        PrgSteps.Value = PrgSteps.Maximum;

        BtnBack.Visibility = Visibility.Collapsed;
        BtnNext.Visibility = outcome.Success ? Visibility.Visible : Visibility.Collapsed;
        BtnNext.Content = "Reiniciar ahora";
        // Cancel also closes the dialog after a result: 'Más tarde' after success, 'Cerrar' after
        // a failure.
        BtnCancel.Content = outcome.Success ? "Más tarde" : "Cerrar";
    }

    /// <summary>
    /// Back mirrors Next's routing. There is no case for the account or done steps, so Back does
    /// nothing there.
    /// </summary>
    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        switch (_step)
        {
            case StepPathIndex:
                ShowStep(StepAccountIndex);
                break;
            case StepBranchIndex:
                ShowStep(StepPathIndex);
                break;
            case StepSummaryIndex:
                // The summary goes back to the branch step only when the check has more than one
                // branch.
                ShowStep(HasBranchStep ? StepBranchIndex : StepPathIndex);
                break;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        // Closing through DialogResult reports true only after a successful connection.
        DialogResult = _succeeded;
    }

    private void BtnWebPanel_Click(object sender, RoutedEventArgs e)
    {
        _host.OpenWebPanel();
    }

    /// <summary>
    /// The TLS button is also disabled on its own because SetBusy doesn't cover it. Once the result
    /// is Enabled the button is hidden; any other result leaves it visible so the user can try
    /// again. The result text replaces the account error message.
    /// </summary>
    private async void BtnEnableTls12_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        SetBusy(true);
        BtnEnableTls12.IsEnabled = false;
        try
        {
            var result = await Tls12Client.EnableAsync();
            TxtAccountError.Text = Tls12Client.ResultMessage(result);
            BtnEnableTls12.Visibility = result == Tls12EnableResult.Enabled
                ? Visibility.Collapsed : Visibility.Visible;
        }
        finally
        {
            BtnEnableTls12.IsEnabled = true;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Locks every navigation button and both credential fields together; the TLS and web-panel
    /// buttons are handled separately.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        BtnNext.IsEnabled = !busy;
        BtnBack.IsEnabled = !busy;
        BtnCancel.IsEnabled = !busy;
        TxtAlias.IsEnabled = !busy;
        TxtApiKey.IsEnabled = !busy;
    }

    /// <summary>
    /// Maps each setup path to the title, text, optional warning and continue flag for the path
    /// screen. CloudWithoutUsers, LocalWithoutUsers and any unlisted value return false, which
    /// keeps Next disabled. Only JoinPcWithLocalData has a warning, and its last sentence depends
    /// on LocalIsMySql.
    /// </summary>
    internal static (string Title, string Description, string? Warning, bool CanContinue) DescribePath(
        CloudWizardCheck check)
    {
        switch (check.Path)
        {
            case CloudSetupPath.FirstPcUpload:
                return (
                    "Es la primera PC: subir mis datos",
                    $"Se van a subir {Count(check.LocalProducts, "producto", "productos")}, " +
                    $"{Count(check.LocalSales, "venta", "ventas")} y {Count(check.LocalClients, "cliente", "clientes")} de esta PC a la nube. " +
                    "Después, las demás PC se suman con el mismo alias y clave.",
                    null, true);

            case CloudSetupPath.StartEmpty:
                return (
                    "Empezar de cero en la nube",
                    "Esta PC todavía no tiene productos ni ventas. Se crea tu negocio en la nube con los usuarios de esta PC y empezás a cargar desde ahí.",
                    null, true);

            case CloudSetupPath.JoinPc:
                return (
                    "Sumar esta PC al negocio",
                    check.BusinessName + " ya tiene sus datos en la nube. Esta PC se conecta a esos datos y no sube nada.",
                    null, true);

            case CloudSetupPath.JoinPcWithLocalData:
                return (
                    "Sumar esta PC al negocio",
                    check.BusinessName + " ya tiene sus datos en la nube. Esta PC se conecta a esos datos y no sube nada.",
                    "Esta PC tiene " + Count(check.LocalProducts, "producto", "productos") + " y " +
                    Count(check.LocalSales, "venta", "ventas") + " que no se van a subir, porque la nube ya tiene los datos del negocio. " +
                    (check.LocalIsMySql
                        ? "Esos datos quedan en tu servidor MySQL."
                        : "Antes de conectar se guarda un respaldo de esta PC."),
                    true);

            case CloudSetupPath.CloudWithoutUsers:
                return (
                    "La cuenta Nube necesita una revisión",
                    "Tu cuenta tiene datos pero ningún usuario, así que no se puede usar todavía y no conviene subir nada encima. Escribinos a soporte para revisarla.",
                    null, false);

            case CloudSetupPath.LocalWithoutUsers:
                return (
                    "Esta PC no tiene usuarios",
                    "Para crear tu negocio en la nube hace falta al menos un usuario administrador en esta PC. Crealo en Usuarios y volvé a abrir el asistente.",
                    null, false);

            default:
                return (
                    "No se pudo revisar esta PC o la nube",
                    "No se pudieron contar los datos, así que no se puede elegir el camino de forma segura. Cerrá el asistente e intentá de nuevo; si sigue pasando, escribinos a soporte.",
                    null, false);
        }
    }

    /// <summary>
    /// Builds the bullet lines of the summary step. Upload, start-empty and join paths each get
    /// their own first line, and every path ends with the branch line and the restart reminder.
    /// </summary>
    internal static IReadOnlyList<string> SummaryLines(CloudWizardCheck check, string branchName)
    {
        var lines = new List<string>();
        if (check.Path == CloudSetupPath.FirstPcUpload)
        {
            lines.Add($"Se suben {Count(check.LocalProducts, "producto", "productos")}, " +
                      $"{Count(check.LocalSales, "venta", "ventas")} y {Count(check.LocalClients, "cliente", "clientes")} de esta PC.");
            // The plan line appears only when the plan has a positive maximum and the local
            // products fit within it. A null maximum fails the pattern. A maximum of 500 with 120
            // local products adds 'Tu plan permite hasta 500 productos.'
            if (check.PlanMaxProducts is > 0 && check.LocalProducts <= check.PlanMaxProducts)
                lines.Add($"Tu plan permite hasta {check.PlanMaxProducts!.Value:N0} productos.");
        }
        else if (check.Path == CloudSetupPath.StartEmpty)
        {
            lines.Add("Se crea tu negocio en la nube con los usuarios de esta PC.");
        }
        else
        {
            lines.Add("Esta PC se conecta a los datos de " + check.BusinessName + " en la nube; no se sube nada.");
            // A backup line is listed only when joining with local data that isn't in MySQL,
            // matching the warning on the path screen.
            if (check.Path == CloudSetupPath.JoinPcWithLocalData && !check.LocalIsMySql)
                lines.Add("Antes de conectar se guarda un respaldo de esta PC.");
        }

        lines.Add("Esta PC queda en la sucursal " + branchName + ".");
        lines.Add("Al terminar, reiniciás PRIRATO para empezar a usar la nube.");
        return lines;
    }

    internal static string PrimaryActionLabel(CloudSetupPath path)
    {
        return CloudSetupService.UploadsData(path) ? "Subir datos y conectar" : "Conectar esta PC";
    }

    /// <summary>Aviso de límite de plan si los datos locales ya superan lo que permite el plan.</summary>
    internal static string? PlanLimitMessage(CloudWizardCheck check)
    {
        if (!CloudSetupService.UploadsData(check.Path))
            return null;
        var issues = CloudSetupService.PlanLimitIssues(
            check.LocalProducts, check.LocalImages, check.PlanMaxProducts, check.PlanMaxImages);
        if (issues.Count == 0)
            return null;
        return "Tu plan no alcanza para subir los datos de esta PC:\n• " +
               string.Join("\n• ", issues) +
               "\n\nActualizá el plan o reducí productos o imágenes para continuar.";
    }

    internal static string ResultTitle(CloudSetupPath path)
    {
        return CloudSetupService.UploadsData(path)
            ? "¡Listo! Tus datos ya están en la nube"
            : "¡Listo! Esta PC ya usa PRIRATO Nube";
    }

    /// <summary>
    /// A failure shows only the host's message. A success appends the backup location when one was
    /// returned, then the restart reminder.
    /// </summary>
    internal static string ResultMessage(CloudWizardOutcome outcome)
    {
        if (!outcome.Success)
            return outcome.Message;
        var backup = string.IsNullOrWhiteSpace(outcome.BackupPath)
            ? string.Empty : "\n\nEl respaldo de esta PC quedó en " + outcome.BackupPath + ".";
        return outcome.Message + backup + "\n\nReiniciá PRIRATO para empezar a usar la nube.";
    }

    /// <summary>
    /// Picks singular or plural. 1 gives '1 producto', while 0 or any larger count uses the plural
    /// with N0 digit grouping from the current culture.
    /// </summary>
    private static string Count(int value, string singular, string plural)
    {
        return value == 1 ? "1 " + singular : $"{value:N0} {plural}";
    }

    /// <summary>Un paso del avance, con su ícono de estado.</summary>
    internal sealed record StepView(string Text, string Icon);

    /// <summary>
    /// Bridges host progress reports to the window. Reports may arrive off the UI thread, so each
    /// one is routed to the window's dispatcher before any control is touched.
    /// </summary>
    private sealed class UiProgress : IProgress<CloudWizardProgress>
    {
        private readonly CloudConnectionWizardWindow _window;

        public UiProgress(CloudConnectionWizardWindow window)
        {
            _window = window;
        }

        public void Report(CloudWizardProgress value)
        {
            // Reports raised on the UI thread apply immediately and in order. Reports from other
            // threads are queued to the dispatcher without waiting.
            if (_window.Dispatcher.CheckAccess())
                _window.ShowProgress(value);
            else
                _window.Dispatcher.BeginInvoke(() => _window.ShowProgress(value));
        }
    }
}
