using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Al editar un producto, decide qué listas derivadas siguen a su lista base y cuáles quedaron
/// con un precio puesto a mano.
/// </summary>
public static class ListaPrecioSeguimiento
{
    /// <summary>
    /// Precios: el precio que debe mostrar cada lista leída. OfrecenRecalcular: las listas puestas
    /// a mano cuyo precio difiere del que daría su base.
    /// </summary>
    public sealed record Resultado(IReadOnlyDictionary<int, decimal> Precios, IReadOnlySet<int> OfrecenRecalcular);

    /// <summary>
    /// Una lista derivada sigue a su base cuando se pidió recalcularla, o cuando no fue editada a
    /// mano y al abrir el producto su precio guardado era el calculado desde la base (o no tenía
    /// precio). Las que siguen toman el precio calculado desde el precio actual de su base.
    /// </summary>
    public static Resultado Aplicar(
        IReadOnlyList<ListaPrecio> listasActivas,
        IReadOnlyDictionary<int, decimal> originales,
        IReadOnlyDictionary<int, decimal> actuales,
        IReadOnlySet<int> editadasManualmente,
        IReadOnlySet<int> recalculoPedido)
    {
        var precios = new Dictionary<int, decimal>(actuales);
        var derivadas = listasActivas
            .Where(l => l.Id > 1 && (l.BaseListId ?? 1) != l.Id)
            .OrderBy(l => l.Id)
            .ToList();

        var siguen = derivadas.ToDictionary(l => l.Id, l => SigueASuBase(l, originales, editadasManualmente, recalculoPedido));

        // Una lista puede derivar de otra derivada: se repite hasta que nada cambie, con un tope
        // de cinco pasadas (una por lista).
        for (var pasada = 0; pasada < 5; pasada++)
        {
            var huboCambios = false;
            foreach (var lista in derivadas.Where(l => siguen[l.Id]))
            {
                if (!precios.TryGetValue(lista.BaseListId ?? 1, out var precioBase))
                    continue;

                var calculado = PrecioListaHelper.CalcularPrecio(precioBase, lista.Porcentaje);
                if (!precios.TryGetValue(lista.Id, out var actual) || actual != calculado)
                {
                    precios[lista.Id] = calculado;
                    huboCambios = true;
                }
            }

            if (!huboCambios)
                break;
        }

        var ofrecen = new HashSet<int>();
        foreach (var lista in derivadas.Where(l => !siguen[l.Id]))
        {
            if (precios.TryGetValue(lista.BaseListId ?? 1, out var precioBase)
                && precios.TryGetValue(lista.Id, out var actual)
                && actual != PrecioListaHelper.CalcularPrecio(precioBase, lista.Porcentaje))
            {
                ofrecen.Add(lista.Id);
            }
        }

        return new Resultado(precios, ofrecen);
    }

    private static bool SigueASuBase(
        ListaPrecio lista,
        IReadOnlyDictionary<int, decimal> originales,
        IReadOnlySet<int> editadasManualmente,
        IReadOnlySet<int> recalculoPedido)
    {
        if (recalculoPedido.Contains(lista.Id))
            return true;
        if (editadasManualmente.Contains(lista.Id))
            return false;
        if (!originales.TryGetValue(lista.Id, out var original) || original <= 0m)
            return true;

        return originales.TryGetValue(lista.BaseListId ?? 1, out var baseOriginal)
               && original == PrecioListaHelper.CalcularPrecio(baseOriginal, lista.Porcentaje);
    }
}
