namespace sistemaStock.Helpers;

/// <summary>
/// Reglas puras de la busqueda de la PC servidor en la LAN.
/// </summary>
internal static class MySqlLanServerChoice
{
    /// <summary>
    /// Que hacer con el numero de servidores encontrados. Con mas de uno no se adivina cual es el correcto:
    /// se deja elegir de la lista.
    /// </summary>
    internal static LanServerSearchOutcome Decide(int serversFound) => serversFound switch
    {
        <= 0 => LanServerSearchOutcome.NoneFound,
        1 => LanServerSearchOutcome.SingleFound,
        _ => LanServerSearchOutcome.ChooseFromList,
    };

    /// <summary>Texto de una opcion de la lista: el nombre de la PC, el puerto, la version de MySQL y si la conexion se puede usar.</summary>
    internal static string Describe(LanServer server)
    {
        var text = $"{server.DisplayName} · puerto {server.Port}";
        if (!string.IsNullOrWhiteSpace(server.ServerVersion))
        {
            text += $" · MySQL {server.ServerVersion}";
        }

        // A server that rejects this PC is still listed but marked, so the user can see why
        // choosing it will not work.
        return server.AcceptsThisPc ? text : $"{text} · no deja entrar a esta PC";
    }
}
