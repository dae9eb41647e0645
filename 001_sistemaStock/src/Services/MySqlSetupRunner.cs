/*
 * Runs an unattended MySQL server setup on Windows through the injected environment. It either
 * installs a fresh server or reuses an already registered service, then creates the database and
 * accounts and opens the firewall port. RunAsync seeds a RunState with the secrets to mask and
 * hands off to RunCoreAsync, which validates the input and chooses InstallAsync or ReuseAsync.
 * Each step reports Begin and Done through a Reporter and signals failure by throwing
 * MySqlSetupException. RunState is shared by every step: it holds the chosen folders, port,
 * service and reuse flags, the generated root password and which folders already existed, so Fail
 * can word the result and Cleanup can undo only what this run created.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;
using sistemaStock.Helpers;

namespace sistemaStock.Services;

/// <summary>
/// Orquestador de la instalación desatendida de MySQL. Encadena instalar/reutilizar
/// el servidor, escribir la configuración, crear las cuentas y abrir el firewall reportando
/// cada paso por IProgress.
///
/// <para>Manejo de secretos: el runner genera la contraseña de root (si el servidor es nuevo)
/// y enmascara la de root y la de la app en todos los mensajes que devuelve.</para>
/// </summary>
internal sealed class MySqlSetupRunner
{
    /// <summary>
    /// Supplies the folders, process runner, service control, download sources, hash, size and
    /// timeouts that every step reads.
    /// </summary>
    private readonly MySqlSetupEnvironment _env;

    /// <summary>Url del instalador oficial de Visual C++.</summary>
    private static readonly Uri VcRedistUrl = new("https://aka.ms/vs/17/release/vc_redist.x64.exe");

    internal MySqlSetupRunner(MySqlSetupEnvironment env) => _env = env;

    // -------------------------------------------------------------------- entrada + fallo

    /// <summary>
    /// Ejecuta toda la instalación sobre fachadas inyectadas. Nunca lanza: ante
    /// cualquier error devuelve un MySqlSetupResult con Ok=false, el paso que falló y un
    /// mensaje que indica los pasos manuales.
    /// </summary>
    public async Task<MySqlSetupResult> RunAsync(
        MySqlSetupRequest request, IProgress<MySqlSetupProgress>? progress, CancellationToken ct)
    {
        // Secrets are registered before anything runs, so even the earliest failure text is
        // masked. The app password is added unconditionally because Scrub ignores empty entries.
        var state = new RunState();
        state.Secrets.Add(request.AppPassword);
        if (!string.IsNullOrEmpty(request.ExistingRootPassword))
            state.Secrets.Add(request.ExistingRootPassword!);

        // Step failures, cancellation and unexpected errors all become a failed result instead of
        // an exception. Each path runs Cleanup before building that result.
        try
        {
            return await RunCoreAsync(request, new Reporter(progress), state, ct);
        }
        catch (MySqlSetupException ex)
        {
            // Logs the scrubbed title and message under the failing step, then cleans up and
            // returns the step so the caller can point at it.
            AppLog.Advertencia("MySqlSetup", ex.Step.ToString(), Scrub(ex.Title + ": " + ex.Message, state), "FALLO");
            Cleanup(state);
            return Fail(ex.Title, ex.Message, ex.Step, state);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Matches only when this run's token was cancelled. An OperationCanceledException from
            // any other source falls through to the generic handler below.
            Cleanup(state);
            return Fail("Instalación cancelada", "Se canceló la instalación de MySQL.", null, state);
        }
        catch (Exception ex)
        {
            // The log receives the exception object itself, while the returned message masks
            // secrets and points to the manual steps.
            AppLog.Error("MySqlSetup", "Run", "La instalación de MySQL falló con un error inesperado.", ex);
            Cleanup(state);
            return Fail(
                "Error inesperado",
                "La instalación de MySQL se detuvo por un error inesperado: " + Scrub(ex.Message, state) +
                "\n\nPodés seguir los pasos manuales: Ajustes › Base de datos › Configuración " +
                "manual y el Anexo A del manual.", null, state);
        }
    }

    // -------------------------------------------------------------------- núcleo

    private async Task<MySqlSetupResult> RunCoreAsync(
        MySqlSetupRequest request, Reporter report, RunState state, CancellationToken ct)
    {
        // Validation failures return plainly with no step. These early returns bypass Cleanup
        // because nothing has been written yet.
        ct.ThrowIfCancellationRequested();

        var invalidName = MySqlLanGuard.ValidateNames(request.DatabaseName, request.AppUser);
        if (invalidName != null)
            return Fail("Nombre no válido", invalidName.Message, null, state);

        if (string.IsNullOrEmpty(request.AppPassword))
        {
            return Fail("Falta la contraseña", "Falta la contraseña del usuario de PRIRATO " +
                "para el servidor MySQL.", null, state);
        }

        // Inspect reports Windows support, administrator rights and existing MySQL services.
        // Windows support is checked first, so a machine that fails both checks gets the Windows
        // message.
        var info = MySqlServerSetup.Inspect(_env);

        if (!info.SupportedWindows)
        {
            return Fail(
                "Windows no compatible",
                "MySQL 8.0 necesita Windows 10 o Windows Server 2016 (o posterior) y esta PC " +
                "tiene una versión más vieja, así que no se puede instalar automáticamente." + ManualStepsHint,
                null, state);
        }

        if (!info.IsAdministrator)
        {
            return Fail(
                "Faltan permisos de administrador",
                "Para instalar MySQL se necesitan permisos de administrador de Windows." + ManualStepsHint,
                null, state);
        }

        // If a PRIRATO service already exists, it is reused, and the download, extract and
        // initialize steps are skipped. Any other state installs fresh.
        return info.State == MySqlInstallState.PriratoService
            ? await ReuseAsync(request, info, report, state, ct)
            : await InstallAsync(request, info, report, state, ct);
    }

    private async Task<MySqlSetupResult> InstallAsync(
        MySqlSetupRequest request, MySqlInstallInspection info,
        Reporter report, RunState state, CancellationToken ct)
    {
        // ChooseFolders receives the occupancy test so it can avoid folders that already hold
        // data. A null result means no usable set was found, and nothing is written.
        var folders = MySqlServerSetup.ChooseFolders(_env.ProgramFilesDir, _env.CommonDataDir, _env.IsOccupied);
        if (folders == null)
        {
            // The manual-steps text is appended with its first letter lowercased so it continues
            // the sentence, turning "Podés" into "podés".
            return Fail(
                "Las carpetas de MySQL ya están en uso",
                "Ya hay datos de MySQL en las carpetas donde PRIRATO instalaría el servidor, y " +
                "por seguridad no se toca nada que ya tenga contenido.\n\nEscribinos a soporte o " +
                char.ToLowerInvariant(ManualSteps[0]) + ManualSteps.Substring(1),
                null, state);
        }
        state.Folders = folders;
        // Side-by-side is reported when the chosen folders say so or when any other MySQL service
        // was found.
        state.SideBySide = folders.SideBySide || info.OtherServices.Count > 0;

        var zipPath = Path.Combine(_env.WorkDir, MySqlServerSetup.ZipFileName);

        // A zip left by an earlier run counts as usable when its length matches the expected size.
        // Here that only lowers the space estimate: with a 300,000,000-byte zip already present,
        // freeNeeded is 1,200,000,000 − 300,000,000 = 900,000,000 bytes.
        var zipUsable = File.Exists(zipPath) && new FileInfo(zipPath).Length == _env.ZipBytes;
        var freeNeeded = 1_200_000_000L - (zipUsable ? _env.ZipBytes : 0L);
        long? free = null;
        // If free space cannot be read, free stays null and the disk check below is skipped
        // instead of blocking the install.
        try { free = _env.FreeBytes(); }
        catch (Exception ex)
        {
            AppLog.Advertencia("MySqlSetup", "Disk", "No se pudo leer el espacio libre: " + ex.GetType().Name);
        }

        if (free is { } actualFree && actualFree < freeNeeded)
        {
            return Fail(
                "Falta espacio en disco",
                $"Para instalar MySQL hacen falta unos {Gigabytes(freeNeeded)} GB libres en el disco " +
                $"del sistema y hay {Gigabytes(actualFree)} GB. Liberá espacio e intentá de nuevo.",
                null, state);
        }

        // A preferred port outside 1–65535, including 0, falls back to 3306. ChoosePort checks
        // availability against the ports of the other services, and InvalidOperationException
        // means no free port was found.
        int wantedPort = request.PreferredPort is > 0 and < 65536 ? request.PreferredPort : 3306;
        try
        {
            state.Port = MySqlServerSetup.ChoosePort(wantedPort, MySqlServerSetup.PortAvailability(_env, info.OtherServices));
        }
        catch (InvalidOperationException)
        {
            return Fail("No hay un puerto libre", "No se encontró un puerto TCP libre para MySQL (se probó del " +
                "3306 al 3399). Cerrá " +
                "programas que usen la red e intentá de nuevo.", null, state);
        }

        // Download and Visual C++ run before folder tracking starts. A failure in either leaves
        // TrackingFolders false, so Cleanup removes nothing.
        await DownloadAsync(zipPath, report, ct);
        await VisualCppAsync(report, ct);

        var mysqld = Path.Combine(folders.BaseDir, "bin", "mysqld.exe");
        // Tracking starts right before extraction, the first step that writes into the install
        // folders. From here on, Cleanup may delete what this run created.
        BeginTrackingFolders(state, folders);
        await ExtractAsync(zipPath, folders, mysqld, report, ct);
        ConfigureNew(folders, state.Port, report);
        await InitializeAsync(folders, mysqld, report, ct);
        // Once the service is registered, ServiceInstalled blocks Cleanup, and Fail tells the user
        // to reuse the service on the next run.
        await StartServiceAsync(folders, mysqld, state, report, ct);

        // The root password is generated only after the server is up and is registered as a secret
        // before use. Passing null as the existing root password makes CreateAccountsAsync log in
        // as root with the empty password left by initialization.
        var rootPassword = MySqlServerSetup.GeneratePassword();
        state.Secrets.Add(rootPassword);
        await CreateAccountsAsync(request, state, folders.IniPath, null, rootPassword, report, ct);

        var firewall = ApplyFirewall(state.Port, report);
        // The zip and the work folder are removed only after success. On other failures the zip
        // stays in place for a later run.
        TryDelete(zipPath);
        TryDeleteIfEmpty(_env.WorkDir);

        return new MySqlSetupResult
        {
            Ok = true,
            Title = "MySQL listo",
            Message = $"Se instaló MySQL 8.0.45 como servicio «MySQLPRIRATO» " +
                      $"en el puerto {state.Port}." + (state.SideBySide ? " Convive con otro MySQL de esta PC, que no se tocó." : ""),
            Port = state.Port,
            RootPassword = rootPassword,
            SideBySide = state.SideBySide,
            Firewall = firewall,
        };
    }

    /// <summary>
    /// The download is checked against the expected SHA-256 and byte count from the environment,
    /// with fractions reported under the Download step.
    /// </summary>
    private async Task DownloadAsync(string zipPath, Reporter report, CancellationToken ct)
    {
        report.Begin(MySqlSetupStep.Download, "Descargando MySQL");
        var downloader = new MySqlSetupDownloader(_env.HttpHandler, _env.RetryDelay);
        await downloader.DownloadAsync(_env.ZipSources, zipPath, _env.ZipSha256, _env.ZipBytes,
            report.Fraction(MySqlSetupStep.Download, "Descargando MySQL"), ct);
        report.Done(MySqlSetupStep.Download, "MySQL descargado y verificado");
    }

    /// <summary>
    /// Does nothing more when the runtime is already detected. The installer is downloaded with no
    /// hash or size (both null), so the signature check is what gates running it.
    /// IsVcRedistExitAccepted decides which exit codes pass.
    /// </summary>
    private async Task VisualCppAsync(Reporter report, CancellationToken ct)
    {
        report.Begin(MySqlSetupStep.VisualCpp, "Comprobando Visual C++");
        if (_env.IsVisualCppInstalled())
        {
            report.Done(MySqlSetupStep.VisualCpp, "Visual C++ ya está instalado");
            return;
        }

        var installer = Path.Combine(_env.WorkDir, "vc_redist.x64.exe");
        try
        {
            report.Begin(MySqlSetupStep.VisualCpp, "Descargando Visual C++");
            try
            {
                await new MySqlSetupDownloader(_env.HttpHandler, _env.RetryDelay).DownloadAsync(
                    new[] { VcRedistUrl }, installer, null, null,
                    report.Fraction(MySqlSetupStep.VisualCpp, "Descargando Visual C++"), ct);
            }
            catch (MySqlSetupException ex)
            {
                // The downloader's error is rethrown under the VisualCpp step, so the failure
                // points at this step rather than at Download.
                throw new MySqlSetupException(MySqlSetupStep.VisualCpp,
                    "No se pudo descargar Visual C++", ex.Message, ex);
            }

            if (!_env.VerifyMicrosoftSignature(installer))
            {
                throw new MySqlSetupException(MySqlSetupStep.VisualCpp,
                    "El instalador de Visual C++ no es confiable",
                    "El instalador de Visual C++ que se descargó no tiene la firma de Microsoft, " +
                    "así que no se ejecutó." + ManualStepsHint);
            }

            report.Begin(MySqlSetupStep.VisualCpp, "Instalando Visual C++");
            var outcome = await _env.RunProcess(installer, "/install /quiet /norestart", TimeSpan.FromMinutes(10), ct);
            if (outcome.TimedOut || !MySqlServerSetup.IsVcRedistExitAccepted(outcome.ExitCode))
            {
                throw new MySqlSetupException(MySqlSetupStep.VisualCpp,
                    "No se pudo instalar Visual C++",
                    $"El instalador de Visual C++ terminó con el código {outcome.ExitCode}. Instalalo a mano " +
                    "desde https://aka.ms/vs/17/release/vc_redist.x64.exe y volvé a intentar.");
            }

            // An accepted exit code is not enough: the runtime must also be detected afterwards,
            // otherwise the user is asked to restart Windows.
            if (!_env.IsVisualCppInstalled())
            {
                throw new MySqlSetupException(MySqlSetupStep.VisualCpp,
                    "Falta reiniciar Windows",
                    "Visual C++ se instaló pero Windows todavía no lo reconoce. Reiniciá la PC y volvé a " +
                    "abrir el asistente.");
            }
        }
        finally
        {
            // The installer file is deleted whether it succeeded, failed or was rejected by the
            // signature check.
            TryDelete(installer);
        }
        report.Done(MySqlSetupStep.VisualCpp, "Visual C++ instalado");
    }

    /// <summary>Recuerda si las carpetas ya existían antes de la instalación (para no borrar instalaciones ajenas al fallar).</summary>
    private void BeginTrackingFolders(RunState state, MySqlSetupFolders folders)
    {
        // These snapshots are what RemoveCreated later uses to choose between deleting a folder
        // and only emptying it.
        state.BaseDirExisted = Directory.Exists(folders.BaseDir);
        state.DataDirExisted = Directory.Exists(folders.DataDir);
        state.IniDirExisted = Directory.Exists(Path.GetDirectoryName(folders.IniPath)!);
        state.TrackingFolders = true;
    }

    private async Task ExtractAsync(
        string zipPath, MySqlSetupFolders folders, string mysqld, Reporter report, CancellationToken ct)
    {
        report.Begin(MySqlSetupStep.Extract, "Copiando los archivos de MySQL");
        try
        {
            var fractions = report.Fraction(MySqlSetupStep.Extract, "Copiando los archivos de MySQL");
            // Extraction runs on the thread pool with the fraction reporter and the token.
            // InvalidDataException marks a malformed archive, while IO and access errors become a
            // copy failure that names the target folder.
            await Task.Run(() => MySqlServerSetup.ExtractSlimCopy(zipPath, folders.BaseDir, fractions, ct), ct);
        }
        catch (InvalidDataException ex)
        {
            // El zip llegó corrupto a pesar de la verificación: se descarta para que la próxima corrida lo baje de nuevo.
            TryDelete(zipPath);
            throw new MySqlSetupException(MySqlSetupStep.Extract,
                "El archivo de MySQL no es válido",
                "El archivo descargado de MySQL tiene un contenido inesperado, así que se descartó. " +
                "Intentá de nuevo.", ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new MySqlSetupException(MySqlSetupStep.Extract,
                "No se pudieron copiar los archivos de MySQL",
                $"No se pudieron copiar los archivos de MySQL a «{folders.BaseDir}» " +
                $"({ex.Message.TrimEnd('.')}). Revisá el espacio del disco y que ningún antivirus " +
                "esté bloqueando la carpeta.", ex);
        }

        // A clean extraction is still rejected when the server binary is absent, because
        // initialization and the service both run mysqld.
        if (!File.Exists(mysqld))
        {
            throw new MySqlSetupException(MySqlSetupStep.Extract,
                "Falta mysqld.exe",
                "El archivo de MySQL no trae el servidor (mysqld.exe), así que no se puede continuar. " +
                "Intentá de nuevo.");
        }

        report.Done(MySqlSetupStep.Extract, "Archivos de MySQL copiados");
    }

    private void ConfigureNew(MySqlSetupFolders folders, int port, Reporter report)
    {
        report.Begin(MySqlSetupStep.Configure, "Escribiendo la configuración (my.ini)");
        try
        {
            // The buffer pool size comes from MySqlIniFile's recommendation. The ini directory is
            // created first because it may not exist yet, and the file is written as UTF-8 without
            // a byte-order mark.
            var ini = MySqlServerSetup.BuildIni(folders, port, MySqlIniFile.RecommendedBufferPoolSize());
            Directory.CreateDirectory(Path.GetDirectoryName(folders.IniPath)!);
            File.WriteAllText(folders.IniPath, ini, new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new MySqlSetupException(MySqlSetupStep.Configure,
                "No se pudo escribir la configuración",
                $"No se pudo escribir «{folders.IniPath}» ({ex.Message.TrimEnd('.')}).", ex);
        }
        report.Done(MySqlSetupStep.Configure, "Configuración escrita");
    }

    private async Task InitializeAsync(MySqlSetupFolders folders, string mysqld, Reporter report, CancellationToken ct)
    {
        report.Begin(MySqlSetupStep.Initialize, "Preparando la base de datos de MySQL");
        // --initialize-insecure creates a root account with an empty password, which is why the
        // fresh account step connects as root with an empty string. The ini path is quoted so
        // spaces in it survive.
        var outcome = await _env.RunProcess(
            mysqld, "--defaults-file=\"" + folders.IniPath + "\" --initialize-insecure --console",
            TimeSpan.FromMinutes(5), ct);

        // Success needs all three: no timeout, exit code 0 and mysql.ibd present in the data
        // folder. Only the last 1500 characters of the output reach the log.
        if (outcome.TimedOut || outcome.ExitCode != 0 ||
            !File.Exists(Path.Combine(folders.DataDir, "mysql.ibd")))
        {
            AppLog.Advertencia("MySqlSetup", "Initialize",
                $"mysqld --initialize terminó con código {outcome.ExitCode}. Salida: {Truncate(outcome.Output, 1500)}");
            throw new MySqlSetupException(MySqlSetupStep.Initialize,
                "No se pudo preparar MySQL",
                outcome.TimedOut
                    ? "MySQL tardó demasiado en preparar su base de datos y se detuvo."
                    : $"MySQL no pudo preparar su base de datos (código {outcome.ExitCode}). Suele pasar por " +
                      "falta de Visual C++, de espacio o por un antivirus que bloquea archivos. Revisá eso e " +
                      "intentá de nuevo.");
        }
        report.Done(MySqlSetupStep.Initialize, "Base de datos de MySQL preparada");
    }

    private async Task StartServiceAsync(
        MySqlSetupFolders folders, string mysqld, RunState state, Reporter report, CancellationToken ct)
    {
        report.Begin(MySqlSetupStep.Service, "Registrando el servicio MySQLPRIRATO");
        try
        {
            await _env.Services.InstallAsync(mysqld, folders.IniPath, "MySQLPRIRATO", ct);
            state.ServiceInstalled = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Advertencia("MySqlSetup", "Service", "No se pudo registrar el servicio: " + Scrub(ex.Message, state));
            // Registration may have created the service before throwing, so Windows is asked
            // whether it exists. That answer decides whether Cleanup must leave the folders alone,
            // and SafeServiceExists answers false when the query itself fails.
            state.ServiceInstalled = SafeServiceExists();
            throw new MySqlSetupException(MySqlSetupStep.Service,
                "No se pudo registrar el servicio de MySQL",
                "Windows no permitió registrar el servicio «MySQLPRIRATO». " +
                "Revisá que no lo tenga bloqueado un antivirus e intentá de nuevo.", ex);
        }

        await StartAndWaitAsync(state, folders.DataDir, ct);
        report.Done(MySqlSetupStep.Service, "Servicio de MySQL iniciado");
    }

    private bool SafeServiceExists()
    {
        try { return _env.Services.Exists("MySQLPRIRATO"); }
        catch { return false; }
    }

    /// <summary>
    /// Used after registration, on restart and on reuse. On reuse dataDir is null, which drops the
    /// error-log hint from the failure text.
    /// </summary>
    private async Task StartAndWaitAsync(RunState state, string? dataDir, CancellationToken ct)
    {
        try
        {
            await _env.Services.StartAsync("MySQLPRIRATO", ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Advertencia("MySqlSetup", "Service", "No se pudo iniciar el servicio: " + Scrub(ex.Message, state));
            throw ServiceNotRunning(state.Port, dataDir, ex);
        }
        // A start call that returns is not taken as readiness; the port must first accept a TCP
        // connection.
        await WaitForPortAsync(state.Port, dataDir, ct);
    }

    private MySqlSetupException ServiceNotRunning(int port, string? dataDir, Exception? inner = null) =>
        new(MySqlSetupStep.Service, "MySQL no arrancó",
            $"El servicio «MySQLPRIRATO» no llegó a iniciar en el puerto {port}." +
            (dataDir != null
                ? " El registro de errores de MySQL está en «" + dataDir + "» (archivo .err): si no lo " +
                  "podés resolver, escribinos a soporte con ese archivo."
                : ""),
            inner);

    private async Task WaitForPortAsync(int port, string? dataDir, CancellationToken ct)
    {
        // Polls loopback every 300 ms until a TCP connection succeeds. The deadline is checked
        // only after a failed attempt, so at least one connection is always tried. Cancellation is
        // checked at the top of each round.
        var deadline = DateTime.UtcNow + _env.PortWaitTimeout;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(System.Net.IPAddress.Loopback, port, ct);
                return;
            }
            catch (SocketException)
            {
                // todavía no acepta conexiones
            }

            if (DateTime.UtcNow >= deadline)
                throw ServiceNotRunning(port, dataDir);
            await Task.Delay(300, ct);
        }
    }

    // -------------------------------------------------------------------- cuentas

    private async Task CreateAccountsAsync(
        MySqlSetupRequest request, RunState state, string iniPath, string? existingRootPassword,
        string rootPassword, Reporter report, CancellationToken ct)
    {
        // A non-null existing root password selects the reuse statements and logs in with it. Null
        // selects the fresh statements and the empty root password.
        var reuse = existingRootPassword != null;
        report.Begin(MySqlSetupStep.Accounts, "Creando la base de datos y los usuarios");
        try
        {
            await using var root = await OpenAsync(state.Port, "root",
                reuse ? existingRootPassword! : "", database: null, ct);
            var statements = reuse
                ? MySqlSetupAccounts.ReuseStatements(request.DatabaseName, request.AppUser)
                : MySqlSetupAccounts.FreshStatements(request.DatabaseName, request.AppUser);
            // The callback stores the generated root password in state only on the fresh path, and
            // ??= keeps the first value if it runs more than once. From then on, failed results
            // carry that password too.
            await MySqlSetupAccounts.ExecuteAsync(root, statements, rootPassword, request.AppPassword,
                _ => { if (!reuse) state.RootPassword ??= rootPassword; }, ct);
        }
        catch (MySqlException ex)
        {
            // Only MySqlException is translated here; other exceptions keep their type and reach
            // RunAsync's handlers.
            throw AccountsFailure(ex, reuse, state);
        }

        report.Begin(MySqlSetupStep.Accounts, "Reiniciando MySQL con el acceso para las otras PC");
        // skip-name-resolve is added only after the accounts exist, and the restart that follows
        // applies it.
        MySqlIniFile.Upsert(iniPath, new Dictionary<string, string>
        {
            ["skip-name-resolve"] = "1",
        });

        await RestartAsync(state, ct);
        await VerifyAppLoginAsync(request, state.Port, ct);
        report.Done(MySqlSetupStep.Accounts, "Base de datos y usuarios listos");
    }

    private async Task RestartAsync(RunState state, CancellationToken ct)
    {
        try
        {
            // A stop failure is reported under the Accounts step because the accounts already
            // exist at this point.
            await _env.Services.StopAsync("MySQLPRIRATO", ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Advertencia("MySqlSetup", "Service", "No se pudo detener el servicio: " + Scrub(ex.Message, state));
            throw new MySqlSetupException(MySqlSetupStep.Accounts,
                "No se pudo reiniciar MySQL",
                "Las cuentas se crearon, pero no se pudo reiniciar el servicio «MySQLPRIRATO" +
                "» para aplicar el acceso de las otras PC. Reinicialo desde Servicios de Windows.", ex);
        }
        // On the reuse path Folders is null, so a start failure here carries no data-folder hint.
        await StartAndWaitAsync(state, state.Folders?.DataDir, ct);
    }

    private async Task VerifyAppLoginAsync(MySqlSetupRequest request, int port, CancellationToken ct)
    {
        try
        {
            await using var conn = await OpenAsync(port, request.AppUser, request.AppPassword, request.DatabaseName, ct);
            await using var cmd = new MySqlCommand("SELECT 1", conn);
            await cmd.ExecuteScalarAsync(ct);
        }
        catch (MySqlException ex)
        {
            AppLog.Advertencia("MySqlSetup", "Accounts", $"El usuario de la app no pudo entrar (código {(int)ex.ErrorCode}).");
            throw new MySqlSetupException(MySqlSetupStep.Accounts,
                "El usuario de PRIRATO no pudo entrar",
                $"El usuario «{request.AppUser}» se creó pero no pudo entrar a la base «{request.DatabaseName}» " +
                $"por 127.0.0.1 (error {(int)ex.ErrorCode}). Revisá el servicio MySQL y probá la conexión " +
                "desde Ajustes › Base de datos.", ex);
        }
    }

    /// <summary>ER_ACCESS_DENIED_NO_PASSWORD_ERROR (1698): MySqlConnector no le da nombre.</summary>
    private const MySqlErrorCode AccessDeniedNoPassword = (MySqlErrorCode)1698;

    // Un error de credenciales o permisos no se reintenta; cualquier otro error
    // se reintenta mientras MySQL arranca.
    private static bool IsAuthenticationError(MySqlException ex) =>
        ex.ErrorCode is MySqlErrorCode.DatabaseAccessDenied
                     or MySqlErrorCode.AccessDenied
                     or MySqlErrorCode.HostNotPrivileged
                     or MySqlErrorCode.NotSupportedAuthMode
                     or AccessDeniedNoPassword;

    /// <summary>
    /// Abre una conexión TCP a 127.0.0.1 con máximo 8 intentos. El caller es dueño de la
    /// conexión devuelta y debe disponerla de inmediato.
    /// </summary>
    private async Task<MySqlConnection> OpenAsync(int port, string user, string password, string? database, CancellationToken ct)
    {
        // Pooling is off, so every attempt opens a new physical connection. Public key retrieval
        // is allowed only for root, and the connection uses utf8mb4.
        var builder = new MySqlConnectionStringBuilder
        {
            Server = "127.0.0.1",
            Port = (uint)port,
            UserID = user,
            Password = password,
            Pooling = false,
            ConnectionTimeout = 15,
            DefaultCommandTimeout = 120,
            AllowPublicKeyRetrieval = user == "root",
            CharacterSet = "utf8mb4",
        };
        if (database != null) builder.Database = database;

        const int maxAttempts = 8;
        // Attempts run from 1 to 8. A non-authentication MySqlException on attempts 1–7 disposes
        // the connection, waits RetryDelay (250 ms when that is zero or negative) and retries.
        // Authentication errors, the eighth failure and any other exception dispose and rethrow.
        // At 250 ms the waits add up to 7 × 250 = 1,750 ms, on top of up to 15 s of connect
        // timeout per attempt.
        for (int attempt = 1; ; attempt++)
        {
            var connection = new MySqlConnection(builder.ConnectionString);
            try
            {
                await connection.OpenAsync(ct);
                return connection;
            }
            // Sólo un error distinto de credenciales reintenta mientras MySQL arranca.
            catch (MySqlException ex) when (!IsAuthenticationError(ex) && attempt < maxAttempts)
            {
                await connection.DisposeAsync();
                AppLog.Info("MySqlSetup", "Connect",
                    $"MySQL todavía no acepta conexiones (código {(int)ex.ErrorCode}); se reintenta.");
                await Task.Delay(_env.RetryDelay > TimeSpan.Zero ? _env.RetryDelay : TimeSpan.FromMilliseconds(250), ct);
            }
            catch
            {
                await connection.DisposeAsync();
                throw;
            }
        }
    }

    /// <summary>
    /// Maps 1045 to a wrong-password message that depends on reuse, 1130 to a host-restriction
    /// message, and anything else to a generic message carrying the scrubbed server text.
    /// </summary>
    private MySqlSetupException AccountsFailure(MySqlException ex, bool reuse, RunState state)
    {
        var code = (int)ex.ErrorCode;
        AppLog.Advertencia("MySqlSetup", "Accounts", $"No se pudieron crear las cuentas (código {code}): {Scrub(ex.Message, state)}");

        if (code == (int)MySqlErrorCode.AccessDenied)
        {
            return new MySqlSetupException(MySqlSetupStep.Accounts,
                reuse ? "Contraseña de root incorrecta" : "MySQL rechazó el acceso de root",
                reuse
                    ? "MySQL rechazó la contraseña de root. Revisala e intentá de nuevo: no se cambió nada " +
                      "en el servidor."
                    : "MySQL rechazó el acceso de root recién instalado. Volvé a abrir el asistente para " +
                      "reutilizar el servicio con su contraseña de root.", ex);
        }
        if (code == (int)MySqlErrorCode.HostNotPrivileged)
        {
            return new MySqlSetupException(MySqlSetupStep.Accounts,
                "Root no puede entrar desde esta PC",
                "El servidor MySQL no deja entrar a root por 127.0.0.1 (error 1130): tiene activado " +
                "skip-name-resolve y root solo existe como «localhost». Quitá esa línea del my.ini, " +
                "reiniciá el servicio e intentá de nuevo.", ex);
        }
        return new MySqlSetupException(MySqlSetupStep.Accounts,
            "No se pudieron crear los usuarios de MySQL",
            $"MySQL devolvió un error al crear la base y los usuarios (error {code}): " +
            $"{Scrub(ex.Message, state)}", ex);
    }

    // -------------------------------------------------------------------- reutilizar

    private async Task<MySqlSetupResult> ReuseAsync(
        MySqlSetupRequest request, MySqlInstallInspection info,
        Reporter report, RunState state, CancellationToken ct)
    {
        // Null means no root password was given, and reuse is refused. An empty string is accepted
        // and means root still has no password, as the failure note for a registered service
        // advises.
        if (request.ExistingRootPassword == null)
        {
            return Fail(
                "Falta la contraseña de root",
                "Esta PC ya tiene el servicio «MySQLPRIRATO». Para reutilizarlo sin " +
                "reinstalar hace falta la contraseña de root de ese servidor.", null, state);
        }

        // The service must name an ini file that exists, because its settings are edited in place.
        var iniPath = _env.FindConfigPath("MySQLPRIRATO");
        if (iniPath == null || !File.Exists(iniPath))
        {
            return Fail(
                "No se encontró el my.ini del servicio",
                "El servicio «MySQLPRIRATO» no indica un my.ini que exista, así " +
                "que no se lo puede configurar sin reinstalar." + ManualStepsHint, null, state);
        }

        // Reused is set before anything else can fail, so Cleanup never deletes the existing
        // server's folders and Fail leaves out the reinstall note.
        state.Reused = true;
        state.Port = info.PriratoPort ?? 3306;
        state.SideBySide = info.OtherServices.Count > 0;

        // Los pasos de descarga, VC++ y extracción quedan resueltos sin tocar nada.
        report.Done(MySqlSetupStep.Download, "Ya está instalado en esta PC");
        report.Done(MySqlSetupStep.VisualCpp, "Ya está instalado en esta PC");
        report.Done(MySqlSetupStep.Extract, "Ya está instalado en esta PC");

        report.Begin(MySqlSetupStep.Configure, "Comprobando el servicio y el acceso de root");
        // The service is started and its port awaited before root is probed, so a stopped service
        // is brought up first.
        await StartAndWaitAsync(state, null, ct);

        try
        {
            // The probe connection is opened and disposed at once. It only proves that the root
            // password works before the ini is touched, so a wrong password leaves the server
            // unchanged.
            await using var probe = await OpenAsync(state.Port, "root", request.ExistingRootPassword, null, ct);
        }
        catch (MySqlException ex)
        {
            throw AccountsFailure(ex, reuse: true, state);
        }

        // The ini is backed up before Upsert makes the server listen on all interfaces, raises
        // max_connect_errors and sets the utf8mb4 server defaults.
        BackupIni(iniPath);
        MySqlIniFile.Upsert(iniPath, new Dictionary<string, string>
        {
            ["bind-address"] = "0.0.0.0",
            ["max_connect_errors"] = "10000",
            ["character-set-server"] = "utf8mb4",
            ["collation-server"] = "utf8mb4_unicode_ci",
        });

        report.Done(MySqlSetupStep.Configure, "Configuración ajustada");
        report.Done(MySqlSetupStep.Initialize, "Ya está instalado en esta PC");
        report.Done(MySqlSetupStep.Service, "Servicio de MySQL en marcha");

        // An empty root password causes a new one to be generated and masked, and the account step
        // then runs the fresh statements with an empty login. A non-empty password is used as
        // given, and because the reuse path never stores it, state.RootPassword stays null.
        var rootPassword = request.ExistingRootPassword.Length == 0
            ? MySqlServerSetup.GeneratePassword()
            : request.ExistingRootPassword;
        var rootIsNew = request.ExistingRootPassword.Length == 0;
        if (rootIsNew) state.Secrets.Add(rootPassword);

        await CreateAccountsAsync(request, state, iniPath,
            existingRootPassword: rootIsNew ? null : request.ExistingRootPassword,
            rootPassword, report, ct);

        var firewall = ApplyFirewall(state.Port, report);
        return new MySqlSetupResult
        {
            Ok = true,
            Title = "MySQL listo",
            Message = $"Se reutilizó el servicio «MySQLPRIRATO» que ya estaba instalado " +
                      $"(puerto {state.Port}), sin reinstalar nada, y se lo dejó listo para las otras PC.",
            Port = state.Port,
            ReusedExisting = true,
            SideBySide = state.SideBySide,
            RootPassword = state.RootPassword,
            Firewall = firewall,
        };
    }

    /// <summary>Copia el my.ini original (una sola vez) antes de modificarlo al reutilizar.</summary>
    private static void BackupIni(string iniPath)
    {
        try
        {
            // The backup is written only if none exists, so a later run keeps that first copy. A
            // failed copy is logged and does not stop the setup.
            var backup = iniPath + ".prirato-backup";
            if (!File.Exists(backup)) File.Copy(iniPath, backup);
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("MySqlSetup", "Configure", "No se pudo guardar una copia del my.ini: " + ex.GetType().Name);
        }
    }

    private FirewallRuleResult? ApplyFirewall(int port, Reporter report)
    {
        // Without a firewall delegate, the Firewall step is never reported and the result holds
        // null.
        if (_env.ApplyFirewall == null) return null; // llamadores sin firewall configurado

        report.Begin(MySqlSetupStep.Firewall, "Abriendo el puerto en el firewall de Windows");
        FirewallRuleResult result;
        try
        {
            result = _env.ApplyFirewall(port);
        }
        catch (Exception ex)
        {
            // Any exception becomes a not-opened result carrying the reason, so a firewall problem
            // never fails an otherwise finished setup.
            result = new FirewallRuleResult(false, false,
                $"No se pudo abrir el puerto {port} en el firewall de Windows ({ex.Message.TrimEnd('.')}).");
        }

        report.Done(MySqlSetupStep.Firewall, result.Opened ? "Puerto abierto en el firewall" : "No se pudo abrir el puerto en el firewall");
        return result;
    }

    // -------------------------------------------------------------------- resultado + limpieza

    private static MySqlSetupResult Fail(string title, string message, MySqlSetupStep? step, RunState state)
    {
        // Only a service registered by this run gets the note, never a reused one. The wording
        // depends on whether a root password had been generated yet.
        if (state.ServiceInstalled && !state.Reused)
        {
            // El servicio quedó instalado: esta aclaración evita que se reintente
            // una instalación nueva en lugar de reutilizarlo.
            message += "\n\nEl servicio «MySQLPRIRATO» quedó instalado en esta PC: " +
                       "al volver a abrir el asistente se lo reutiliza." + (state.RootPassword != null
                ? " La contraseña de root ya se generó: anotala, la vas a necesitar."
                : " Como root todavía no tiene contraseña, en ese paso dejala vacía.");
        }

        // Only the message is scrubbed; the title is used as given, and RootPassword is returned
        // unmasked in its own field.
        return new MySqlSetupResult
        {
            Ok = false,
            Title = title,
            Message = Scrub(message, state),
            FailedStep = step,
            Port = state.Port,
            SideBySide = state.SideBySide,
            ReusedExisting = state.Reused,
            RootPassword = state.RootPassword,
        };
    }

    private static string Scrub(string text, RunState state)
    {
        foreach (var secret in state.Secrets)
        {
            // Empty secrets are skipped because string.Replace rejects an empty search value.
            // Example: with the secret "abc", "user abc denied" becomes "user *** denied".
            if (secret.Length > 0) text = text.Replace(secret, "***", StringComparison.Ordinal);
        }
        return text;
    }

    /// <summary>
    /// Quita las carpetas que esta corrida creó (instalación nueva fallida). Si el servicio
    /// quedó registrado o se reutilizó uno existente no se elimina nada.
    /// </summary>
    private void Cleanup(RunState state)
    {
        // Nothing is removed once a service is registered or reused, before tracking has begun, or
        // when no folders were chosen.
        if (state.ServiceInstalled || state.Reused || !state.TrackingFolders || state.Folders == null) return;

        try
        {
            var folders = state.Folders;
            // The data folder goes first, then the ini file, then the base folder. The ini folder
            // goes last, and only when this run created it and it is now empty.
            RemoveCreated(folders.DataDir, state.DataDirExisted);
            TryDelete(folders.IniPath);
            RemoveCreated(folders.BaseDir, state.BaseDirExisted);

            var iniDir = Path.GetDirectoryName(folders.IniPath)!;
            if (!state.IniDirExisted) TryDeleteIfEmpty(iniDir);
            AppLog.Info("MySqlSetup", "Cleanup", "Se quitaron las carpetas que esta instalación había creado.");
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("MySqlSetup", "Cleanup", "No se pudo limpiar por completo: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Borra la carpeta entera si no existía antes de esta corrida; si ya existía,
    /// solo vacía su contenido y conserva la carpeta.
    /// </summary>
    private static void RemoveCreated(string directory, bool existedBefore)
    {
        // Folders that already existed are emptied rather than deleted. Entries are captured with
        // ToList before any deletion so the loop never enumerates a changing folder.
        if (!Directory.Exists(directory)) return;
        if (!existedBefore)
        {
            Directory.Delete(directory, recursive: true);
            return;
        }

        foreach (var entry in Directory.EnumerateFileSystemEntries(directory).ToList())
        {
            if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
            else File.Delete(entry);
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* el archivo queda en disco hasta la próxima corrida; no es un error */ }
    }

    private static void TryDeleteIfEmpty(string directory)
    {
        try
        {
            // The folder is deleted only when it exists and has no entries; any error is ignored.
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
        }
        catch { }
    }

    private static readonly CultureInfo Spanish = new("es-AR");

    /// <summary>
    /// Divides by 10^9 and formats with one decimal in Argentine Spanish, so 1,200,000,000 bytes
    /// prints as "1,2".
    /// </summary>
    private static string Gigabytes(long bytes) => (bytes / 1e9).ToString("0.0", Spanish);

    /// <summary>
    /// Keeps the tail, not the head: a 2,000-character output passes only its last 1,500
    /// characters.
    /// </summary>
    private static string Truncate(string text, int max) =>
        text.Length <= max ? text : text[^max..];

    /// <summary>Punteros a la receta manual: la pantalla de error siempre deja esta salida.</summary>
    private const string ManualSteps =
        "Podés seguir los pasos manuales: Ajustes › Base de datos › Configuración manual " +
        "y el Anexo A del manual.";

    private const string ManualStepsHint = "\n\n" + ManualSteps;

    // -------------------------------------------------------------------- estado interno

    private sealed class RunState
    {
        /// <summary>
        /// Mutable per-run state, created in RunAsync and passed to every step. The
        /// folder-existence flags mean something only once TrackingFolders is true.
        /// </summary>
        public MySqlSetupFolders? Folders;
        public bool TrackingFolders;
        public bool BaseDirExisted;
        public bool DataDirExisted;
        public bool IniDirExisted;
        public int Port;
        /// <summary>
        /// ServiceInstalled and Reused each veto Cleanup. RootPassword is set only by the fresh
        /// account callback, and Secrets holds every value Scrub masks.
        /// </summary>
        public bool ServiceInstalled;
        public bool Reused;
        public bool SideBySide;
        public string? RootPassword;
        public readonly List<string> Secrets = new();
    }

    /// <summary>
    /// Publica cada paso al callback y lo deja en el log.
    /// </summary>
    private sealed class Reporter
    {
        /// <summary>
        /// Every Begin and Done is logged as well as reported, and Done marks its step completed.
        /// With a null progress, only logging happens.
        /// </summary>
        private readonly IProgress<MySqlSetupProgress>? _progress;

        internal Reporter(IProgress<MySqlSetupProgress>? progress) => _progress = progress;

        internal void Begin(MySqlSetupStep step, string text)
        {
            AppLog.Info("MySqlSetup", step.ToString(), text);
            _progress?.Report(new MySqlSetupProgress(step, text, false));
        }

        internal void Done(MySqlSetupStep step, string text)
        {
            AppLog.Info("MySqlSetup", step.ToString(), text, "OK");
            _progress?.Report(new MySqlSetupProgress(step, text, true));
        }

        /// <summary>
        /// Fraction reports keep the step and text, are marked not completed, and attach the
        /// fraction.
        /// </summary>
        internal IProgress<double> Fraction(MySqlSetupStep step, string text) =>
            new FractionProgress(f => _progress?.Report(new MySqlSetupProgress(step, text, false, f)));
    }

    /// <summary>
    /// IProgress&lt;double&gt; que invoca un delegado directo sin pasar por el contexto de
    /// sincronización.
    /// </summary>
    private sealed class FractionProgress : IProgress<double>
    {
        /// <summary>
        /// Fraction updates call the outer progress directly from the reporting thread, so any
        /// marshalling is left to that outer IProgress.
        /// </summary>
        private readonly Action<double> _handler;

        internal FractionProgress(Action<double> handler) => _handler = handler;

        public void Report(double value) => _handler(value);
    }
}
