using System.Collections.Generic;

namespace sistemaStock.Models
{
    /// <summary>Una página de stock: las filas visibles y las filas leídas de la base.</summary>
    public class StockPageResult
    {
        public List<Producto> Items { get; set; } = new();
        public List<Producto> SourceItems { get; set; } = new();
        public int TotalItems { get; set; }
        public int CurrentPage { get; set; } = 1;
        public int PageSize { get; set; }
        public bool KeepSourceOrder { get; set; }
    }
}
