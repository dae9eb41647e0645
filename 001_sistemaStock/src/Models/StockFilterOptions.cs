/*
 * Carries five string lists of filter values; each starts as an empty list, so a new instance can
 * be filled without creating the lists first.
 */
using System.Collections.Generic;

namespace sistemaStock.Models
{
    /// <summary>Valores disponibles para los filtros de stock.</summary>
    public class StockFilterOptions
    {
        public List<string> Categorias { get; set; } = new();
        public List<string> Marcas { get; set; } = new();
        public List<string> Proveedores { get; set; } = new();
        public List<string> Variantes1 { get; set; } = new();
        public List<string> Variantes2 { get; set; } = new();
    }
}
