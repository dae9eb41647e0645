/*
 * Data shapes for the stock-rotation and tied-up-capital report. They cover per-product rows,
 * per-branch restock data, totals per segment and per category, a comparison against the previous
 * period, and the report object that gathers them all.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Models
{
    /// <summary>Segmentación de productos por nivel de rotación (ABC + sin movimiento).</summary>
    public class ProductoRotacionRow
    {
        public int Id { get; set; }
        public string? CodigoBarra { get; set; }
        public string Articulo { get; set; } = string.Empty;
        public string? Marca { get; set; }
        public string? Atributo1Valor { get; set; }
        public string? Atributo2Valor { get; set; }
        public string? Categoria { get; set; }
        /// <summary>
        /// Falls back to "Sin categoría" when the category is null, empty or whitespace. The ! is
        /// valid because that check already excluded null.
        /// </summary>
        public string CategoriaDisplay => !string.IsNullOrWhiteSpace(Categoria) ? Categoria! : "Sin categoría";

        /// <summary>
        /// Stock and units sold are decimal, so quantities can be fractional, as with VentaPorPeso
        /// items.
        /// </summary>
        public decimal Stock { get; set; }
        public decimal UnidadesVendidas { get; set; }
        /// <summary>null cuando el producto nunca se vendió.</summary>
        public DateTime? UltimaVenta { get; set; }
        /// <summary>
        /// Shows a two-digit day and month plus the year, and the '/' takes the current culture's
        /// date separator. A product with no recorded sale shows "Nunca".
        /// </summary>
        public string UltimaVentaDisplay => UltimaVenta.HasValue
            ? UltimaVenta.Value.ToString("dd/MM/yyyy")
            : "Nunca";
        public int? DiasSinVender { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal PrecioVenta { get; set; }
        public decimal ValorInmovilizadoCosto { get; set; }
        public decimal ValorInmovilizadoVenta { get; set; }
        public decimal MargenUnitario { get; set; }
        public decimal MargenInmovilizado { get; set; }
        public bool VentaPorPeso { get; set; }
        public string? UnidadMedida { get; set; }
        public string? ImagenUrl { get; set; }
        public string? ImagenPath { get; set; }
        public string Sugerencia { get; set; } = string.Empty;
        public string Segmento { get; set; } = string.Empty;
        public bool StockSinControl { get; set; }
    }

    /// <summary>Datos de reposición de un producto en la sucursal.</summary>
    public class ProductoReposicionDatos
    {
        public int Id { get; set; }
        /// <summary>
        /// Defaults to branch 1 when whoever fills the object sets no branch.
        /// </summary>
        public int SucursalId { get; set; } = 1;
        public long? NumeroSucursal { get; set; }
        public decimal Stock { get; set; }
        public decimal? StockMinimo { get; set; }
        public int? ProveedorId { get; set; }
        public string? Proveedor { get; set; }
        public DateTime? FechaRegistro { get; set; }
    }

    /// <summary>Métricas totales de un bucket de segmentación (A/B/C/Sin movimiento).</summary>
    public class RotacionSegmentacion
    {
        /// <summary>
        /// Each bucket keeps a product count plus summed units, cost and sale value tied up, and
        /// margin.
        /// </summary>
        public int Count { get; set; }
        public decimal Unidades { get; set; }
        public decimal InmovilizadoCosto { get; set; }
        public decimal InmovilizadoVenta { get; set; }
        public decimal Margen { get; set; }
    }

    /// <summary>Métricas de rotación desglosadas por categoría de producto.</summary>
    public class RotacionCategoriaRow
    {
        /// <summary>
        /// Has the same metrics as RotacionSegmentacion, plus the category name that labels the
        /// row.
        /// </summary>
        public string Categoria { get; set; } = string.Empty;
        public int Count { get; set; }
        public decimal Unidades { get; set; }
        public decimal InmovilizadoCosto { get; set; }
        public decimal InmovilizadoVenta { get; set; }
        public decimal Margen { get; set; }
    }

    /// <summary>Comparación de las métricas clave contra el período anterior de igual longitud.
    /// Algún valor null = no hay dato base confiable para comparar.</summary>
    public class RotacionTendencia
    {
        public bool Disponible { get; set; }
        public bool ConsultaAnteriorFallida { get; set; }
        /// <summary>
        /// The period bounds are kept as text, not DateTime, so whoever fills them fixes their
        /// format.
        /// </summary>
        public string? PeriodoAnteriorDesde { get; set; }
        public string? PeriodoAnteriorHasta { get; set; }
        /// <summary>
        /// Each delta is nullable on its own, so one metric can lack a base while the others still
        /// compare.
        /// </summary>
        public decimal? ProductosBajaRotacionDelta { get; set; }
        public decimal? ValorInmovilizadoCostoDelta { get; set; }
        public decimal? ValorInmovilizadoVentaDelta { get; set; }
        public decimal? MargenInmovilizadoDelta { get; set; }
    }

    /// <summary>Resultado del informe de rotación y capital inmovilizado.</summary>
    public class RotacionReporte
    {
        public int TotalProductos { get; set; }
        public int ProductosBajaRotacion { get; set; }
        public decimal UnidadesParadas { get; set; }
        public decimal ValorInmovilizadoCosto { get; set; }
        public decimal ValorInmovilizadoVenta { get; set; }
        public decimal MargenInmovilizado { get; set; }
        public decimal PorcentajeCatalogo { get; set; }
        public int ProductosStockSinControl { get; set; }

        /// <summary>Totales por bucket de segmentación.</summary>
        public Dictionary<string, RotacionSegmentacion> Segmentacion { get; set; } = new();
        public List<RotacionCategoriaRow> PorCategoria { get; set; } = new();
        /// <summary>
        /// Starts as a fresh RotacionTendencia with Disponible false, so a report without trend
        /// data still has a non-null object.
        /// </summary>
        public RotacionTendencia Tendencia { get; set; } = new();
        /// <summary>
        /// Every collection starts empty rather than null, so consumers can iterate over it without
        /// checks.
        /// </summary>
        public List<ProductoRotacionRow> Items { get; set; } = new();
        public List<string> MetricasFueraDeRango { get; set; } = new();
        /// <summary>
        /// Holds int product ids, matching ProductoRotacionRow.Id.
        /// </summary>
        public List<int> ProductoIdsConDesborde { get; set; } = new();
    }
}
