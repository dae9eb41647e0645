/*
 * Maps price-list ids 1 to 5 onto Producto's five sale-price properties and their column names,
 * and builds and normalizes the five-list configuration. In the getters, the setter and the column
 * lookup, any id outside 2–5 falls back to the Lista 1 price. CompletarListasDerivadas fills empty
 * derived prices from a base list plus a percentage, rounded via CalcularPrecio and
 * PrecioRedondeo. ResolverPrecioEfectivo picks a fallback price when the requested list has none.
 */
using System.Collections.Generic;
using System.Linq;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

public static class PrecioListaHelper
{
    /// <summary>
    /// Valid list ids are the inclusive range 1–5; Lista 1 is the fallback for unknown ids
    /// throughout.
    /// </summary>
    public const int ListaMin = 1;
    public const int ListaMax = 5;

    /// <summary>
    /// Returns fresh objects on every call, which matters because NormalizeListas mutates them in
    /// place. Only Lista 1 starts active, and every list starts at 0%.
    /// </summary>
    public static IReadOnlyList<ListaPrecio> BuildDefaultListas()
    {
        var listas = new List<ListaPrecio>();
        for (var id = ListaMin; id <= ListaMax; id++)
        {
            listas.Add(new ListaPrecio
            {
                Id = id,
                Nombre = $"Lista {id}",
                BaseListId = id == ListaMin ? ListaMin : ListaMin,
                Porcentaje = 0m,
                Activa = id == ListaMin,
                Orden = id,
                FechaMod = System.DateTime.Now
            });
        }
        return listas;
    }

    /// <summary>
    /// Every id other than 2–5 (0, 1, negatives, 6 and above) maps to the Lista 1 column.
    /// </summary>
    public static string GetColumnName(int listaId)
    {
        return listaId switch
        {
            2 => "PrecioVenta2",
            3 => "PrecioVenta3",
            4 => "PrecioVenta4",
            5 => "PrecioVenta5",
            _ => "PrecioVenta"
        };
    }

    /// <summary>
    /// A null product yields 0, and ids outside 2–5 read the Lista 1 price.
    /// </summary>
    public static decimal GetPrecioVenta(Producto? producto, int listaId)
    {
        if (producto == null)
        {
            return 0m;
        }

        return listaId switch
        {
            2 => producto.PrecioVenta2,
            3 => producto.PrecioVenta3,
            4 => producto.PrecioVenta4,
            5 => producto.PrecioVenta5,
            _ => producto.PrecioVenta
        };
    }

    /// <summary>
    /// Resuelve el precio de venta efectivo. Primero el precio de la lista solicitada; si viene
    /// vacío, se toman las listas configuradas (o todas si no se informan) que tengan precio: si
    /// hay una sola, su precio; si entre ellas está la Lista 1, el de la Lista 1; si no, el de la
    /// primera. Sin ninguna lista con precio devuelve cero.
    /// </summary>
    /// <param name="precios">Precios de venta leídos del producto, por id de lista (índice 0 = Lista 1).</param>
    /// <param name="preferida">Id de la lista que solicitó la consulta.</param>
    /// <param name="activas">Ids de las listas configuradas de la estación, o null si aún no están descargadas.</param>
    public static decimal ResolverPrecioEfectivo(IReadOnlyList<decimal> precios, int preferida, IEnumerable<int>? activas)
    {
        // Yields 0 for ids outside 1–5 or beyond the supplied prices. For example, with three
        // prices, Por(4) is 0.
        decimal Por(int id) => id >= ListaMin && id <= ListaMax && id <= precios.Count ? precios[id - 1] : 0m;

        // A zero or negative requested id is treated as Lista 1.
        var id0 = preferida <= 0 ? ListaMin : preferida;
        if (Por(id0) > 0m)
        {
            return Por(id0);
        }

        // A null activas means ids 1–5. Only ids with a positive price survive, deduplicated in
        // their given order. For example, with prices [0,120,0,150,0], preferida 3 and activas
        // null, configuradas is [2,4], which has no Lista 1, so 120 is returned; with activas
        // [4,2] the result is 150.
        var configuradas = (activas ?? Enumerable.Range(ListaMin, ListaMax)).Where(id => Por(id) > 0m).Distinct().ToList();
        if (configuradas.Count == 1)
        {
            return Por(configuradas[0]);
        }

        if (configuradas.Contains(ListaMin))
        {
            return Por(ListaMin);
        }

        return configuradas.Count > 0 ? Por(configuradas[0]) : 0m;
    }

    /// <summary>
    /// A null product is ignored, and ids outside 2–5 write the Lista 1 price.
    /// </summary>
    public static void SetPrecioVenta(Producto producto, int listaId, decimal value)
    {
        if (producto == null)
        {
            return;
        }

        switch (listaId)
        {
            case 2:
                producto.PrecioVenta2 = value;
                break;
            case 3:
                producto.PrecioVenta3 = value;
                break;
            case 4:
                producto.PrecioVenta4 = value;
                break;
            case 5:
                producto.PrecioVenta5 = value;
                break;
            default:
                producto.PrecioVenta = value;
                break;
        }
    }

