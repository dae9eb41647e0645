using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

internal static class VarianteFamiliaHelper
{
    /// <summary>
    /// Clave para encontrar los productos del mismo artículo que hay que actualizar junto con lo que
    /// se está editando.
    ///
    /// Una variante se agrupa por la familia de su padre y su código. Un padre con hijos se agrupa
    /// por su propia familia. Un producto suelto se agrupa por código, artículo, marca y categoría.
    /// </summary>
    internal static string BuildGroupKey(Producto producto, ISet<int> idsConHijos, Func<string?, string?> normalizar)
    {
        // The normalized code is part of every key, so the same product with a different code
        // lands in another group.
        var codigo = normalizar(producto.CodigoBarra);

        // Variante → familia del padre + código. Una hija no tiene familia propia.
        if (VariantModeHelper.HasParentLink(producto))
            return $"F{producto.PadreID!.Value}|{codigo}";

        // Padre con hijos: clave de su propia familia.
        if (idsConHijos.Contains(producto.Id))
            return $"F{producto.Id}|{codigo}";

        // Producto suelto (no es variante ni padre): el artículo se define por código, nombre,
        // marca y categoría.
        return $"L{codigo}|{normalizar(producto.Articulo)}|{normalizar(producto.Marca)}|{normalizar(producto.Categoria)}";
    }

    /// <summary>
    /// Devuelve true si el código escaneado es el CÓDIGO PROPIO de las variantes encontradas: todas
    /// tienen vínculo de padre, todas cuelgan del mismo padre, forman una familia de variante única,
    /// todas coinciden con el código escaneado y el padre no tiene ese código.
    /// </summary>
    internal static bool EsCodigoPropioDeVariante(
        IReadOnlyCollection<Producto> coincidencias,
        string? codigoPadre,
        Func<string?, bool> coincideConCodigoEscaneado)
    {
        if (coincidencias == null || coincidencias.Count == 0) return false;

        // Todas las coincidencias deben declarar su vínculo de familia.
        if (coincidencias.Any(p => p == null || !VariantModeHelper.HasParentLink(p))) return false;

        // Todas son de la MISMA familia.
        if (coincidencias.Select(p => p!.PadreID!.Value).Distinct().Count() != 1) return false;

        // Runs only after the same-parent check, so it receives a single family.
        if (!VariantModeHelper.EsFamiliaDeVarianteUnica(coincidencias)) return false;

        // Todas deben tener el código escaneado.
        if (!coincidencias.All(p => coincideConCodigoEscaneado(p!.CodigoBarra))) return false;

        // El padre no tiene ese código.
        return !coincideConCodigoEscaneado(codigoPadre);
    }

    /// <summary>
    /// Decide si hay que advertir antes de escribir el código de barras: o bien es una familia nueva,
    /// o bien el campo cambió respecto del código cargado.
    /// Comparación ordinal: un cambio de mayúsculas/minúsculas es un código distinto. Vacío no se
    /// comprueba: no es un código, es ausencia.
    /// </summary>
    internal static bool ShouldCheckCodeOnSave(bool isNewFamily, string? currentCode, string? loadedCode)
    {
        var current = (currentCode ?? string.Empty).Trim();
        // Blank or whitespace-only codes are never checked, even for a new family.
        if (current.Length == 0) return false;
        if (!isNewFamily)
            return !string.Equals(current, (loadedCode ?? string.Empty).Trim(), StringComparison.Ordinal);
        return true;
    }

    /// <summary>
    /// Mensaje de la advertencia para un código ya usado por otro producto.
    /// </summary>
    internal static string DescribeCodeUsedByAnotherProduct(string articulo)
    {
        return $"«{articulo}» ya tiene este código de barras.\n" +
               $"Si seguís, este producto con variantes se guarda aparte y «{articulo}» no se modifica. " +
               "Lo mejor es que cada producto tenga su propio código.";
    }

    /// <summary>
    /// De las filas con un código de barras dado, se queda con los productos sueltos: los que no
    /// tienen vínculo de padre y no son padre de otra fila.
    /// </summary>
    internal static List<int> KeepStandaloneIds(IEnumerable<(int Id, int? PadreId)> rows, ISet<int> idsThatAreParents)
    {
        return rows
            .Where(r => !VariantModeHelper.HasParentLink(r.PadreId) && !idsThatAreParents.Contains(r.Id))
            .Select(r => r.Id)
            .ToList();
    }

    /// <summary>
    /// Resuelve los productos SUELTOS que ya usan un código de barras, excluyendo una fila.
    /// <paramref name="cancellationToken"/> se propaga a las consultas.
    /// </summary>
    internal static async Task<List<int>> FindStandaloneIdsWithCodeAsync(IDatabaseHelper db, string codigo, int excludeId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(codigo))
            return new List<int>();

        var rows = await db.QueryAsync<(int Id, int? PadreId)>(
            "SELECT Id, PadreID AS PadreId FROM Productos WHERE CodigoBarra = @CodigoBarra AND Id <> @Id",
            new { CodigoBarra = codigo, Id = excludeId },
            cancellationToken).ConfigureAwait(false);
        // Returning early skips the parent query when there is no match; this yields an empty
        // list.
        if (rows.Count == 0)
            return rows.Select(r => r.Id).ToList();

        // Se descartan las filas que son padre de alguna variante.
        var parentRows = await db.QueryAsync<int>(
            "SELECT DISTINCT PadreID FROM Productos WHERE PadreID IN @Ids",
            new { Ids = rows.Select(r => r.Id).ToList() },
            cancellationToken).ConfigureAwait(false);
        var parents = new HashSet<int>(parentRows);

        return KeepStandaloneIds(rows, parents);
    }

    /// <summary>
    /// Suma la existencia positiva de las variantes de un padre, con un filtro de sucursal opcional.
    /// </summary>
    internal static string BuildStockTotalFamiliaSql(string? sucursalClause)
    {
        // Only positive quantities are added, so negative stock does not reduce the total. SUM
        // returns NULL when no rows match.
        return "SELECT CAST(SUM(Cantidad) AS DECIMAL(18,3)) FROM Productos " +
               "WHERE PadreID = @PadreId AND Cantidad > 0" +
               (string.IsNullOrWhiteSpace(sucursalClause) ? string.Empty : " AND " + sucursalClause);
    }

    internal static bool MismaVarianteDeLaFamilia(Producto? a, Producto? b)
    {
        // Two null products, or products without a parent link, never count as the same family.
        return VariantModeHelper.HasParentLink(a) && VariantModeHelper.HasParentLink(b) && a!.PadreID == b!.PadreID;
    }
}
