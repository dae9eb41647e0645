/*
 * Decides, from a flat snapshot of the remito form, which required field to point the user at
 * first, or that nothing is missing.
 */
using System.Globalization;

namespace sistemaStock.Helpers;

/// <summary>Estado observable de la ficha. No contiene listas ni dependencias de Formularios.</summary>
internal readonly record struct EstadoFormularioRemito(
    bool FormatoElegido,
    bool CopiasValidas,
    bool BultosValidos,
    bool ClienteIdentificado,
    string DomicilioEntrega,
    bool EnviarPorEmail,
    string EmailDestinatario,
    bool GuardarEmailEnCliente,
    bool ClienteConId);

internal static class RemitoFormularioValidator
{
    /// <summary>
    /// Blank is accepted as no count. Otherwise NumberStyles.None allows digits only, so "+3", " 3"
    /// and "1,000" fail, and "0" or values past int range are rejected too.
    /// </summary>
    internal static bool EsBultosValido(string texto)
        => string.IsNullOrWhiteSpace(texto)
           || (int.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0);

    /// <summary>
    /// Checks run in a fixed order and the first failure wins. Recipient email is required only
    /// when sending, and saving email to the client requires a client with id.
    /// </summary>
    internal static CampoRemitoFaltante PrimerFaltante(in EstadoFormularioRemito estado)
    {
        if (!estado.FormatoElegido) return CampoRemitoFaltante.Formato;
        if (!estado.CopiasValidas) return CampoRemitoFaltante.Copias;
        if (!estado.BultosValidos) return CampoRemitoFaltante.Bultos;
        if (!estado.ClienteIdentificado) return CampoRemitoFaltante.Cliente;
        if (string.IsNullOrWhiteSpace(estado.DomicilioEntrega)) return CampoRemitoFaltante.Domicilio;
        if (estado.EnviarPorEmail && string.IsNullOrWhiteSpace(estado.EmailDestinatario))
            return CampoRemitoFaltante.EmailDestinatario;
        if (estado.GuardarEmailEnCliente && !estado.ClienteConId) return CampoRemitoFaltante.EmailDelCliente;
        return CampoRemitoFaltante.Ninguno;
    }
}
