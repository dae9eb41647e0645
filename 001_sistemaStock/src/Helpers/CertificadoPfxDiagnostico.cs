/*
 * Maps exceptions raised while opening a PFX certificate to a short code and a user-facing
 * message. Codigo searches the exception tree for one of three recognised HResult values and picks
 * a code, and Mensaje turns that code into text. Anything unrecognised falls back to the generic
 * open-failure code and message.
 */
namespace sistemaStock.Helpers;

using System;

/// <summary>
/// Convierte errores técnicos de .NET al abrir un .pfx en mensajes comprensibles
/// ante problemas corrientes como un archivo inválido o una contraseña errónea.
/// </summary>
internal static class CertificadoPfxDiagnostico
{
    internal const string CodigoArchivoInvalido = "PFX_INVALID_FILE";
    internal const string CodigoContrasenaInvalida = "PFX_PASSWORD_INVALID";
    internal const string CodigoAperturaFallida = "PFX_OPEN_FAILED";

    private const int HResultObjetoNoEncontrado = unchecked((int)0x80092009);
    private const int HResultErrorNoEspecificado = unchecked((int)0x80004005);
    private const int HResultContrasenaInvalida = unchecked((int)0x80070056);

    /// <summary>
    /// The unspecified-error and object-not-found HResults both map to the invalid-file code.
    /// </summary>
    internal static string Codigo(Exception ex)
    {
        var hresult = Buscar(ex);
        return hresult switch
        {
            HResultErrorNoEspecificado or HResultObjetoNoEncontrado => CodigoArchivoInvalido,
            HResultContrasenaInvalida => CodigoContrasenaInvalida,
            _ => CodigoAperturaFallida
        };
    }

    internal static string Mensaje(Exception ex) => Codigo(ex) switch
    {
        CodigoContrasenaInvalida =>
            "La contraseña del certificado PFX no es la correcta. Volvé a escribirla en Ajustes > Datos ARCA.",
        CodigoArchivoInvalido =>
            "El archivo indicado no es un certificado PFX válido, o está dañado o incompleto. Volvé a seleccionar el archivo .pfx en Ajustes > Datos ARCA.",
        _ =>
            "No se pudo abrir el certificado PFX. Revisá el archivo y su contraseña en Ajustes > Datos ARCA."
    };

    /// <summary>
    /// Returns the first recognised HResult, outer exceptions first within each chain; if none
    /// matches it falls back to the top exception's own HResult.
    /// </summary>
    private static int Buscar(Exception ex)
    {
        foreach (var e in Enumerar(ex))
            if (e.HResult is HResultErrorNoEspecificado or HResultContrasenaInvalida or HResultObjetoNoEncontrado)
                return e.HResult;

        return ex.HResult;
    }

    /// <summary>
    /// An AggregateException is not yielded itself; each inner exception is expanded recursively.
    /// Any other exception is yielded with its InnerException chain, outermost first.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Exception> Enumerar(Exception ex)
    {
        if (ex is AggregateException ag)
        {
            foreach (var inner in ag.InnerExceptions)
                foreach (var e in Enumerar(inner))
                    yield return e;
        }
        else
        {
            Exception? actual = ex;
            while (actual != null) { yield return actual; actual = actual.InnerException; }
        }
    }
}
