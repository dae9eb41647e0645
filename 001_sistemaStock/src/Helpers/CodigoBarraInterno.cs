using System;
using System.Security.Cryptography;
using System.Text;

namespace sistemaStock.Helpers;

/// <summary>
/// Genera códigos de barra internos (<c>04</c> + 10 dígitos aleatorios)
/// para productos o categorías que se etiquetan sin código de fábrica.
/// </summary>
internal static class CodigoBarraInterno
{
    internal const string Prefijo = "04";
    internal const int Largo = 12;
    private const int Intentos = 20;

    /// <summary>
    /// With no rng, digits come from the cryptographic generator; a seeded Random gives repeatable
    /// codes for tests. The result is always 12 characters: "04" plus 10 digits.
    /// </summary>
    internal static string Generar(Random? rng = null)
    {
        var sb = new StringBuilder(Prefijo, Largo);
        while (sb.Length < Largo)
            sb.Append((char)('0' + (rng != null ? rng.Next(10) : RandomNumberGenerator.GetInt32(10))));
        return sb.ToString();
    }

    /// <summary>
    /// Genera hasta <see cref="Intentos"/> candidatos hasta encontrar uno que
    /// <paramref name="existe"/> dé por libre.
    /// </summary>
    internal static async System.Threading.Tasks.Task<string> GenerarUnicoAsync(
        Func<string, System.Threading.Tasks.Task<bool>> existe, Random? rng = null)
    {
        for (var i = 0; i < Intentos; i++)
        {
            var codigo = Generar(rng);
            // Each candidate is checked once; after 20 taken codes it throws rather than loop
            // forever.
            if (!await existe(codigo)) return codigo;
        }
        throw new InvalidOperationException("No se encontró un código de barras libre. Intentá de nuevo.");
    }
}
