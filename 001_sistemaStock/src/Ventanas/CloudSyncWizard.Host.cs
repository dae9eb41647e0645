/*
 * Immutable records carry a cloud-sync wizard's data: a check result that pairs account and plan
 * details with counts of local data, a final outcome, and progress messages. Unset text fields
 * default to empty strings and the branch list to an empty array, so readers need no null checks.
 */
using System;
using System.Collections.Generic;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas;

public sealed record CloudWizardCheck
{
    public bool Ok { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string Alias { get; init; } = string.Empty;
    public string ApiKey { get; init; } = string.Empty;
    public string BusinessName { get; init; } = string.Empty;
    public string PlanName { get; init; } = string.Empty;
    public CloudSetupPath Path { get; init; }
    public IReadOnlyList<CloudBranchInfo> Branches { get; init; } = Array.Empty<CloudBranchInfo>();

    // local summary
    public int LocalProducts { get; init; }
    public int LocalSales { get; init; }
    public int LocalClients { get; init; }
    public int LocalImages { get; init; }
    public bool LocalIsMySql { get; init; }

    /// <summary>
    /// Nullable, so a plan can leave a limit unset.
    /// </summary>
    public int? PlanMaxProducts { get; init; }
    public int? PlanMaxImages { get; init; }
    public bool CanEnableTls12 { get; init; }
    /// <summary>
    /// Typed as object, so callers must cast it back to whatever type they stored.
    /// </summary>
    public object? HostState { get; init; }

    /// <summary>
    /// Sets only the failure text; every other member keeps its default value.
    /// </summary>
    public static CloudWizardCheck Failed(string title, string message)
        => new CloudWizardCheck { Ok = false, Title = title, Message = message };
}

/// <summary>
/// BackupPath defaults to null when no path is given.
/// </summary>
public sealed record CloudWizardOutcome(bool Success, string Message, string? BackupPath = null);

public sealed record CloudWizardProgress(string Text, bool IsStep);
