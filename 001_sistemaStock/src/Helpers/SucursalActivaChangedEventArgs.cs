/*
 * Immutable event data describing a switch of active branch. It carries the previous and new
 * branch id, name and catalog mode, all set once in the constructor.
 */
using System;

namespace sistemaStock.Helpers;

public sealed class SucursalActivaChangedEventArgs : EventArgs
{
    public int PreviousBranchId { get; }
    public string? PreviousBranchName { get; }
    public string? PreviousCatalogMode { get; }
    public int NewBranchId { get; }
    public string? NewBranchName { get; }
    public string? NewCatalogMode { get; }

    /// <summary>
    /// No value is validated, and the names and catalog modes may be null on either side.
    /// </summary>
    public SucursalActivaChangedEventArgs(
        int previousBranchId,
        string? previousBranchName,
        string? previousCatalogMode,
        int newBranchId,
        string? newBranchName,
        string? newCatalogMode)
    {
        PreviousBranchId = previousBranchId;
        PreviousBranchName = previousBranchName;
        PreviousCatalogMode = previousCatalogMode;
        NewBranchId = newBranchId;
        NewBranchName = newBranchName;
        NewCatalogMode = newCatalogMode;
    }
}
