using System.Globalization;
using System.Text;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Reglas de identidad de un cliente: el nombre que se muestra, la comparación con el nombre
    /// que informa ARCA y el documento que queda cargado.
    /// </summary>
    internal static class ClienteIdentidad
    {
        // ARCA admite DNI de hasta 8 dígitos (99.999.999).
        private const int DniMaxDigitos = 8;

        public static string NombreVisible(Cliente cliente)
        {
            if (!string.IsNullOrWhiteSpace(cliente.RazonSocial))
                return cliente.RazonSocial.Trim();
            if (!string.IsNullOrWhiteSpace(cliente.Nombre))
                return cliente.Nombre.Trim();
            return "Cliente " + cliente.NumeroVisibleCliente;
        }

        /// <summary>
        /// Razón social para personas jurídicas; para personas humanas el nombre completo, con la
        /// razón social como respaldo. Vacío si ARCA no informa ninguno.
        /// </summary>
        public static string NombreDeArca(AfipConstanciaPersona persona)
        {
            var nombre = persona.EsPersonaJuridica
                ? persona.RazonSocial ?? persona.NombreCompleto
                : persona.NombreCompleto ?? persona.RazonSocial;
            return nombre?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Sin tildes, mayúsculas y sin importar el orden de las palabras: "PEREZ JUAN" es el mismo
        /// nombre que "Juan Pérez".
        /// </summary>
        public static bool MismoNombre(string? a, string? b)
        {
            return string.Equals(ClaveNombre(a), ClaveNombre(b), StringComparison.Ordinal);
        }

        public static string MensajeReemplazoArca(string nombreActual, string nombreArca, string? documento)
        {
            return $"ARCA informa para el documento {documento} el nombre «{nombreArca}», " +
                   $"distinto del cargado en la ficha («{nombreActual}»).\n\n" +
                   "¿Reemplazar los datos de la ficha por los de ARCA?";
        }

        /// <summary>
        /// El documento que ingresó el usuario (solo dígitos). Con CUIT se toma el de ARCA, que
        /// trae el dígito verificador del padrón (un CUIL queda como CUIT). Con DNI y nada
        /// ingresado, el DNI sale del CUIT de ARCA.
        /// </summary>
        public static string DocumentoParaTipo(string? tipo, string? documentoArca, string? documentoIngresado)
        {
            var ingresado = SoloDigitos(documentoIngresado);
            var arca = SoloDigitos(documentoArca);

            if (tipo == "CUIT" && arca.Length == 11)
                return arca;

            if (ingresado.Length > 0)
                return ingresado;

            if (tipo == "DNI" && arca.Length == 11)
                return arca.Substring(2, DniMaxDigitos).TrimStart('0');

            return arca;
        }

        /// <summary>Null si el documento es válido para el tipo; si no, el mensaje a mostrar.</summary>
        public static string? ErrorDni(string? tipo, string doc)
        {
            if (tipo != "DNI")
                return null;

            var digitos = SoloDigitos(doc).TrimStart('0');
            if (digitos.Length == 0 || digitos.Length > DniMaxDigitos)
                return "DNI inválido: debe tener hasta 8 dígitos (máximo 99.999.999).";

            return null;
        }

        public static string MensajeOtroNombre(Cliente existente, string nombreEscrito)
        {
            return $"El documento {existente.NroDoc} ya está cargado a nombre de «{NombreVisible(existente)}».\n\n" +
                   $"¿«{nombreEscrito}» es la misma persona?";
        }

        /// <summary>Las opciones siguen el orden de <see cref="ClienteExistenteDecision"/>.</summary>
        public static string[] OpcionesOtroNombre(Cliente existente, string nombreEscrito)
        {
            return new[]
            {
                $"Sí, usar «{NombreVisible(existente)}»",
                $"No, es otra persona: seguir con «{nombreEscrito}»",
                "Revisarlo después"
            };
        }

        /// <summary>Cerrar el diálogo sin elegir cuenta como revisarlo después.</summary>
        public static ClienteExistenteDecision DecisionDeOpcion(int eleccion)
        {
            return eleccion switch
            {
                0 => ClienteExistenteDecision.MismaPersona,
                1 => ClienteExistenteDecision.OtraPersona,
                _ => ClienteExistenteDecision.Cancelar
            };
        }

        private static string SoloDigitos(string? valor) => new((valor ?? string.Empty).Where(char.IsDigit).ToArray());

        private static string ClaveNombre(string? nombre)
        {
            var descompuesto = (nombre ?? string.Empty).Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(descompuesto.Length);
            foreach (var c in descompuesto)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                    continue;
                builder.Append(char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ');
            }

            return string.Join(" ", builder.ToString()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .OrderBy(p => p, StringComparer.Ordinal));
        }
    }
}
