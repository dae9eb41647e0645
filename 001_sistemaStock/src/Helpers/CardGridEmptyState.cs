namespace sistemaStock.Helpers;

/// <summary>
/// Estado vacío de una grilla de tarjeta (cards-lists.md «Estados vacíos»). El estándar exige
/// distinguir «aún no hay nada» (lo cargás vos) de «no se halló nada con ese criterio» (conviene
/// limpiar la búsqueda); los envuelve <see cref="CardGridHelper.ConfigureEmptyState"/>.
/// </summary>
public enum CardGridEmptyState
{
    /// <summary>Con datos cargados: la grilla no muestra ningún mensaje.</summary>
    None = 0,

    /// <summary>Todavía no hay nada que mostrar (pantalla nueva o lista vaciada).</summary>
    NoData,

    /// <summary>Hay datos, pero la búsqueda o los filtros activos no devuelven nada.</summary>
    NoResults,
}
