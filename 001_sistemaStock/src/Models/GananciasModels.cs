using System;
using System.Collections.Generic;

namespace sistemaStock.Models
{
    /// <summary>
    /// Montos de ventas y ganancia de un conjunto de ventas (un período, una categoría, un producto, etc.).
    /// </summary>
    public class GananciaMontos
    {
        /// <summary>Total facturado por las ventas, con IVA (mismo criterio que el informe de ventas).</summary>
        public decimal Ventas { get; set; }

        /// <summary>Total facturado sin costo cargado, con IVA.</summary>
        public decimal VentasSinCosto { get; set; }

        /// <summary>Total facturado sin el IVA configurado para la sucursal.</summary>
        public decimal VentasSinIvaConfigurado { get; set; }

        /// <summary>Monto total de costo (unidades vendidas × costo unitario).</summary>
        public decimal Costo { get; set; }

        /// <summary>Unidades totales vendidas.</summary>
        public decimal Unidades { get; set; }

        /// <summary>Cantidad de ventas distintas que integran el conjunto.</summary>
        public int CantidadVentas { get; set; }

        /// <summary>Ventas de productos que sí tienen costo cargado (el total en el que se pudo calcular la ganancia).</summary>
        public decimal VentasConCosto { get; set; }

        /// <summary>Ganancia = ventas (sin IVA configurado) - costo. Solo cuenta los productos que tienen costo cargado.</summary>
        public decimal Ganancia { get; set; }

        /// <summary>Margen sobre ventas = ganancia / ventas (sin IVA configurado, con costo) × 100. Null si no aplica.</summary>
        public decimal? Margen { get; set; }
    }

    /// <summary>Una fila de la evolución por período (mes o año), con los montos del período.</summary>
    public class GananciaPeriodo : GananciaMontos
    {
        /// <summary>Etiqueta de visualización del período ("Abril 2026" o "2026").</summary>
        public string Etiqueta { get; set; } = string.Empty;

        /// <summary>Fecha de inicio del período.</summary>
        public DateTime Desde { get; set; }

        /// <summary>Fecha de fin del período.</summary>
        public DateTime Hasta { get; set; }
    }

    /// <summary>Una fila de un desglose (categoría, producto, cajero, sucursal), con los montos del grupo.</summary>
    public class GananciaGrupo : GananciaMontos
    {
        /// <summary>Clave interna del grupo (nombre de categoría, código del producto, código del cajero, código de sucursal).</summary>
        public string Clave { get; set; } = string.Empty;

        /// <summary>Nombre de visualización del grupo.</summary>
        public string Nombre { get; set; } = string.Empty;

        /// <summary>Producto asociado al grupo, si corresponde.</summary>
        public int? ProductoId { get; set; }

        /// <summary>Mejor descripción observada del producto en las ventas agrupadas.</summary>
        public string Articulo { get; set; }

        /// <summary>Marca asociada al grupo, aunque el agrupador principal sea otra dimensión.</summary>
        public string Marca { get; set; }
    }

    /// <summary>Totales de ventas y ganancia de un período de comparación.</summary>
    public class GananciaComparacion
    {
        /// <summary>Totales del período.</summary>
        public GananciaMontos Totales { get; set; } = new GananciaMontos();

        /// <summary>Fecha de inicio del período.</summary>
        public DateTime Desde { get; set; }

        /// <summary>Fecha de fin del período.</summary>
        public DateTime Hasta { get; set; }
    }

    /// <summary>Proyección del mes en curso, comparable con el mismo mes del año anterior.</summary>
    public class GananciaProyeccion
    {
        /// <summary>Ganancia proyectada al ritmo del mes en curso hasta hoy.</summary>
        public decimal Proyeccion { get; set; }

        /// <summary>Días transcurridos del mes en curso hasta hoy.</summary>
        public int DiasTranscurridos { get; set; }

        /// <summary>Días totales del mes en curso.</summary>
        public int DiasDelMes { get; set; }

        /// <summary>Objetivo/proyección manual configurada para el mes en curso. Null si no está configurada.</summary>
        public decimal? Meta { get; set; }

