/*
 * Models for a cash-register session, its movements with item lines, and the flattened rows used
 * for listing, reporting and printing. CajaSesion holds a session's opening and closing amounts
 * and its status, while CajaMovimiento and its CajaMovimientoItem list carry one movement's full
 * data. CajaMovimientoResumen is the read-side row, and its computed properties give a display
 * label, a signed ARS amount and a merged note. CajaSesionResumenActivo groups a session's totals
 * with its movement rows. Print options can be duplicated through Clone and are sent together with
 * the rows in CajaMovimientosPrintRequest.
 */
namespace sistemaStock.Models;

public sealed class CajaSesion
{
    public long Id { get; set; }
    /// <summary>
    /// Like several classes here, branch fields default to id 1 and "Sucursal principal", so an
    /// object built without branch data still carries a usable branch.
    /// </summary>
    public int SucursalId { get; set; } = 1;
    public string SucursalNombre { get; set; } = "Sucursal principal";
    public int UsuarioId { get; set; }
    public string UsuarioNombre { get; set; } = string.Empty;
    public string TerminalId { get; set; } = string.Empty;
    public string TerminalNombre { get; set; } = string.Empty;
    public DateTime FechaApertura { get; set; }
    public DateTime? FechaCierre { get; set; }
    public decimal MontoApertura { get; set; }
    /// <summary>
    /// Estado is free text. Only EstaAbierta interprets it, and that check ignores case.
    /// </summary>
    public string Estado { get; set; } = "Abierta";
    public decimal MontoEsperadoCierre { get; set; }
    public decimal? MontoContadoCierre { get; set; }
    public decimal DiferenciaCierre { get; set; }
    public string? ObservacionApertura { get; set; }
    public string? ObservacionCierre { get; set; }
    /// <summary>Ventas registradas en la sesión.</summary>
    public int CantidadVentas { get; set; }
    /// <summary>Efectivo que debería haber en la caja al cerrar la sesión.</summary>
    public decimal CajaEsperada => MontoEsperadoCierre;
    /// <summary>
    /// A null Estado or any value other than "Abierta" (in any casing) reads as closed. For
    /// example, "ABIERTA" is open and "Cerrada" is not.
    /// </summary>
    public bool EstaAbierta => string.Equals(Estado, "Abierta", StringComparison.OrdinalIgnoreCase);
}

public sealed class CajaMovimiento
{
    public long Id { get; set; }
    public long CajaSesionId { get; set; }
    public int SucursalId { get; set; } = 1;
    public string SucursalNombre { get; set; } = "Sucursal principal";
    public string Tipo { get; set; } = string.Empty;
    public long? CategoriaId { get; set; }
    public string? CategoriaNombre { get; set; }
    public decimal Monto { get; set; }
    public string? Metodo { get; set; }
    public DateTime Fecha { get; set; }
    public string? Observacion { get; set; }
    public string? ReferenciaExterna { get; set; }
    public int? ProveedorId { get; set; }
    public string? EmpleadoNombre { get; set; }
    public string? EntidadNombreLibre { get; set; }
    public string? ComprobanteAdjunto { get; set; }
    public int? CreadoPorUsuarioId { get; set; }
    public string? CreadoPorUsuarioNombre { get; set; }
    /// <summary>
    /// A movement created without currency data carries "PES" at a rate of one.
    /// </summary>
    public string MonedaId { get; set; } = "PES";
    public decimal MonedaCotizacion { get; set; } = decimal.One;
    public DateTime? FechaCreacionUtc { get; set; }
    /// <summary>
    /// Items starts as an empty list rather than null, so callers can enumerate or add lines
    /// without a null check.
    /// </summary>
    public List<CajaMovimientoItem> Items { get; set; } = [];
}

public sealed class CajaMovimientoItem
{
    public long Id { get; set; }
    public long CajaMovimientoId { get; set; }
    public int? ProductoId { get; set; }
    public long? ProductoNumeroSucursal { get; set; }
    public string Articulo { get; set; } = string.Empty;
    public string? Variante1 { get; set; }
    public string? Variante2 { get; set; }
    public decimal Cantidad { get; set; }
    public decimal CostoUnitarioSnapshot { get; set; }
    public decimal CostoTotal { get; set; }
    public bool VentaPorPeso { get; set; }
    public string? UnidadMedida { get; set; }
}

