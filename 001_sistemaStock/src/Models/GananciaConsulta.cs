/*
 * Holds the settable parameters of one real-profit panel query; rankings default to included,
 * while comparisons start off and the branch, adjustments and reference day start null.
 */
using System;

namespace sistemaStock.Models;

/// <summary>Parámetros de una consulta del panel de ganancia real.</summary>
public class GananciaConsulta
{
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public GananciaAgrupacion Agrupacion { get; set; }
    public int? SucursalId { get; set; }
    public bool IncluirComparaciones { get; set; }
    public GananciaAjustes? Ajustes { get; set; }
    public DateTime? Hoy { get; set; }
    public bool IncluirRankings { get; set; } = true;
}
