using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Fila de total o subtotal del reporte: etiqueta, columnas que ocupa, sugerido y costo.
/// </summary>
internal sealed record ReposicionFilaResumen(
    string Etiqueta,
    int EtiquetaColumnas,
    string? Sugerido,
    decimal? Costo);

/// <summary>
/// Plan de exportación de un listado de reposición a PDF/Excel: qué columnas van (en el orden fijo del
/// reporte), las filas ya agrupadas y los totales.
/// </summary>
internal sealed class ReposicionExportPlan
{
    private ReposicionExportPlan(
        IReadOnlyList<ReposicionColumna> columnas,
        ReposicionAgrupacion agrupacion,
        IReadOnlyList<ReposicionGrupo> grupos,
        int diasVentas,
        string? etiquetaAtributo1,
        string? etiquetaAtributo2)
    {
        Columnas = columnas;
        Agrupacion = agrupacion;
        Grupos = grupos;
        DiasVentas = diasVentas;
        EtiquetaAtributo1 = etiquetaAtributo1;
        EtiquetaAtributo2 = etiquetaAtributo2;
        // Items keeps the group order, and within each group the original item order. The grand
        // total is computed once from these rows.
        Items = grupos.SelectMany(g => g.Items).ToList();
        Total = ReposicionTotales.De(Items);
    }

    /// <summary>Columnas del reporte, ya ordenadas en el orden fijo.</summary>
    public IReadOnlyList<ReposicionColumna> Columnas { get; }

    public ReposicionAgrupacion Agrupacion { get; }

    public IReadOnlyList<ReposicionGrupo> Grupos { get; }

    /// <summary>Todas las filas del reporte, aplanadas desde los grupos.</summary>
    public IReadOnlyList<ReposicionItem> Items { get; }

    /// <summary>Total general del reporte (sugerido y costo estimado).</summary>
    public ReposicionTotales Total { get; }

    /// <summary>Días del período "saliendo de stock".</summary>
    public int DiasVentas { get; }

    /// <summary>Etiqueta de la columna Atributo 1.</summary>
    public string? EtiquetaAtributo1 { get; }

    public string? EtiquetaAtributo2 { get; }

    /// <summary>
    /// True for any grouping other than Ninguna. Even then, a plan always has at least one group
    /// object.
    /// </summary>
    public bool Agrupado => Agrupacion != ReposicionAgrupacion.Ninguna;

    /// <summary>
    /// True only when the estimated cost column is included. Costo unitario alone does not count.
    /// </summary>
    public bool ConCosto => Columnas.Contains(ReposicionColumna.CostoEstimado);

    /// <summary>Columna "Sugerido", o -1 si no está.</summary>
    public int IndiceSugerido => IndiceDe(ReposicionColumna.Sugerido);

    /// <summary>
    /// Column "Costo estimado", or -1 if it is not included.
    /// </summary>
    public int IndiceCostoEstimado => IndiceDe(ReposicionColumna.CostoEstimado);

