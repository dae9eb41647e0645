namespace sistemaStock.Models
{
    /// <summary>Página en que aparece un producto dentro de una consulta de stock.</summary>
    public class StockPageLocatorResult
    {
        public bool Found { get; set; }
        public int PageNumber { get; set; } = 1;
        public int? VisibleRowId { get; set; }
    }
}
