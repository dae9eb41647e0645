using System;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Cambiar de certificado, de contraseña del certificado, de entorno o de CUIT debe forzar
    /// una autenticación nueva contra AFIP; el ticket anterior no puede reutilizarse por vigencia.
    /// </summary>
    internal static class AfipTicketPolicy
    {
        internal static bool DebeLimpiarTicket(
            string rutaCertificadoAnterior,
            string passwordCertificadoAnterior,
            bool produccionAnterior,
            long cuitAnterior,
            string rutaCertificadoNueva,
            string passwordCertificadoNueva,
            bool produccionNueva,
            long cuitNuevo)
        {
            // Certificate paths compare case-insensitively and passwords exactly; null and empty
            // count as equal.
            return !string.Equals(rutaCertificadoAnterior ?? string.Empty, rutaCertificadoNueva ?? string.Empty, StringComparison.OrdinalIgnoreCase) ||
                   !string.Equals(passwordCertificadoAnterior ?? string.Empty, passwordCertificadoNueva ?? string.Empty, StringComparison.Ordinal) ||
                   produccionAnterior != produccionNueva ||
                   cuitAnterior != cuitNuevo;
        }
    }
}
