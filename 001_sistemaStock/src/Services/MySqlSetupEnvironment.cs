using System.Management;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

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
        IsPortFree = MySqlServerSetup.IsPortFree
    };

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
