#nullable enable
using System.Text.Json;

namespace sistemaStock.Ventanas;

/// <summary>
/// Results of checking whether this machine can host the database server; FreeBytes and
/// RequiredBytes are both byte counts, so they compare directly.
/// </summary>
internal sealed record LanServerRequirements(
    LanInstallKind Kind,
    int Port,
    bool VisualCppInstalled,
    bool IsAdministrator,
    bool SupportedWindows,
    long FreeBytes,
    long RequiredBytes,
    string? OtherServiceName,
    string? MySqlVersion);

internal sealed record LanReuseCheck(
    bool Ok,
    string Title,
    string Message,
    bool ServerHasData,
    bool ChangesAppPassword);

internal sealed record LanServerPlan(
    LanServerRequirements Requirements,
    LanLocalSummary Local,
    string RootPassword,
    LanReuseCheck Reuse);

/// <summary>
/// Optional fields stay null unless set; FirewallOk defaults to true, so a result that never
/// reports on the firewall reads as passing. RequiresReset marks a failure after which the wizard
/// starts over, since this PC kept its previous connection.
/// </summary>
internal sealed record LanServerOutcome(
    bool Success,
    string Message,
    string? ConnectionCode = null,
    string? RootPassword = null,
    string? FirewallMessage = null,
    bool FirewallOk = true,
    string? BackupPath = null,
    bool RequiresReset = false);

internal sealed record LanClientCheck(bool Ok, string Title, string Message);
