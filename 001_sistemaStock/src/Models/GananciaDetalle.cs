using System.Collections.Generic;

namespace sistemaStock.Models;

/// <summary>
/// Desgloses del panel de ganancia real por período: fugas, precios atrasados,
/// puente de caja, mapa de productos, rendimiento por categoría y alertas.
/// </summary>
public class GananciaDetalle
{
    public GananciaFugas Fugas { get; set; } = new();
    public List<PrecioAtrasado> PreciosAtrasados { get; set; } = new();
    public MapaProductos MapaProductos { get; set; } = new();
    public List<RendimientoCategoria> RendimientoCategorias { get; set; } = new();
    public PuenteCaja PuenteCaja { get; set; } = new();

    /// <summary>Alertas curadas: los 3 cambios de mayor impacto del período, ordenados por monto desc.</summary>
    public List<GananciaAlerta> Alertas { get; set; } = new();

    /// <summary>Por qué el puente de caja puede no cerrar. Null si cierra.</summary>
    public string? PuenteCajaMotivo { get; set; }
}

/// <summary>Fugas entre la ganancia cruda y la real del período.</summary>
public class GananciaFugas
{
    /// <summary>Total de descuentos del período.</summary>
    public decimal Descuentos { get; set; }

    /// <summary>Descuentos sobre la ganancia.</summary>
    public decimal? DescuentosSobreGanancia { get; set; }

    /// <summary>Descuentos agrupados por vendedor, con su fracción sobre la ganancia.</summary>
    public List<DescuentoVendedor> DescuentosPorVendedor { get; set; } = new();

    /// <summary>
    /// Initialized so consumers can read nested totals without null checks.
    /// </summary>
    public GananciaDevoluciones Devoluciones { get; set; } = new();
    public VentasBajoCosto VentasBajoCosto { get; set; } = new();
}

public class DescuentoVendedor
{
    public int? VendedorId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public decimal Descuentos { get; set; }
    public decimal? SobreGanancia { get; set; }
}

public class GananciaDevoluciones
{
    /// <summary>Devuelto del período.</summary>
    public decimal Monto { get; set; }

    /// <summary>Productos más devueltos del período.</summary>
    public List<ProductoDevuelto> ProductosMasDevueltos { get; set; } = new();
}

/// <summary>
/// The product id can be null, so Clave is a second identifier for the row.
/// </summary>
public class ProductoDevuelto
{
    public int? ProductoId { get; set; }
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public decimal Unidades { get; set; }
}

/// <summary>Ventas por debajo del costo, desglosadas por causa.</summary>
public class VentasBajoCosto
{
    /// <summary>
    /// The count and loss are totals; PorDescuento and PorPrecio split them by cause.
    /// </summary>
    public int Cantidad { get; set; }
    public decimal Perdida { get; set; }
    public CausaBajoCosto PorDescuento { get; set; } = new();
    public CausaBajoCosto PorPrecio { get; set; } = new();

    /// <summary>Ventas de mayor pérdida, cada una con su causa.</summary>
    public List<VentaBajoCosto> Principales { get; set; } = new();
}

public class CausaBajoCosto
{
    public int Cantidad { get; set; }
    public decimal Perdida { get; set; }
}

public class VentaBajoCosto
{
    public int VentaId { get; set; }
    public int? ProductoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public decimal Perdida { get; set; }

    /// <summary>"descuento" o "precio".</summary>
    public string Causa { get; set; } = string.Empty;
}

/// <summary>Producto con precio atrasado: el costo se movió y el precio no.</summary>
public class PrecioAtrasado
{
    public int ProductoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Categoria { get; set; } = string.Empty;
    public decimal Stock { get; set; }
    public decimal PrecioVenta { get; set; }
    public decimal Costo { get; set; }

    /// <summary>Margen con los costos actuales.</summary>
    public decimal MargenActual { get; set; }

    /// <summary>Margen del período. Null si no se vendió en el período.</summary>
    public decimal? MargenPeriodo { get; set; }

    /// <summary>
    /// Sales with a loaded cost, used as the base for the estimated loss.
    /// </summary>
    public decimal VentasConCosto { get; set; }
    public decimal PerdidaEstimada { get; set; }

    /// <summary>Motivo por el que el precio quedó atrasado.</summary>
    public string Motivo { get; set; } = string.Empty;
}

/// <summary>Cuadrantes de productos según las medianas de margen y ganancia.</summary>
public class MapaProductos
{
    /// <summary>
    /// Filled by GananciaInsights.ClasificarMapaProductos; each product falls in exactly one
    /// quadrant.
    /// </summary>
    public List<GananciaGrupo> Estrellas { get; set; } = new();
    public List<GananciaGrupo> Caballitos { get; set; } = new();
    public List<GananciaGrupo> Joyas { get; set; } = new();
    public List<GananciaGrupo> ARevisar { get; set; } = new();
    /// <summary>
    /// Margin median rounded to 4 decimals and profit median to 2, for display only; the split uses
    /// the unrounded values.
    /// </summary>
    public decimal MedianaMargen { get; set; }
    public decimal MedianaGanancia { get; set; }
}

/// <summary>Ganancia, costo de stock y rendimiento por categoría.</summary>
public class RendimientoCategoria
{
    public string Categoria { get; set; } = string.Empty;
    public decimal Ganancia { get; set; }
    public decimal StockCosto { get; set; }

    /// <summary>Ganancia sobre costo de stock.</summary>
    public decimal? Rendimiento { get; set; }
}

/// <summary>Puente de la ganancia a la plata que queda disponible.</summary>
public class PuenteCaja
{
    public decimal Ganancia { get; set; }
    /// <summary>
    /// Plain amounts of the cash bridge; it may not close, and PuenteCajaMotivo says why.
    /// </summary>
    public decimal TeDeben { get; set; }
    public decimal Retiros { get; set; }
    public decimal Gastos { get; set; }
    public decimal Pagos { get; set; }
    public decimal Desperdicios { get; set; }
    public decimal DespuesDeGastos { get; set; }
}

/// <summary>Una alerta curada lista para mostrar.</summary>
public class GananciaAlerta
{
    /// <summary>Una de: margen_bajo, precios_atrasados, bajo_costo, descuentos_suben, sin_costo, retiros_mayores.</summary>
    public string Codigo { get; set; } = string.Empty;

    /// <summary>Texto breve con el impacto.</summary>
    public string Mensaje { get; set; } = string.Empty;

    /// <summary>Monto en pesos del impacto: el que rankea las alertas (mayor a menor).</summary>
    public decimal Monto { get; set; }

    /// <summary>Cantidad afectada: precios_atrasados y bajo_costo.</summary>
    public int? Cantidad { get; set; }
}

/// <summary>Insumos del período + comparación para construir las alertas curadas (ver <see cref="GananciaInsights.ConstruirAlertas"/>).</summary>
public class GananciaAlertaEntrada
{
    /// <summary>Totales del período.</summary>
    public GananciaMontos Totales { get; set; } = new();

    /// <summary>Totales del período de comparación. Null si no hay comparación.</summary>
    public GananciaMontos? Anterior { get; set; }

    public decimal Descuentos { get; set; }
    /// <summary>
    /// Null or 0 means there is no base, so the discount-growth alert is not raised.
    /// </summary>
    public decimal? DescuentosAnterior { get; set; }
    public int PreciosAtrasadosCantidad { get; set; }
    public decimal PreciosAtrasadosMonto { get; set; }
    public int BajoCostoCantidad { get; set; }
    public decimal BajoCostoPerdida { get; set; }
    public decimal Retiros { get; set; }
}
