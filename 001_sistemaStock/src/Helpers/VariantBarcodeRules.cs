using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// Un código que ya existe en un producto ajeno a la familia.
internal sealed record VariantBarcodeConflict(string Code, int ProductoId, string Articulo);

/// Reglas de código de barras en familias de variantes. Una variante sin
/// código propio, o con el mismo código que el padre, hereda el del padre.
/// Los códigos propios demasiado cortos o repetidos dentro de la familia se
/// informan; los códigos usados fuera de la familia se buscan aparte.
internal static class VariantBarcodeRules
{
    /// <summary>
    /// Blank or whitespace-only input yields null, so callers treat it as no code of its own;
    /// otherwise surrounding spaces are trimmed.
    /// </summary>
    private static string? Clean(string? code)
        => string.IsNullOrWhiteSpace(code) ? null : code.Trim();

    /// <summary>
    /// Comparison key for equality between codes. If BarcodeLookupHelper.Normalizar leaves nothing,
    /// it falls back to the trimmed lower-case text, so two distinct non-blank codes never collapse
    /// to an empty key.
    /// </summary>
    private static string Key(string code)
    {
        var normalized = BarcodeLookupHelper.Normalizar(code);
        return normalized.Length > 0 ? normalized : code.Trim().ToLowerInvariant();
    }

    /// Código propio de una variante: vacío, o el mismo valor escrito en el
    /// padre, se considera herencia (sin propio) y devuelve null.
    internal static string? ResolveOwnCode(string? variantCode, string? parentCode)
    {
        var code = Clean(variantCode);
        if (code is null)
        {
            return null;
        }
        var parent = Clean(parentCode);
        // The comparison goes through Key, so a variant code that differs from the parent's only
        // in what Key normalises still counts as inherited.
        return parent is not null && Key(code) == Key(parent) ? null : code;
    }

    /// Código que quedará en la BD para una variante: el propio o, por
    /// herencia, el del padre.
    internal static string? ResolveChildCode(string? variantCode, string? parentCode)
        => ResolveOwnCode(variantCode, parentCode) ?? Clean(parentCode);

    /// Primer código propio de las variantes que es muy corto (salvo los que
    /// canKeepShortCode acepte) o que repite el de otra variante de la familia.
    internal static VariantBarcodeIssue? Validate(
        string? parentCode,
        IReadOnlyList<string?> variantCodes,
        int minLength,
        System.Func<string, bool>? canKeepShortCode = null)
    {
        var seen = new Dictionary<string, int>(System.StringComparer.Ordinal);
        for (int i = 0; i < variantCodes.Count; i++)
        {
            // Inherited or blank codes are skipped, so any number of variants may share the
            // parent's code without counting as repeats.
            var code = ResolveOwnCode(variantCodes[i], parentCode);
            if (code is null)
            {
                continue;
            }
            // A short code is rejected unless the callback returns exactly true; a null callback
            // or a false result both reject it.
            if (code.Length < minLength && canKeepShortCode?.Invoke(code) != true)
            {
                // Returns at the first problem found, so at most one issue is reported per call.
                // -1 marks that there is no other variant involved.
                return new VariantBarcodeIssue(VariantBarcodeIssueKind.Invalid, i, code, -1);
            }
            var key = Key(code);
            // Repeats are detected on the normalised key, not the raw text. The issue carries the
            // index of the first variant that used the key.
            if (seen.TryGetValue(key, out var first))
            {
                return new VariantBarcodeIssue(VariantBarcodeIssueKind.DuplicateInRequest, i, code, first);
            }
            seen[key] = i;
        }
        return null;
    }

    internal static string DescribeVariant(Variante variante)
        => "«" + VariantModeHelper.GetVariantSummary(
            VariantModeHelper.GetAttribute1Label(variante.Atributo1Nombre),
            variante.Talle,
            VariantModeHelper.GetAttribute2Label(variante.Atributo2Nombre),
            variante.Color) + "»";

    /// <summary>
    /// minLength is formatted with the invariant culture so the number never picks up locale
    /// separators. When otherLabel is null, the earlier variant is called "anteriores".
    /// </summary>
    internal static string Describe(
        VariantBarcodeIssue issue,
        string variantLabel,
        string? otherLabel,
        int minLength)
    {
        return issue.Kind == VariantBarcodeIssueKind.Invalid
            ? $"El código de barras de la variante {variantLabel} debe tener al menos {minLength.ToString(CultureInfo.InvariantCulture)} caracteres, o quedar vacío."
            : $"El código de barras {issue.Code} está repetido en las variantes {otherLabel ?? "anteriores"} y {variantLabel}. Cada variante necesita un código distinto o debe quedar vacío.";
    }

    /// Texto de aviso para un código que ya pertenece a un producto ajeno.
    internal static string DescribeOutsideFamily(VariantBarcodeConflict conflict, string variantLabel)
        => $"El código de barras {conflict.Code} de la variante {variantLabel} ya pertenece al producto {conflict.Articulo}, ID: {conflict.ProductoId.ToString(CultureInfo.InvariantCulture)}.";

    /// Busca, para cada código candidato, si algún producto ajeno a la
    /// familia (ni el padre ni sus variantes) lo tiene asignado.
    internal static async Task<IReadOnlyList<VariantBarcodeConflict>> FindUsedOutsideFamilyAsync(
        IDatabaseHelper db,
        int parentId,
        IEnumerable<string> codes,
        string sucursalClause,
        int sucursalId,
        CancellationToken cancellationToken = default)
    {
        // sucursalClause is appended as raw SQL before LIMIT, so it must be empty or begin with
        // its own AND and may only reference @SucursalId. The PadreID test excludes the parent
        // itself and all of its children.
        var sql = "SELECT Id, Articulo FROM Productos\n" +
                  "                         WHERE CodigoBarra = @Codigo\n" +
                  "                           AND Id <> @PadreId\n" +
                  "                           AND (COALESCE(PadreID, 0) = 0 OR PadreID <> @PadreId)" +
                  sucursalClause + "\n" +
                  "                         LIMIT 1";
        var conflicts = new List<VariantBarcodeConflict>();
        // Only exact duplicates are removed (ordinal), which gives one query per distinct code and
        // at most one conflict per code. Codes that differ only in case are still queried
        // separately.
        foreach (var code in codes.Distinct(System.StringComparer.Ordinal))
        {
            var producto = (await db.QueryAsync<Producto>(sql, new
                {
                    Codigo = code,
                    PadreId = parentId,
                    SucursalId = sucursalId
                }, cancellationToken)).FirstOrDefault();
            // With LIMIT 1 only one owning product is reported, even when several others use the
            // code.
            if (producto is not null)
            {
                conflicts.Add(new VariantBarcodeConflict(code, producto.Id, producto.Articulo));
            }
        }
        return conflicts;
    }
}
