/*
 * Implements IMySqlServiceControl on Windows. It installs the MySQL service by running mysqld, and
 * it starts, stops and finds services through ServiceController.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace sistemaStock.Services;

/// <summary>Servicios reales: mysqld --install y el administrador de servicios de Windows.</summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsMySqlServiceControl : IMySqlServiceControl
{
    /// <summary>
    /// How long StartAsync and StopAsync wait for the target status before WaitForStatus throws.
    /// </summary>
    private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(90);

    public async Task InstallAsync(string mysqldPath, string iniPath, string serviceName, CancellationToken ct)
    {
        // The ini path is quoted so paths with spaces reach mysqld intact. The process is limited
        // to two minutes.
        var outcome = await MySqlSetupEnvironment.RunProcessAsync(
            mysqldPath, $"--install {serviceName} --defaults-file=\"{iniPath}\"", TimeSpan.FromMinutes(2), ct);
        // Fails on a timeout or a nonzero exit code, or when the service is still not registered
        // afterwards. The message includes mysqld's output.
        if (outcome.TimedOut || outcome.ExitCode != 0 || !Exists(serviceName))
        {
            throw new InvalidOperationException(
                $"mysqld --install terminó con el código {outcome.ExitCode}: {outcome.Output.Trim()}");
        }
    }

    /// <summary>
    /// The token only prevents the work from starting. Once running, the wait is not interrupted.
    /// </summary>
    public Task StartAsync(string serviceName, CancellationToken ct) => Task.Run(() =>
    {
        using var service = new ServiceController(serviceName);
        if (service.Status == ServiceControllerStatus.Running) return;
        // A service already starting is not started again; the code only waits for it.
        if (service.Status != ServiceControllerStatus.StartPending) service.Start();
        service.WaitForStatus(ServiceControllerStatus.Running, StatusTimeout);
    }, ct);

    public Task StopAsync(string serviceName, CancellationToken ct) => Task.Run(() =>
    {
        using var service = new ServiceController(serviceName);
        if (service.Status == ServiceControllerStatus.Stopped) return;
        // A service already stopping is not stopped again; the code waits up to StatusTimeout.
        if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, StatusTimeout);
    }, ct);

    public bool Exists(string serviceName) =>
        ServiceController.GetServices().Any(s =>
        {
            // Service names are compared ignoring case.
            using (s) return string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase);
        });
}