/// <summary>
/// Carries both the original Monto in MonedaId and MontoArs. The display properties below work only
/// from MontoArs and Tipo.
/// </summary>
public sealed class CajaMovimientoResumen
{
    public long Id { get; set; }
    public long CajaSesionId { get; set; }
    public int SucursalId { get; set; } = 1;
    public string SucursalNombre { get; set; } = "Sucursal principal";
    public int UsuarioCajaId { get; set; }
    public string UsuarioCajaNombre { get; set; } = string.Empty;
    public string TerminalId { get; set; } = string.Empty;
    public string TerminalNombre { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string Metodo { get; set; } = string.Empty;
    public string CategoriaNombre { get; set; } = string.Empty;
    public string MonedaId { get; set; } = "PES";
    public decimal Monto { get; set; }
    public decimal MontoArs { get; set; }
    public string? Observacion { get; set; }
    public string? EntidadNombre { get; set; }
    public string? ReferenciaExterna { get; set; }
    public int? CreadoPorUsuarioId { get; set; }
    public string? CreadoPorUsuarioNombre { get; set; }
    public int CantidadItems { get; set; }
    public string? DetalleItems { get; set; }

    /// <summary>
    /// Tipo is trimmed before matching, so " Retiro " maps to "Retiro", but the match is
    /// case-sensitive. Unknown codes fall through to the untrimmed Tipo, and a null Tipo yields an
    /// empty string.
    /// </summary>
    public string TipoDisplay => Tipo?.Trim() switch
    {
        "IngresoManual" => "Ingreso manual",
        "Aporte" => "Aporte",
        "Retiro" => "Retiro",
        "Gasto" => "Gasto",
        "Pago" => "Pago",
        "Desperdicio" => "Desperdicio",
        "AjusteCaja" => "Ajuste de caja",
        _ => Tipo ?? string.Empty
    };

    public bool EsAnulacion => CajaMovimientoTipos.EsReferenciaAnulacion(ReferenciaExterna);

    public decimal MontoArsVisual
    {
        get
        {
            // El cierre de caja (ajuste) ya viene con signo propio; no invertir.
            if (string.Equals(Tipo, "AjusteCaja", StringComparison.OrdinalIgnoreCase))
                return MontoArs;

            // The stored sign of MontoArs is discarded, so the displayed sign depends only on Tipo
            // and on whether the row is a reversal.
            var absoluto = Math.Abs(MontoArs);
            bool esEgreso = string.Equals(Tipo, "Retiro", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(Tipo, "Gasto", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(Tipo, "Pago", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(Tipo, "Desperdicio", StringComparison.OrdinalIgnoreCase);

            // Retiro, Gasto, Pago and Desperdicio count as outflows, and every other type counts
            // as inflow. A Gasto of 1500, stored as 1500 or -1500, shows -1500, or +1500 when
            // EsAnulacion is true. An Aporte of 200 shows 200, or -200 when reversed.
            var signado = esEgreso ? -absoluto : absoluto;
            return EsAnulacion ? -signado : signado;
        }
    }

    public string ObservacionVisual
    {
        get
        {
            // With no item detail, the note is returned as is, untrimmed. With detail but no note,
            // only the detail is returned. With both, they are joined and only the note is
            // trimmed: "2 x Harina" and " vencido " give "2 x Harina | vencido".
            if (string.IsNullOrWhiteSpace(DetalleItems))
                return Observacion;

            return string.IsNullOrWhiteSpace(Observacion)
                ? DetalleItems
                : $"{DetalleItems} | {Observacion.Trim()}";
        }
    }
}

/// <summary>
/// Mirrors CajaSesion, but CajaEsperada is a stored value rather than one derived from
/// MontoEsperadoCierre, and it counts movements instead of sales.
/// </summary>
public sealed class CajaSesionResumen
{
    public long Id { get; set; }
    public int SucursalId { get; set; } = 1;
    public string SucursalNombre { get; set; } = "Sucursal principal";
    public int UsuarioId { get; set; }
    public string UsuarioNombre { get; set; } = string.Empty;
    public string TerminalId { get; set; } = string.Empty;
    public string TerminalNombre { get; set; } = string.Empty;
    public DateTime FechaApertura { get; set; }
    public DateTime? FechaCierre { get; set; }
    public decimal MontoApertura { get; set; }
    public string Estado { get; set; } = "Abierta";
    public decimal CajaEsperada { get; set; }
    public decimal? CajaContada { get; set; }
    public decimal Diferencia { get; set; }
    public string? ObservacionApertura { get; set; }
    public string? ObservacionCierre { get; set; }
    public int CantidadMovimientos { get; set; }
}

public sealed class CajaReporteRequest
{
    public DateTime FechaDesde { get; set; }
    public DateTime FechaHasta { get; set; }
    public int? VendedorId { get; set; }
    public long? CajaSesionId { get; set; }
}

public sealed class CajaSesionResumenActivo
{
    public decimal TotalVentasNeto { get; set; }
    public decimal TotalSaldoFavorAplicado { get; set; }
    public decimal TotalCobrado { get; set; }
    public decimal TotalIngresosManuales { get; set; }
    public decimal TotalAportes { get; set; }
    public decimal TotalRetiros { get; set; }
    public decimal TotalGastos { get; set; }
    public decimal TotalPagos { get; set; }
    public decimal TotalDesperdicios { get; set; }
    public decimal CajaEsperada { get; set; }
    public List<CajaMovimientoResumen> MovimientosCaja { get; set; } = [];
}

public sealed class CajaMovimientosPrintOptions
{
    public CajaMovimientosPrintFormat Format { get; set; }
    public CajaMovimientosPrintGrouping Grouping { get; set; }
    public CajaMovimientosPrintAction Action { get; set; }
    public bool SortAscending { get; set; }
    public bool IncludeSummary { get; set; } = true;
    public bool IncludeSubtotals { get; set; } = true;
    public bool IncludeOriginalCurrencyTotals { get; set; }
    public bool IncludeItemDetails { get; set; } = true;
    public string Title { get; set; } = "Movimientos de caja";
    public string? Note { get; set; }
    public string? PrinterName { get; set; }
    public int Copies { get; set; } = 1;
    /// <summary>
    /// The default column set compares keys case-insensitively. "Categoria" and "Entidad" are
    /// literal keys, not property names, since the row's properties are CategoriaNombre and
    /// EntidadNombre. Assigning a different set replaces this comparer with that set's own.
    /// </summary>
    public HashSet<string> Columns { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        nameof(CajaMovimientoResumen.Fecha),
        nameof(CajaMovimientoResumen.Tipo),
        "Categoria",
        nameof(CajaMovimientoResumen.Metodo),
        "Entidad",
        nameof(CajaMovimientoResumen.Observacion),
        nameof(CajaMovimientoResumen.DetalleItems),
        nameof(CajaMovimientoResumen.MontoArs)
    };

    /// <summary>
    /// Columns is rebuilt as a new set, so changing the copy's columns leaves the original
    /// untouched. A null Columns becomes an empty set, and the copy always compares ignoring case.
    /// </summary>
    public CajaMovimientosPrintOptions Clone()
    {
        return new CajaMovimientosPrintOptions
        {
            Format = Format,
            Grouping = Grouping,
            Action = Action,
            SortAscending = SortAscending,
            IncludeSummary = IncludeSummary,
            IncludeSubtotals = IncludeSubtotals,
            IncludeOriginalCurrencyTotals = IncludeOriginalCurrencyTotals,
            IncludeItemDetails = IncludeItemDetails,
            Title = Title,
            Note = Note,
            PrinterName = PrinterName,
            Copies = Copies,
            Columns = new HashSet<string>(Columns ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase)
        };
    }
}

public sealed class CajaMovimientosPrintRequest
{
    /// <summary>
    /// Init-only and empty by default, so a request built without rows still enumerates safely.
    /// </summary>
    public IReadOnlyList<CajaMovimientoResumen> Movements { get; init; } = [];
    public CajaMovimientosPrintOptions Options { get; init; } = new();
    /// <summary>
    /// Unless set in the initializer, this defaults to the local time at which the request object
    /// was created.
    /// </summary>
    public DateTime GeneratedAt { get; init; } = DateTime.Now;
    public string GeneratedBy { get; init; } = string.Empty;
}
