namespace sistemaStock.Models;

public class CloudActivationResponse
{
    /// <summary>
    /// Signals whether the server wants existing local data moved to the cloud after activation.
    /// </summary>
    public bool Should_Migrate_Data { get; set; }
    /// <summary>
    /// Defaults to "personal" when the response omits the mode.
    /// </summary>
    public string Mode { get; set; } = "personal"; // "personal" | "small_business" | "business"
    public int TotalBranches { get; set; }
    /// <summary>
    /// Starts empty rather than null, so callers can enumerate branches without a null check.
    /// </summary>
    public List<CloudBranchInfo> Branches { get; set; } = new();
}

public class CloudBranchInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    /// <summary>MyCatalog: cada rama en su propia BD. Shared: todas comparten una BD.</summary>
    public string CatalogMode { get; set; } = "separate";
    /// <summary>True si es catálogo único compartido entre sucursales.</summary>
    public bool IsSharedCatalog => string.Equals(CatalogMode, "shared", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Marks the branch flagged as primary among those returned.
    /// </summary>
    public bool IsPrimary { get; set; }
}

public class CreatePlanPreferenceRequest
{
    public string Email { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Plan { get; set; } = string.Empty;
    public string? ReturnUrl { get; set; }
    public string? SourceApp { get; set; }
}