        /// <summary>Avance del mes sobre la meta configurada. Ej.: 1.05 = 105% de la meta.</summary>
        public decimal? AvanceMeta { get; set; }
    }

    /// <summary>
    /// Reporte consolidado de ganancia: totales, comparativos contra el período y el año anteriores,
    /// y desgloses por período, categoría, producto, cajero y sucursal.
    /// </summary>
    public class GananciaReporte
    {
        /// <summary>
        /// Start of the reported period. Anterior and AnioAnterior each carry their own
        /// Desde/Hasta, so this pair applies only to Totales and the breakdowns.
        /// </summary>
        public DateTime Desde { get; set; }
        /// <summary>
        /// End of the reported period. Proyeccion is filled only when this range is the current
        /// month; otherwise it stays null.
        /// </summary>
        public DateTime Hasta { get; set; }
        /// <summary>
        /// Sets the size of each row in Periodos, which is a month or a year according to
        /// GananciaPeriodo.Etiqueta. Changing it changes how many rows Periodos has, but not the
        /// totals of the period.
        /// </summary>
        public GananciaAgrupacion Agrupacion { get; set; }

        /// <summary>Totales del período.</summary>
        public GananciaMontos Totales { get; set; } = new GananciaMontos();

        /// <summary>Descuentos sobre el total del período. IVA ya calculado sobre items con el descuento aplicado.</summary>
        public decimal Descuentos { get; set; }

        /// <summary>Notas de crédito del período. IVA calculado por nota (y prorrateado si tienen varias alícuotas).</summary>
        public decimal NotasCredito { get; set; }

        /// <summary>Notas de débito del período. Mismo criterio que NC pero sumando.</summary>
        public decimal NotasDebito { get; set; }

        /// <summary>Costo devuelto por NC/ND (sin IVA). 0 si no había costo registrado en NC o no se devolvió mercadería.</summary>
        public decimal CostoDevuelto { get; set; }

        /// <summary>Cantidad de productos distintos sin costo cargado en el período.</summary>
        public int ProductosSinCosto { get; set; }

        /// <summary>True cuando la cuenta se hizo sobre montos sin IVA porque el IVA está apagado en la sucursal.</summary>
        public bool CalculoSinIva { get; set; }

        public bool EsResponsableInscripto { get; set; }

        /// <summary>True cuando la configuración permite elegir caso a caso si la posición IVA de la operación
        /// incluye IVA. La elección real la hace cada cliente al cambiar la alícuota; acá solo se advierte que
        /// el cálculo puede depender de lo cargado en los precios.</summary>
        public bool RequierePreguntaIva { get; set; }

        /// <summary>País del comprador (2 letras, por defecto AR). El reporte cambia el cálculo según si es del país o del exterior.</summary>
        public string Pais { get; set; } = "AR";

        /// <summary>Totales del período anterior.</summary>
        public GananciaComparacion Anterior { get; set; }

        /// <summary>Totales del mismo período del año anterior.</summary>
        public GananciaComparacion AnioAnterior { get; set; }

        /// <summary>Proyección del mes en curso. Null si el período no es el mes en curso.</summary>
        public GananciaProyeccion Proyeccion { get; set; }

        /// <summary>Evolución por período según agrupación, con los montos de cada período.</summary>
        public List<GananciaPeriodo> Periodos { get; set; } = new List<GananciaPeriodo>();

        /// <summary>Desglose por categoría del producto dentro del período.</summary>
        public List<GananciaGrupo> PorCategoria { get; set; } = new List<GananciaGrupo>();

        /// <summary>Desglose por producto dentro del período.</summary>
        public List<GananciaGrupo> PorProducto { get; set; } = new List<GananciaGrupo>();

        /// <summary>Desglose por vendedor dentro del período.</summary>
        public List<GananciaGrupo> PorVendedor { get; set; } = new List<GananciaGrupo>();

        /// <summary>Desglose por sucursal dentro del período.</summary>
        public List<GananciaGrupo> PorSucursal { get; set; } = new List<GananciaGrupo>();

        /// <summary>Ajustes aplicados sobre el total.</summary>
        public GananciaAjustes Ajustes { get; set; } = new GananciaAjustes();
    }
}
