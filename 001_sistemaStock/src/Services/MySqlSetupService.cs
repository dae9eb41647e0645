using System;
using System.Collections.Generic;
using sistemaStock.Helpers;

namespace sistemaStock.Services;

/// <summary>
/// Entradas que el instalador pide al usuario antes de arrancar.
/// </summary>
internal sealed record MySqlSetupRequest
{
    /// <summary>
    /// 3306 is the standard MySQL port and is only the preferred default.
    /// </summary>
    public int PreferredPort { get; init; } = 3306;
    public string DatabaseName { get; init; } = "prirato";
    public string AppUser { get; init; } = "prirato";
    public string AppPassword { get; init; } = "";
    /// <summary>
    /// This has no initializer, unlike the other strings, so it stays null unless the caller sets
    /// it.
    /// </summary>
    public string ExistingRootPassword { get; init; }
}

/// <summary>
/// Avance de una etapa concreta.
/// </summary>
internal sealed record MySqlSetupProgress(
    MySqlSetupStep Step,
    string Text,
    bool StepDone,
    double? Fraction = null);

/// <summary>
/// Información que la UI necesita saber tras ejecutar las etapas, sin volver a pedirla al servicio.
/// </summary>
internal sealed record MySqlSetupResult
{
    /// <summary>
    /// Ok defaults to false, so a result built without setting it reads as a failure.
    /// </summary>
    public bool Ok { get; init; }
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
    public MySqlSetupStep? FailedStep { get; init; }
    public int Port { get; init; }
    public string RootPassword { get; init; }
    public bool ReusedExisting { get; init; }
    public bool SideBySide { get; init; }
    public bool AdminDeclined { get; init; }
    public FirewallRuleResult Firewall { get; init; }
}

/// <summary>
/// Censo del equipo: qué es lo que ya hay antes de instalar.
/// </summary>
internal sealed record MySqlInstallInspection(
    MySqlInstallState State,
    int? PriratoPort,
    IReadOnlyList<string> OtherServices,
    bool VisualCppInstalled,
    int SuggestedPort,
    bool IsAdministrator,
    bool SupportedWindows,
    long FreeBytesOnSystemDrive,
    long RequiredFreeBytes);

/// <summary>
/// Carpetas de la instalación. <c>SideBySide</c> es true si se instala junto a otra instancia ya existente.
/// </summary>
internal sealed record MySqlSetupFolders(string BaseDir, string DataDir, string IniPath, bool SideBySide);

/// <summary>Falla identificada (paso y encabezado fijos), distinta del error inesperado.</summary>
internal sealed class MySqlSetupException : Exception
{
    internal MySqlSetupStep Step { get; }
    internal string Title { get; }

    /// <summary>
    /// The step and title are fixed when the exception is thrown, so the failure can be reported
    /// under a known step and heading. The optional inner exception keeps the underlying cause.
    /// </summary>
    internal MySqlSetupException(MySqlSetupStep step, string title, string message, Exception? inner = null)
        : base(message, inner)
    {
        Step = step;
        Title = title;
    }
}
