namespace sistemaStock.Helpers;

/// <summary>
/// Qué decidió el cajero ante un cliente ocasional nuevo cuya identificación ya estaba cargada a
/// otro nombre en <c>Clientes</c>. Lo produce
/// <c>TicketFacturaFlow.DecidirClienteExistente</c>.
/// </summary>
internal enum ClienteExistenteDecision
{
    /// <summary>Es la misma persona: el comprobante usa el nombre ya cargado y no se duplica.</summary>
    MismaPersona = 0,

    /// <summary>Es otra persona: se sigue con el nombre tipeado, sin tocar la ficha vieja.</summary>
    OtraPersona = 1,

    /// <summary>Revisarlo después: vuelve el cursor al nombre para seguir con un consumidor final
    /// hasta no tener los datos confirmados.</summary>
    Cancelar = 2,
}
