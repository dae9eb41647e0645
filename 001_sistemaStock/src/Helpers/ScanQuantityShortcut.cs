using System.Globalization;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Atajo de cantidad en el escaneo del POS: el cajero ingresa <c>"&lt;N&gt;*"</c> (ej. "10*") y
    /// la cantidad se aplica al próximo producto que escanee.
    ///
    /// Sin prefijo la línea se carga con 1 unidad, igual que siempre.
    /// </summary>
    internal static class ScanQuantityShortcut
    {
        /// <summary>Mínimo aceptado en el código: una cantidad es al menos una unidad.</summary>
        internal const int Minimo = 1;

        /// <summary>Máximo aceptado en el código: 999 (3 dígitos).</summary>
        internal const int Maximo = 999;

        /// <summary>
        /// Reconoce <c>"{1..3 dígitos}*"</c> y devuelve el valor en <paramref name="cantidad"/>.
        /// Solo dígitos antes del <c>*</c>: ningún otro símbolo ni notaciones exponenciales.
        /// </summary>
        internal static bool TryParse(string entrada, out int cantidad)
        {
            cantidad = 0;
            string valor = (entrada ?? string.Empty).Trim();
            // Needs at least one character before the trailing '*'; a lone "*" is rejected.
            if (valor.Length < 2 || valor[valor.Length - 1] != '*') return false;

            // Inner spaces before the '*' are trimmed, so "10 *" is accepted.
            string digitos = valor.Substring(0, valor.Length - 1).Trim();
            if (digitos.Length is 0 or > 3) return false;

            foreach (char c in digitos)
                if (!char.IsDigit(c)) return false;

            if (!int.TryParse(digitos, NumberStyles.None, CultureInfo.InvariantCulture, out int parseada))
                return false;
            // Rejects 0 and "000". Three digits already limit the value to 999.
            if (parseada < Minimo || parseada > Maximo) return false;

            cantidad = parseada;
            return true;
        }

        /// <summary>Indicador del área de venta. En 1 (el flujo normal) no dice nada.</summary>
        internal static string TextoIndicador(int cantidad)
            => cantidad > 1 ? $"Cantidad x{cantidad} · Esc" : string.Empty;

        /// <summary>
        /// Reconoce un prefijo de cantidad TAL CUAL LLEGA DEL TECLADO/SCANNER: SIN el cierre <c>*</c>,
        /// o sea 1 a 3 dígitos sin más caracteres. Rechaza letras, espacios interiores, punto decimal,
        /// signo y cualquier otro carácter, y cualquier entrada de más de 3 caracteres.
        /// </summary>
        internal static bool EsPrefijoDeCantidad(string entrada)
        {
            string trim = (entrada ?? string.Empty).Trim();
            // Same 1 to 3 digit limit as TryParse, so any prefix accepted here can become a valid
            // "N*", except an all-zero one.
            if (trim.Length is 0 or > 3) return false;
            foreach (char c in trim)
                if (!char.IsDigit(c)) return false;
            return true;
        }

        /// <summary>Aviso del campo de escaneo al fijar la cantidad con <c>&lt;N&gt;*</c>.</summary>
        internal static string TextoAviso(int cantidad)
            => cantidad > 1
                ? $"Cantidad x{cantidad}: se aplicará al próximo producto que escanees. Esc para quitarla."
                : "Cantidad normal: se agrega 1 por escaneo.";
    }
}
