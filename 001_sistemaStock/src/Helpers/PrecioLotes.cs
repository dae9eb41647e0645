using System.Globalization;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Cuál alta de cada identidad corresponde actualizarle un precio, a partir
/// de lotes anteriores a imprimir o exportar etiquetas (#709/#742).
/// </summary>
public static class PrecioLotes
{
    /// <summary>
    /// De los productos seleccionados recuerda el precio escrito al lote, y
    /// devuelve los que llevan la misma prenda y no fueron seleccionados —
    /// aunque estén dados de baja o tengan stock 0— para acompañarlos, cada
    /// uno con el precio de su prenda. Es la corrección del abandono de
    /// identidad: sin los hermanos el lote arrastraba un precio viejo.
    /// Nunca devuelve un producto que es padre de otro.
    /// </summary>
    public static List<(Producto Producto, decimal Precio)> HermanosDeLosSeleccionados(
        IEnumerable<(Producto Producto, decimal Precio)> seleccionados,
        IEnumerable<Producto> catalogo,
        bool variantes)
    {
        // The catalog is walked twice, once for parents and once for siblings, so it is
        // materialized unless it already is a collection.
        var cat = catalogo as IReadOnlyCollection<Producto> ?? catalogo.ToList();
        // Ids named as some product's PadreID. Such a parent gets no identity, so it is never a
        // source of a price and is never returned.
        var padres = new HashSet<int>(cat
            .Where(p => p.PadreID.HasValue && p.PadreID.Value > 0)
            .Select(p => p.PadreID!.Value));

        string? Identidad(Producto p) => padres.Contains(p.Id)
            ? null
            : ProductoIdentidad.Clave(p.CodigoBarra, p.Talle, p.Color, variantes);

        var sel = seleccionados.ToList();
        var selIds = new HashSet<int>(sel.Select(s => s.Producto.Id));
        var prendaDeId = new Dictionary<string, (Producto Producto, decimal Precio)>(StringComparer.Ordinal);
        foreach (var (p, precio) in sel)
        {
            var clave = Identidad(p);
            if (clave == null)
            {
                continue;
            }
            // When several selected items share a garment, the newest one by EsMasNuevo wins, and
            // its price goes to every sibling.
            if (!prendaDeId.TryGetValue(clave, out var previo) || EsMasNuevo(p, previo.Producto))
            {
                prendaDeId[clave] = (p, precio);
            }
        }

        var extra = new List<(Producto Producto, decimal Precio)>();
        foreach (var p in cat)
        {
            // Selected items are never returned, even when they share a garment with a newer
            // selection.
            if (selIds.Contains(p.Id))
            {
                continue;
            }
            var clave = Identidad(p);
            if (clave != null && prendaDeId.TryGetValue(clave, out var prenda))
            {
                extra.Add((p, prenda.Precio));
            }
        }
        return extra;
    }

    /// <summary>
    /// El alta más reciente; con la misma fecha de alta, la más nueva es la de
    /// mayor Id — un alta se crea siempre después que la anterior.
    /// </summary>
    private static bool EsMasNuevo(Producto a, Producto b)
    {
        var fa = FechaDeAlta(a.FechaRegistro);
        var fb = FechaDeAlta(b.FechaRegistro);
        return fa != fb ? fa > fb : a.Id > b.Id;
    }

    /// <summary>
    /// La fecha de FechaRegistro; DateTime.MinValue si no da para parsear
    /// (nunca falla: mueve un resultado cuyo único propósito es imprimir).
    /// </summary>
    public static DateTime FechaDeAlta(string? fechaRegistro)
    {
        // Se prueba primero la cultura invariante y después la cultura actual
        // de la máquina.
        if (!DateTime.TryParse(fechaRegistro, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var d)
            && !DateTime.TryParse(fechaRegistro, CultureInfo.CurrentCulture,
                DateTimeStyles.AssumeLocal, out d))
        {
            // MinValue makes an unparseable date lose against any parseable one. Two unparseable
            // dates tie, and the higher Id decides.
            return DateTime.MinValue;
        }
        return d;
    }
}
