using System.Text.Json;
using Microsoft.Extensions.Hosting;
using sistemaStock.Helpers;
using sistemaStock.Services.Catalogo;
using VariantHelper = sistemaStock.Helpers.VarianteFamiliaHelper;

namespace sistemaStock.Services;

internal sealed record OfflineProductProbe(
    string SyncId,
    string Articulo,
    OfflineProductRole Role,
    int? CloudParentId,
    string? Talle,
    string? Color);

internal sealed record CloudProductCandidate(
    int Id,
    string? OfflineSyncId,
    string Articulo,
    int? PadreId,
    string? Talle,
    string? Color);

/// <summary>La copia local del catálogo tiene dos productos con la misma identidad, por lo que
/// el producto local no se puede relacionar con la nube.</summary>
internal sealed class MirrorProductIdentityCollisionException : InvalidOperationException
{
    internal MirrorProductIdentityCollisionException(int localProductId, bool duringReplay)
        : base((duringReplay ? "Conflicto de actualización: " : string.Empty)
            + $"La copia local del catálogo tiene dos productos con la misma identidad, y por eso no se puede relacionar el producto {localProductId} con la nube. "
            + "No se cambió nada. PRIRATO renueva la copia local sola cuando hay conexión y no quedan operaciones pendientes; si este aviso se repite, avisá a soporte.")
    {
    }
}

/// <summary>
/// Id is meaningful only when Kind is Match. None and Ambiguous leave it at 0.
/// </summary>
internal readonly record struct OfflineMatch(OfflineMatchKind Kind, int Id = 0);

internal static class OfflineProductIdentity
{
    /// <summary>
    /// A product comes out Standalone only when KeepStandaloneIds keeps its single entry. Otherwise
    /// a parent link makes it a Variant, and without one it is a FamilyParent.
    /// </summary>
    internal static OfflineProductRole RoleOf(CloudProductCandidate c, ISet<int> idsThatAreParents)
        => VariantHelper.KeepStandaloneIds(new[] { (c.Id, c.PadreId) }, idsThatAreParents).Count == 1
            ? OfflineProductRole.Standalone
            : VariantModeHelper.HasParentLink(c.PadreId) ? OfflineProductRole.Variant : OfflineProductRole.FamilyParent;

    /// <summary>Un candidato con un SyncId propio distinto al buscado pertenece a otro producto;
    /// un candidato sin SyncId no se descarta.</summary>
    internal static bool HasOtherIdentity(CloudProductCandidate c, string syncId)
        => !string.IsNullOrWhiteSpace(c.OfflineSyncId) && !string.Equals(c.OfflineSyncId.Trim(), syncId?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Las variantes se identifican por el grafo padre->hijo: ambos lados deben ser
    /// variantes y la sonda debe tener el mismo padre en la nube. Con requireSameAttributes,
    /// además Talle y Color deben coincidir. Productos sueltos y padres son compatibles.</summary>
    internal static bool RolesCompatible(OfflineProductProbe probe, OfflineProductRole cloudRole, CloudProductCandidate c, bool requireSameAttributes)
    {
        // When neither side is a variant, the parent graph imposes nothing, so a standalone
        // product and a family parent are accepted as compatible with each other.
        if (probe.Role != OfflineProductRole.Variant && cloudRole != OfflineProductRole.Variant) return true;
        if (probe.Role != cloudRole) return false;
        // A variant probe with no cloud parent never matches anything, even a cloud variant that
        // also has no parent.
        if (!VariantModeHelper.HasParentLink(probe.CloudParentId) || c.PadreId != probe.CloudParentId) return false;
        // Null and blank attributes compare as equal, so a variant with no size matches one whose
        // size is only spaces.
        return !requireSameAttributes || (SameAttribute(c.Talle, probe.Talle) && SameAttribute(c.Color, probe.Color));
    }

    /// <summary>Mismo producto por Id: sin otra identidad de sincronización, con rol compatible
    /// y, si se pide, con el mismo nombre.</summary>
    internal static bool IsSameProductById(OfflineProductProbe probe, CloudProductCandidate row, ISet<int> idsThatAreParents, bool requireSameName = false)
        => !HasOtherIdentity(row, probe.SyncId)
           && RolesCompatible(probe, RoleOf(row, idsThatAreParents), row, requireSameAttributes: false)
           && (!requireSameName || SameName(probe, row));

    /// <summary>Mismo nombre normalizado; un nombre vacío nunca coincide.</summary>
    internal static bool SameName(OfflineProductProbe probe, CloudProductCandidate row)
    {
        // Both names go through the same normalization, so case and spacing differences handled by
        // NormalizarNombre do not prevent a match.
        var wantedName = CatalogoManifest.NormalizarNombre(probe.Articulo);
        return wantedName.Length > 0 && CatalogoManifest.NormalizarNombre(row.Articulo) == wantedName;
    }

    internal static OfflineMatch PickByBarcode(OfflineProductProbe probe, IReadOnlyCollection<CloudProductCandidate> candidates, ISet<int> idsThatAreParents, bool requireSameName = false)
    {
        // Attributes are required here because a shared barcode alone cannot tell sizes or colors
        // of one family apart. Ordering by Id makes the name match below deterministic.
        var compatible = candidates
            .Where(c => !HasOtherIdentity(c, probe.SyncId) && RolesCompatible(probe, RoleOf(c, idsThatAreParents), c, requireSameAttributes: true))
            .OrderBy(c => c.Id)
            .ToList();
        if (compatible.Count == 0) return new OfflineMatch(OfflineMatchKind.None);
        // Si un candidato tiene el mismo nombre normalizado, se reutiliza el de menor Id.
        var wantedName = CatalogoManifest.NormalizarNombre(probe.Articulo);
        if (wantedName.Length > 0 && compatible.FirstOrDefault(c => CatalogoManifest.NormalizarNombre(c.Articulo) == wantedName)
            is { } match)
            return new OfflineMatch(OfflineMatchKind.Match, match.Id);
        // Con requireSameName, el mismo código en un producto de otro nombre no prueba identidad.
        if (requireSameName) return new OfflineMatch(OfflineMatchKind.None);
        // Without a name match, the role must be identical, not merely compatible. This keeps a
        // standalone probe from landing on a family parent.
        var sameRole = compatible.Where(c => RoleOf(c, idsThatAreParents) == probe.Role).ToList();
        // With two or more same-role candidates, the result is Ambiguous rather than the lowest
        // Id, so the caller decides instead of a silent choice.
        return sameRole.Count switch
        {
            0 => new OfflineMatch(OfflineMatchKind.None),
            1 => new OfflineMatch(OfflineMatchKind.Match, sameRole[0].Id),
            _ => new OfflineMatch(OfflineMatchKind.Ambiguous)
        };
    }

    /// <summary>
    /// Trimming and case-insensitive comparison make a probe's "m " equal a cloud "M".
    /// </summary>
    private static bool SameAttribute(string? a, string? b) => string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
}
