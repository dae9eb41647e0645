using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Decide a qué ficha de <c>Clientes</c> se asocia una venta: el cliente elegido en la lista, o
/// el que ya tiene cargado el documento escrito. Si ese documento está a otro nombre, el cajero
/// decide si es la misma persona.
/// </summary>
internal static class ClienteVentaResolver
{
    /// <summary>
    /// Existente: la ficha a usar (null = cliente nuevo). Encontrado: la ficha hallada por
    /// documento con otro nombre, cuando hubo que preguntar. Cancelado: el cajero pidió
    /// revisarlo después.
    /// </summary>
    internal sealed record Resolucion(
        Cliente? Existente,
        Cliente? Encontrado,
        ClienteExistenteDecision? Decision,
        bool Cancelado);

    internal static async Task<Resolucion> ResolverAsync(
        IDatabaseHelper database,
        Cliente? clienteElegido,
        string? documento,
        string? nombreEscrito,
        Func<Cliente, string, ClienteExistenteDecision> preguntarSiEsElMismo,
        CancellationToken cancellationToken)
    {
        // Un cliente elegido de la lista ya es una decisión del cajero.
        if (clienteElegido is { Id: > 0 })
            return new Resolucion(clienteElegido, null, null, false);

        var doc = new string((documento ?? string.Empty).Where(char.IsDigit).ToArray()).TrimStart('0');
        if (doc.Length == 0)
            return new Resolucion(null, null, null, false);

        var encontrado = await database.GetClientePorNroDocAsync(doc, cancellationToken);
        if (encontrado == null)
            return new Resolucion(null, null, null, false);

        // Sin nombre escrito, o con el mismo nombre, es la misma ficha.
        if (string.IsNullOrWhiteSpace(nombreEscrito)
            || ClienteIdentidad.MismoNombre(ClienteIdentidad.NombreVisible(encontrado), nombreEscrito))
            return new Resolucion(encontrado, null, null, false);

        var decision = preguntarSiEsElMismo(encontrado, nombreEscrito.Trim());
        return decision switch
        {
            ClienteExistenteDecision.MismaPersona => new Resolucion(encontrado, encontrado, decision, false),
            ClienteExistenteDecision.OtraPersona => new Resolucion(null, encontrado, decision, false),
            _ => new Resolucion(null, encontrado, decision, true)
        };
    }
}
