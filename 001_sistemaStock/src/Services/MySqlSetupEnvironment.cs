using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using sistemaStock.Helpers;

namespace sistemaStock.Services;

/// <summary>
/// Lo que la inspección de la instalación de MySQL lee de esta PC: servicios, my.ini de cada
/// servicio, VC++, permisos, Windows, espacio libre y puertos. Los tests fijan cada dato.
/// </summary>
internal sealed class MySqlSetupEnvironment
{
    public Func<IReadOnlyList<(string Name, string PathName)>> ListServices { get; init; } = () => Array.Empty<(string, string)>();
    public Func<string, string?> FindConfigPath { get; init; } = _ => null;
    public Func<bool> IsVisualCppInstalled { get; init; } = () => false;
    public Func<bool> IsAdministrator { get; init; } = () => false;
    public Func<Version> WindowsVersion { get; init; } = () => Environment.OSVersion.Version;
    public Func<long> FreeBytes { get; init; } = () => 0L;
    public Func<int, bool> IsPortFree { get; init; } = MySqlServerSetup.IsPortFree;

    // Lo que la instalación usa además de la inspección: carpetas, descarga, procesos, servicio y firewall.
    public string ProgramFilesDir { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    public string CommonDataDir { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    public Func<string, bool> IsOccupied { get; init; } = MySqlServerSetup.IsOccupied;
    public string WorkDir { get; init; } = Path.Combine(Path.GetTempPath(), "PRIRATO", "MySqlSetup");
    public IReadOnlyList<Uri> ZipSources { get; init; } = MySqlServerSetup.ZipSources;
    public string ZipSha256 { get; init; } = MySqlServerSetup.ZipSha256;
    public long ZipBytes { get; init; } = MySqlServerSetup.ZipBytes;
    /// <summary>null = la red real; los tests ponen un handler que responde sin salir de la PC.</summary>
    public HttpMessageHandler? HttpHandler { get; init; }
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan PortWaitTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public Func<string, bool> VerifyMicrosoftSignature { get; init; } = _ => false;
    public Func<string, string, TimeSpan, CancellationToken, Task<MySqlProcessOutcome>> RunProcess { get; init; } = RunProcessAsync;
    public IMySqlServiceControl Services { get; init; }
    /// <summary>null = no se toca el firewall.</summary>
    public Func<int, FirewallRuleResult>? ApplyFirewall { get; init; }

    private static readonly Regex DefaultsFileRegex = new(
        "--defaults-file\\s*=\\s*(?:\"(?<path>[^\"]+)\"|(?<path>\\S+))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Los datos reales de esta PC.</summary>
    [SupportedOSPlatform("windows")]
    internal static MySqlSetupEnvironment CreateDefault() => new()
    {
        ListServices = ReadServices,
        FindConfigPath = service => ParseDefaultsFile(
            ReadServices().FirstOrDefault(s => string.Equals(s.Name, service, StringComparison.OrdinalIgnoreCase)).PathName),
        IsVisualCppInstalled = ReadVisualCppInstalled,
        IsAdministrator = () =>
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        },
        WindowsVersion = () => Environment.OSVersion.Version,
        FreeBytes = () =>
        {
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return new DriveInfo(Path.GetPathRoot(programData) ?? programData).AvailableFreeSpace;
        },
        IsPortFree = MySqlServerSetup.IsPortFree,
        VerifyMicrosoftSignature = IsSignedByMicrosoft,
        Services = new WindowsMySqlServiceControl(),
        ApplyFirewall = port => LanFirewallRule.Apply(port, MySqlServerSetup.ServiceName)
    };

    /// <summary>
    /// Corre un programa sin ventana y junta su salida. Al vencer el plazo lo termina y
    /// devuelve TimedOut (el código de salida queda en -1).
    /// </summary>
    internal static async Task<MySqlProcessOutcome> RunProcessAsync(
        string fileName, string arguments, TimeSpan timeout, CancellationToken ct)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            }
        };
        var output = new StringBuilder();
        void Append(object _, DataReceivedEventArgs e)
        {
            if (e.Data == null) return;
            lock (output) output.AppendLine(e.Data);
        }
        process.OutputDataReceived += Append;
        process.ErrorDataReceived += Append;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            ct.ThrowIfCancellationRequested();
            lock (output) return new MySqlProcessOutcome(-1, true, output.ToString());
        }
        // Vacía los eventos de salida pendientes antes de leer el texto.
        process.WaitForExit();
        lock (output) return new MySqlProcessOutcome(process.ExitCode, false, output.ToString());
    }

    /// <summary>
    /// El archivo tiene una firma Authenticode válida (WinVerifyTrust) y el certificado que
    /// firma es de Microsoft Corporation.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool IsSignedByMicrosoft(string path)
    {
        if (InstallerSignature.Inspect(path).Status != InstallerSignatureStatus.Signed) return false;
        try
        {
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return signer.GetNameInfo(X509NameType.SimpleName, false)
                .StartsWith("Microsoft ", StringComparison.Ordinal)
                && signer.Subject.Contains("O=Microsoft Corporation", StringComparison.Ordinal);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>El my.ini que el servicio recibe con --defaults-file en su línea de arranque.</summary>
    internal static string? ParseDefaultsFile(string? servicePathName)
    {
        if (string.IsNullOrWhiteSpace(servicePathName)) return null;
        var match = DefaultsFileRegex.Match(servicePathName);
        return match.Success ? match.Groups["path"].Value.Trim() : null;
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<(string Name, string PathName)> ReadServices()
    {
        var services = new List<(string Name, string PathName)>();
        using var searcher = new ManagementObjectSearcher("SELECT Name, PathName FROM Win32_Service");
        using var results = searcher.Get();
        foreach (ManagementObject service in results)
        {
            using (service)
            {
                services.Add(((string?)service["Name"] ?? string.Empty, (string?)service["PathName"] ?? string.Empty));
            }
        }
        return services;
    }

    /// <summary>El redistribuible de VC++ 2015-2022 x64 que necesita mysqld.</summary>
    [SupportedOSPlatform("windows")]
    private static bool ReadVisualCppInstalled()
    {
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
        return key?.GetValue("Installed") is int installed && installed == 1;
    }
}
