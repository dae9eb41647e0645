using System.Windows;

namespace sistemaStock.Helpers
{
    /// <summary>Fila de un ranking de ganancias, con la imagen del catálogo que aporta la clase base.</summary>
    internal sealed record GananciaRankingFila(string Clave, string? Nombre, int? ProductoId, decimal Ventas, decimal Ganancia, string? MargenTexto) : GananciaFilaConImagen
    {
        /// <summary>
        /// True only for a strictly negative profit; zero profit is not flagged. Lets the ranking
        /// mark loss-making rows without comparing the amount itself.
        /// </summary>
        public bool GananciaNegativa => Ganancia < 0;
    }

    /// <summary>Producto vendido sin costo cargado (el «Sin Costo»).</summary>
    internal sealed record GananciaSinCostoFila(string Nombre, int? ProductoId, decimal VentasSinCosto, decimal Unidades) : GananciaFilaConImagen;

    /// <summary>Pregunta con dos botones (la del IVA en ganancias).</summary>
    internal sealed record GananciasPreguntaIva(string Texto, string Si, string No);
}