    /// <summary>
    /// A list named " Mayorista " with base "Precio" gives "Precio (Mayorista)"; a null list or a
    /// blank name returns the base label unchanged.
    /// </summary>
    public static string BuildPrecioHeader(string baseLabel, ListaPrecio? lista)
    {
        if (lista == null)
        {
            return baseLabel;
        }

        var nombre = (lista.Nombre ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return baseLabel;
        }

        // Lista 1 mantiene el encabezado historico "Precio venta" para
        // no cambiar UI existente.
        if (string.Equals(nombre, "Lista 1", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(nombre, "Precio venta", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(nombre, "Precio de venta", System.StringComparison.OrdinalIgnoreCase))
        {
            return baseLabel;
        }

        return $"{baseLabel} ({nombre})";
    }

    /// <summary>
    /// Always returns exactly five lists, ids 1–5, ordered by id. Input ids outside that range are
    /// ignored, a later duplicate id overwrites an earlier one, a blank name keeps the default
    /// name, and Orden 0 becomes the list id.
    /// </summary>
    public static IReadOnlyList<ListaPrecio> NormalizeListas(IReadOnlyList<ListaPrecio>? listas)
    {
        var source = listas?.ToList() ?? new List<ListaPrecio>();
        var defaults = BuildDefaultListas().ToDictionary(l => l.Id);

        foreach (var lista in source)
        {
            if (lista.Id is < ListaMin or > ListaMax)
            {
                continue;
            }

            defaults[lista.Id].Nombre = string.IsNullOrWhiteSpace(lista.Nombre)
                ? defaults[lista.Id].Nombre
                : lista.Nombre.Trim();
            defaults[lista.Id].BaseListId = lista.BaseListId;
            defaults[lista.Id].Porcentaje = lista.Porcentaje;
            defaults[lista.Id].Activa = lista.Activa;
            defaults[lista.Id].Orden = lista.Orden == 0 ? lista.Id : lista.Orden;
            defaults[lista.Id].FechaMod = lista.FechaMod;
        }

        // Always found, because the defaults contain ids 1–5. Lista 1 is forced active, based on
        // itself and at 0% whatever the input says.
        if (defaults.TryGetValue(ListaMin, out var lista1))
        {
            lista1.Activa = true;
            lista1.BaseListId = ListaMin;
            lista1.Porcentaje = 0m;
            if (string.IsNullOrWhiteSpace(lista1.Nombre))
            {
                lista1.Nombre = "Lista 1";
            }
        }

        return defaults.Values.OrderBy(l => l.Id).ToList();
    }

    /// <summary>
    /// Completa precios para listas derivadas que aún no fueron cargadas/sincronizadas.
    /// No pisa valores ya informados. Respeta la base configurada y repite hasta estabilizar
    /// para soportar cadenas simples de derivaciones.
    /// </summary>
    public static void CompletarListasDerivadas(Producto? producto, IEnumerable<ListaPrecio>? listas)
    {
        if (producto == null || listas == null)
        {
            return;
        }

        var derivadas = listas
            .Where(l => l.Activa && l.Id > ListaMin && l.Id <= ListaMax)
            .ToList();

        // Captured once before the passes, so only prices present on entry are protected. Prices
        // computed in an earlier pass can be recomputed when their base changed.
        var listasConPrecio = derivadas
            .Where(l => GetPrecioVenta(producto, l.Id) > 0m)
            .Select(l => l.Id)
            .ToHashSet();

        // At most five passes, stopping at the first pass that changes nothing. For example, Lista
        // 1 = 100, Lista 2 = +20% on 1 and Lista 3 = +10% on 2, processed in order [3,2]. Pass 0
        // skips 3 (base is 0) and sets 2 to 120; pass 1 sets 3 to 132; pass 2 changes nothing and
        // the loop ends.
        for (var pass = 0; pass < 5; pass++)
        {
            var changed = false;
            foreach (var lista in derivadas)
            {
                if (listasConPrecio.Contains(lista.Id))
                {
                    continue;
                }

                var basePrice = GetPrecioVenta(producto, lista.BaseListId ?? ListaMin);
                if (basePrice <= 0m)
                {
                    continue;
                }

                var calculated = CalcularPrecio(basePrice, lista.Porcentaje);
                if (GetPrecioVenta(producto, lista.Id) != calculated)
                {
                    SetPrecioVenta(producto, lista.Id, calculated);
                    changed = true;
                }
            }

            if (!changed)
            {
                break;
            }
        }
    }

    /// <summary>
    /// For example, 100 at 15 gives 115.00; 99.99 at 10 gives 109.989, rounded to 109.99; 100 at
    /// -25 gives 75.
    /// </summary>
    public static decimal CalcularPrecio(decimal precioBase, decimal porcentaje)
    {
        var value = precioBase * (1m + (porcentaje / 100m));
        return PrecioRedondeo.Redondear(value);
    }

    /// <summary>
    /// Returns 1 for blank text or text without "lista". Otherwise digits and Spanish number words
    /// are checked from 5 down to 1, and the first match wins: "Lista dos" gives 2.
    /// </summary>
    public static int ParseListaIdFromText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return ListaMin;
        }

        var lower = text.Trim().ToLowerInvariant();
        if (!lower.Contains("lista"))
        {
            return ListaMin;
        }

        if (lower.Contains("5") || lower.Contains("cinco"))
        {
            return 5;
        }

        if (lower.Contains("4") || lower.Contains("cuatro"))
        {
            return 4;
        }

        if (lower.Contains("3") || lower.Contains("tres"))
        {
            return 3;
        }

        if (lower.Contains("2") || lower.Contains("dos"))
        {
            return 2;
        }

        if (lower.Contains("1") || lower.Contains("uno"))
        {
            return 1;
        }

        return ListaMin;
    }

    /// <summary>
    /// Prints up to two decimals with es-AR formatting: 12.5 becomes "12,5" and 10 becomes "10".
    /// </summary>
    public static string FormatPercentage(decimal porcentaje)
    {
        return porcentaje.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("es-AR"));
    }
}