    /// <summary>
    /// Returns the position in the ordered Columnas, or -1 when the column is not included.
    /// </summary>
    private int IndiceDe(ReposicionColumna columna)
    {
        for (var i = 0; i < Columnas.Count; i++)
        {
            if (Columnas[i] == columna)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Columnas disponibles para el selector de la UI, en el orden maestro canónico. "Atributo 1/2" solo si
    /// el modo variantes está activo y "Costo" solo si la impresión está autorizada con "Ver costos". El
    /// booleano indica si la columna arranca seleccionada por defecto.
    /// </summary>
    public static IReadOnlyList<(ReposicionColumna Columna, bool Defecto)> Disponibles(bool variantes, bool verCostos)
    {
        // The list is built in enum order so the selector matches the report order. Attribute
        // columns go between Marca and Categoría, and cost columns go last.
        var disponibles = new List<(ReposicionColumna, bool)>
        {
            (ReposicionColumna.Codigo, true),
            (ReposicionColumna.Articulo, true),
            (ReposicionColumna.Marca, true),
        };
        if (variantes)
        {
            disponibles.Add((ReposicionColumna.Atributo1, true));
            disponibles.Add((ReposicionColumna.Atributo2, true));
        }

        disponibles.Add((ReposicionColumna.Categoria, true));
        disponibles.Add((ReposicionColumna.Proveedor, true));
        disponibles.Add((ReposicionColumna.CantidadActual, true));
        disponibles.Add((ReposicionColumna.Minimo, true));
        disponibles.Add((ReposicionColumna.Origen, true));
        disponibles.Add((ReposicionColumna.Vendidas, true));
        disponibles.Add((ReposicionColumna.AlcanzaPara, true));
        disponibles.Add((ReposicionColumna.Sugerido, true));
        disponibles.Add((ReposicionColumna.Motivo, true));
        if (verCostos)
        {
            disponibles.Add((ReposicionColumna.CostoUnitario, false));
            disponibles.Add((ReposicionColumna.CostoEstimado, false));
        }

        return disponibles;
    }

    /// <summary>Título de una columna, con el "(N días)" de la variable y la etiqueta real del atributo.</summary>
    public static string Titulo(ReposicionColumna columna, int diasVentas, string? etiquetaAtributo1, string? etiquetaAtributo2)
        => columna switch
        {
            ReposicionColumna.Codigo => "Código",
            ReposicionColumna.Articulo => "Artículo",
            ReposicionColumna.Marca => "Marca",
            ReposicionColumna.Atributo1 => etiquetaAtributo1!,
            ReposicionColumna.Atributo2 => etiquetaAtributo2!,
            ReposicionColumna.Categoria => "Categoría",
            ReposicionColumna.Proveedor => "Proveedor",
            ReposicionColumna.CantidadActual => "Cant. actual",
            ReposicionColumna.Minimo => "Mínimo",
            ReposicionColumna.Origen => "Origen",
            ReposicionColumna.Vendidas => $"Vendidas ({diasVentas} días)",
            ReposicionColumna.AlcanzaPara => "Alcanza para",
            ReposicionColumna.Sugerido => "Sugerido a pedir",
            ReposicionColumna.Motivo => "Motivo",
            ReposicionColumna.CostoUnitario => "Costo unitario",
            _ => "Costo estimado",
        };

    /// <summary>
    /// Uses the period length and attribute labels stored in the plan.
    /// </summary>
    public string Titulo(ReposicionColumna columna) => Titulo(columna, DiasVentas, EtiquetaAtributo1, EtiquetaAtributo2);

    /// <summary>
    /// Arma el plan: ordena/filtra las columnas (sin Costo salvo <paramref name="verCostos"/>, sin
    /// Atributo salvo <paramref name="variantes"/>; y, si ninguno de los items tiene un atributo con valor,
    /// su columna tampoco se incluye
    /// ni siquiera cuando se eligió), agrupa los items y los ordena. Sin columnas elegidas se usan las
    /// columnas por defecto; las repetidas se descartan.
    /// </summary>
    public static ReposicionExportPlan Crear(
        IEnumerable<ReposicionItem> items,
        IEnumerable<ReposicionColumna> columnas,
        ReposicionAgrupacion agrupacion,
        bool variantes,
        int diasVentas,
        string? etiquetaAtributo1,
        string? etiquetaAtributo2,
        bool verCostos = false)
    {
        // Null items or columns are treated as empty. Duplicate chosen columns are dropped by
        // Distinct before any filtering.
        var filas = items?.ToList() ?? new List<ReposicionItem>();
        var preferidas = (columnas ?? Enumerable.Empty<ReposicionColumna>()).Distinct().ToList();

        // An empty selection means the default columns for the current mode. The cost columns are
        // excluded from this because they are not selected by default.
        var seleccion = preferidas.Count == 0
            ? Disponibles(variantes, verCostos).Where(c => c.Defecto).Select(c => c.Columna).ToList()
            : new List<ReposicionColumna>(preferidas);

        // Costo solo si se pidió "Ver costos"; atributos solo en modo variantes
        var ordenadas = seleccion
            .Where(c => verCostos || (c != ReposicionColumna.CostoUnitario && c != ReposicionColumna.CostoEstimado))
            .Where(c => variantes || (c != ReposicionColumna.Atributo1 && c != ReposicionColumna.Atributo2))
            .ToList();

        // Sin atributo la columna no tiene nada que mostrar: se descarta aunque se haya elegido
        if (!filas.Any(i => !string.IsNullOrWhiteSpace(i.Atributo1Valor)))
        {
            ordenadas.Remove(ReposicionColumna.Atributo1);
        }

        if (!filas.Any(i => !string.IsNullOrWhiteSpace(i.Atributo2Valor)))
        {
            ordenadas.Remove(ReposicionColumna.Atributo2);
        }

        // Orden fijo del reporte, sea cual sea el orden del multiselect
        var orden = Enum.GetValues(typeof(ReposicionColumna)).Cast<ReposicionColumna>().ToList();
        // The report order is the declaration order of the ReposicionColumna members, so
        // reordering the enum reorders every export. This includes the canonical list in
        // Disponibles.
        ordenadas = ordenadas.OrderBy(c => orden.IndexOf(c)).ToList();

        // This runs when filtering removed every chosen column, for example when only cost columns
        // were picked without "Ver costos". The report then falls back to the defaults instead of
        // exporting with no columns.
        if (ordenadas.Count == 0)
        {
            ordenadas = Disponibles(variantes, verCostos)
                .Where(c => c.Defecto && (variantes || (c.Columna != ReposicionColumna.Atributo1 && c.Columna != ReposicionColumna.Atributo2)))
                .Select(c => c.Columna)
                .ToList();
        }
        else if (ordenadas[0] == ReposicionColumna.Sugerido || ordenadas[0] == ReposicionColumna.CostoEstimado)
        {
            // El artículo se antepone para que la primera columna no sea una cantidad o un importe.
            ordenadas.Insert(0, ReposicionColumna.Articulo);
        }

        return new ReposicionExportPlan(ordenadas, agrupacion, Agrupar(filas, agrupacion), diasVentas, etiquetaAtributo1, etiquetaAtributo2);
    }

    private static IReadOnlyList<ReposicionGrupo> Agrupar(List<ReposicionItem> items, ReposicionAgrupacion agrupacion)
    {
        if (agrupacion == ReposicionAgrupacion.Ninguna)
        {
            // Without grouping there is exactly one group, with a null title, holding all items in
            // their incoming order. This holds even when there are no items.
            return new[] { new ReposicionGrupo(null, items) };
        }

        // Los nombres se comparan sin distinguir mayúsculas; los vacíos y las etiquetas genéricas
        // caen en un único grupo sin nombre, que va al final.
        var grupos = new List<(string Nombre, bool Generico, List<ReposicionItem> Items)>();
        // Keys are compared ignoring case with the current culture, so "ACME" and "Acme" join one
        // group. The group keeps the spelling of the first item seen. Every item without a usable
        // name maps to the empty key, so they all land in the single generic group.
        var indicePorClave = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

        foreach (var item in items)
        {
            var nombre = NombreDeGrupo(item, agrupacion);
            var clave = nombre ?? string.Empty;
            if (!indicePorClave.TryGetValue(clave, out var indice))
            {
                indicePorClave[clave] = indice = grupos.Count;
                // The generic group is named with the "Sin …" text of the grouping. It is flagged
                // so it sorts last and is shown without the "Proveedor: " style prefix.
                grupos.Add((nombre ?? SinNombre(agrupacion), nombre == null, new List<ReposicionItem>()));
            }

            grupos[indice].Items.Add(item);
        }

        // OrderBy on the flag puts false before true, so named groups come first, alphabetically,
        // and the generic group comes last.
        return grupos
            .OrderBy(g => g.Generico)
            .ThenBy(g => g.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new ReposicionGrupo(g.Generico ? g.Nombre : $"{EtiquetaAgrupacion(agrupacion)}: {g.Nombre}", g.Items))
            .ToList();
    }

    /// <summary>
    /// The fallback text covers Ninguna. This text is used as the prefix of named group titles.
    /// </summary>
    internal static string EtiquetaAgrupacion(ReposicionAgrupacion agrupacion) => agrupacion switch
    {
        ReposicionAgrupacion.Proveedor => "Proveedor",
        ReposicionAgrupacion.Marca => "Marca",
        ReposicionAgrupacion.Categoria => "Categoría",
        _ => "Sin agrupar",
    };

    /// <summary>
    /// Any grouping other than Proveedor or Marca falls to the category wording.
    /// </summary>
    private static string SinNombre(ReposicionAgrupacion agrupacion) => agrupacion switch
    {
        ReposicionAgrupacion.Proveedor => "Sin proveedor",
        ReposicionAgrupacion.Marca => "Sin marca",
        _ => "Sin categoría",
    };

    /// <summary>Nombre normalizado del grupo del item, o <c>null</c> si cae bajo la etiqueta genérica.</summary>
    private static string? NombreDeGrupo(ReposicionItem item, ReposicionAgrupacion agrupacion)
    {
        var nombre = (agrupacion switch
        {
            ReposicionAgrupacion.Proveedor => item.Proveedor,
            ReposicionAgrupacion.Marca => item.Marca,
            _ => item.Categoria,
        })?.Trim();

        // The name is trimmed first, so names that are blank or only spaces count as missing.
        if (string.IsNullOrEmpty(nombre))
        {
            return null;
        }

        // Stored placeholder names such as "Sin Marca" or "Sin Cat." are treated like an empty
        // value so they merge into the generic group. This applies only to the brand and category
        // groupings; supplier names are never treated as generic.
        var etiquetaGenerica = agrupacion switch
        {
            ReposicionAgrupacion.Marca => nombre.Equals("Sin Marca", StringComparison.OrdinalIgnoreCase),
            ReposicionAgrupacion.Categoria => nombre.Equals("Sin Cat.", StringComparison.OrdinalIgnoreCase) ||
                     nombre.Equals("Sin categoría", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };

        return etiquetaGenerica ? null : nombre;
    }

    /// <summary>Armado común de la fila de total o subtotal: etiqueta, columnas que ocupa y totales.</summary>
    public ReposicionFilaResumen Resumen(ReposicionTotales totales, string? titulo)
    {
        // A null title marks the grand total; any other title is a group subtotal.
        var etiqueta = titulo == null ? "Total" : "Subtotal — " + titulo;
        var conSugerido = IndiceSugerido >= 0;
        // When the Sugerido column is absent, its total has no cell of its own, so it is appended
        // to the label text.
        if (!conSugerido)
        {
            etiqueta += " · Sugerido: " + totales.Texto();
        }

        // Items with no cost are left out of the cost total. The label reports how many there
        // were, but only when the cost column is shown.
        if (ConCosto && totales.SinCosto > 0)
        {
            etiqueta += $" ({totales.SinCosto} sin costo, no suman)";
        }

        // The total's label spans every column to the left of the first of Sugerido or Costo
        // estimado. For example, with Código, Artículo, Sugerido and Costo estimado the indices
        // are 2 and 3, so the label spans 2 columns. If neither column is present, it spans all
        // columns. Math.Max keeps the span at least 1 when the first total column is at index 0.
        var columnaTotal = new[] { IndiceSugerido, IndiceCostoEstimado }.Where(i => i >= 0).DefaultIfEmpty(Columnas.Count).Min();
        // Sugerido and Costo are null when their columns are absent, so the writers leave those
        // cells out.
        return new ReposicionFilaResumen(etiqueta, Math.Max(1, columnaTotal), conSugerido ? totales.Texto() : null, ConCosto ? totales.Costo : null);
    }

    /// <summary>Valor de una columna para el PDF/copia (texto ya formateado).</summary>
    public static string Texto(ReposicionItem item, ReposicionColumna columna)
        => columna switch
        {
            ReposicionColumna.Codigo => item.CodigoBarra,
            ReposicionColumna.Articulo => item.Articulo,
            ReposicionColumna.Marca => item.Marca,
            ReposicionColumna.Atributo1 => item.Atributo1Valor ?? string.Empty,
            ReposicionColumna.Atributo2 => item.Atributo2Valor ?? string.Empty,
            ReposicionColumna.Categoria => item.Categoria,
            ReposicionColumna.Proveedor => item.ProveedorDisplay,
            ReposicionColumna.CantidadActual => Cantidad(item.CantidadTotal, item.VentaPorPeso),
            ReposicionColumna.Minimo => item.UmbralAplicado.HasValue ? Cantidad(item.UmbralAplicado.Value, item.VentaPorPeso) : "—",
            ReposicionColumna.Origen => item.OrigenDisplay,
            ReposicionColumna.Vendidas => item.VentasNetas.HasValue ? Cantidad(item.VentasNetas.Value, item.VentaPorPeso) : "—",
            ReposicionColumna.AlcanzaPara => item.AlcanzaParaDisplay,
            ReposicionColumna.Sugerido => Cantidad(item.Sugerido, item.VentaPorPeso),
            ReposicionColumna.Motivo => item.MotivoDisplay,
            ReposicionColumna.CostoUnitario => item.CostoUnitario.HasValue ? ReportPdfDesign.FormatMoney(item.CostoUnitario.Value) : "—",
            _ => item.CostoEstimado.HasValue ? ReportPdfDesign.FormatMoney(item.CostoEstimado.Value) : "—",
        };

    /// <summary>
    /// Goods sold by weight get a " kg" suffix. Other quantities are formatted with no unit.
    /// </summary>
    private static string Cantidad(decimal valor, bool porPeso) => InformesExportPdfService.FormatearCantidad(valor) + (porPeso ? " kg" : "");
}
