/*
 * Detects a Windows application-control block by its code anywhere in an exception chain, and
 * builds the message shown to the user.
 */
namespace sistemaStock.Helpers;

internal static class ApplicationControlFailureHelper
{
    internal static bool IsBlocked(Exception exception)
    {
        var current = exception;
        // Walks the inner exceptions so that a wrapped block still matches; the message check
        // catches errors that carry the code only as text.
        while (current is not null)
        {
            if (current.HResult == unchecked((int)0x800711C7) ||
                current.Message.Contains("0x800711C7", StringComparison.OrdinalIgnoreCase))
                return true;

            current = current.InnerException;
        }
        return false;
    }

    internal static string BuildMessage(string component)
        => $"Windows bloqueó un componente necesario para {component} mediante una política de control de aplicaciones (0x800711C7). " +
           "Contactá a soporte para verificar el componente y su autorización en Windows.";
}
