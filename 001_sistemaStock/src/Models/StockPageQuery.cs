using System.Collections.Generic;

namespace sistemaStock.Models
{
    /// <summary>Filtros, orden y página de una consulta de stock.</summary>
    public class StockPageQuery
    {
        public string SearchTerm { get; set; } = string.Empty;
        public string? Categoria { get; set; }
        public string? Marca { get; set; }
        public string? Proveedor { get; set; }
        public string? Variante1 { get; set; }
        public string? Variante2 { get; set; }
        public bool OcultarSinStock { get; set; }
        public bool SoloVentaPorPeso { get; set; }
        /// <summary>Lista de precios (1 a 5) cuyo precio debe estar cargado; null sin filtro.</summary>
        public int? ListaPrecioFiltroId { get; set; }
        public bool MostrarDesglose { get; set; }
        public bool ExcluirPadresConVariantes { get; set; }
        /// <summary>Solo estos productos (o sus variantes); null sin filtro, vacía no trae nada.</summary>
        public IReadOnlyList<int>? ProductoIds { get; set; }
        public int PageSize { get; set; }
        public int PageNumber { get; set; } = 1;
        public bool IncludeAllRows { get; set; }
        public StockSortField SortField { get; set; }
        public bool SortDescending { get; set; }
    }
}
