using System.Collections.Generic;

namespace sistemaStock.Models
{
    /// <summary>
    /// Una página de clientes, el saldo de todos los clientes que cumplen el filtro y el saldo
    /// actual de los clientes seleccionados.
    /// </summary>
    public sealed record ClientesPageResult(
        ListPage<Cliente> Page,
        decimal SaldoFiltrado,
        IReadOnlyDictionary<int, decimal> SelectedBalances);
}
