/*
 * Checks that the recipient of an electronic invoice fits the invoice letter, and translates
 * between the names shown in the form and ARCA's numeric codes for tax condition and document
 * type. The string overload of Validar runs the checks in a fixed order and returns the first
 * failure, or null when everything passes. The tax condition comes first, then the document type,
 * then the number, the business name and the address, then the Consumidor Final threshold, and the
 * letter last. The numeric overload turns a comprobante type into a letter and stored codes back
 * into names through NombreCondicionIva and NombreTipoDocumento, then delegates to the string
 * overload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace sistemaStock.Helpers
{
    // Reglas del receptor de una factura electrónica: que la condición frente al IVA,
    // el tipo y número de documento y el tipo de comprobante sean compatibles entre sí.
    internal static class AfipReceptorValidacion
    {
        // ARCA exige identificar al Consumidor Final en comprobantes B o C cuando el
        // importe total alcanza este tope.
        public const decimal UmbralIdentificacionConsumidorFinal = 10_000_000m;

        /// <summary>
        /// The same label is the document-type option, maps to code 99 and comes back from code 99,
        /// so the name and code lookups round-trip and the equality checks in Validar keep
        /// matching.
        /// </summary>
        public const string TipoConsumidorFinal = "Cons. Final";
        public const string MensajeCondicionInvalida = "Seleccioná una condición IVA válida para el receptor.";
        public const string MensajeTipoDocumentoInvalido = "Seleccioná un tipo de documento válido para el receptor.";
        public const string MensajeNumeroDocumentoInvalido = "Ingresá un número de documento válido.";
        public const string MensajeCuitInvalido = "El CUIT/CUIL debe tener 11 dígitos y un dígito verificador válido.";
        public const string MensajeRazonSocialObligatoria = "La razón social es obligatoria.";
        public const string MensajeDomicilioObligatorio = "El domicilio es obligatorio.";

        private static readonly string[] Condiciones =
            { "Consumidor Final", "IVA Responsable Inscripto", "Monotributo", "Exento" };

        // Única salida si el comprobante quedó con una letra que no corresponde:
        // descartarlo y facturarlo de nuevo.
        private const string Descartar =
            "en el Historial, tocá Eliminar en la fila y elegí «Descartar pendiente», " +
            "y después facturá la venta de nuevo";

        /// <summary>
        /// Exposes the four accepted conditions as a read-only view; Validar rejects any condition
        /// not in this list.
        /// </summary>
        public static IReadOnlyList<string> CondicionesIva => Condiciones;

        /// <summary>
        /// Keeps only digit characters, so formatted input such as "20-1234" becomes "201234"; null
        /// yields an empty string.
        /// </summary>
        public static string SoloDigitos(string valor) => new((valor ?? string.Empty).Where(char.IsDigit).ToArray());

        /// <summary>
        /// Document types offered for each condition. For example, Monotributo allows only CUIT, so
        /// Monotributo with DNI fails in Validar. An unrecognised condition gets all four types.
        /// </summary>
        public static IReadOnlyList<string> TiposDocumentoPara(string condicion) => condicion switch
        {
            "IVA Responsable Inscripto" => new[] { "CUIT" },
            "Monotributo"               => new[] { "CUIT" },
            "Exento"                    => new[] { "CUIT", "DNI" },
            "Consumidor Final"          => new[] { TipoConsumidorFinal, "DNI" },
            _                           => new[] { TipoConsumidorFinal, "DNI", "CUIT", "CUIL" },
        };

        // Identificadores de ARCA por tipo de documento y por condición frente al IVA.
        public static int CodigoTipoDocumento(string tipo) => tipo switch
        {
            "CUIT" => 80,
            "CUIL" => 86,
            "DNI"  => 96,
            TipoConsumidorFinal => 99,
            _ => 0
        };

        /// <summary>
        /// Reverse of CodigoTipoDocumento; an unknown code gives null, which Validar then rejects
        /// as an invalid document type.
        /// </summary>
        public static string? NombreTipoDocumento(int codigo) => codigo switch
        {
            80 => "CUIT",
            86 => "CUIL",
            96 => "DNI",
            99 => TipoConsumidorFinal,
            _ => null
        };

        public static int CodigoCondicionIva(string condicion) => condicion switch
        {
            "IVA Responsable Inscripto" => 1,
            "Exento"                    => 4,
            "Consumidor Final"          => 5,
            "Monotributo"               => 6,
            _ => 0
        };

        /// <summary>
        /// Reverse of CodigoCondicionIva; null or an unknown code gives null, which Validar rejects
        /// as an invalid condition.
        /// </summary>
        public static string? NombreCondicionIva(int? codigo) => codigo switch
        {
            1 => "IVA Responsable Inscripto",
            4 => "Exento",
            5 => "Consumidor Final",
            6 => "Monotributo",
            _ => null
        };

        /// <summary>
        /// Mod-11 check on the first ten digits, weighted 5,4,3,2,7,6,5,4,3,2. For example, a
        /// weighted sum of 148 leaves remainder 5, so the eleventh digit must be 6. Remainder 0
        /// requires 0 and remainder 1 requires 9.
        /// </summary>
        public static bool CuitValido(string cuit)
        {
            if (cuit == null || cuit.Length != 11 || !cuit.All(char.IsDigit)) return false;
            int[] serie = { 5, 4, 3, 2, 7, 6, 5, 4, 3, 2 };
            int suma = Enumerable.Range(0, 10).Sum(i => serie[i] * (cuit[i] - '0'));
            int resto = suma % 11;
            int verificador = resto == 0 ? 0 : resto == 1 ? 9 : 11 - resto;
            return verificador == cuit[10] - '0';
        }

        /// <summary>
        /// Factura A requires a Responsable Inscripto or Monotributo receptor identified by CUIT;
        /// any other pair fails the A check in ErrorDeLetra.
        /// </summary>
        public static bool ReceptorAdmiteFacturaA(string condicion, string tipoDocumento) =>
            (condicion == "IVA Responsable Inscripto" || condicion == "Monotributo") && tipoDocumento == "CUIT";

        // Letra del comprobante según el código de ARCA; null si no es Factura A, B ni C.
        public static string? LetraDeComprobante(int tipoComprobanteAfip) => tipoComprobanteAfip switch
        {
            1 => "A",
            6 => "B",
            11 => "C",
            _ => null
        };

        // `letra` es la que le corresponde al tipo de comprobante: «A», «B» o «C».
        public static AfipReceptorError? Validar(string letra, string condicion, string tipoDocumento,
                                                 string numeroDocumento, string razonSocial,
                                                 string domicilio, decimal totalEnPesos)
        {
            if (condicion == null || !Condiciones.Contains(condicion))
                return new AfipReceptorError(AfipReceptorCampo.CondicionIva, MensajeCondicionInvalida);

            // The type must be one that TiposDocumentoPara offers for the already validated
            // condition.
            if (tipoDocumento == null || !TiposDocumentoPara(condicion).Contains(tipoDocumento)
                                      || CodigoTipoDocumento(tipoDocumento) <= 0)
                return new AfipReceptorError(AfipReceptorCampo.TipoDocumento, MensajeTipoDocumentoInvalido);

            // Only real documents need a number; Consumidor Final without a document skips to the
            // amount threshold check instead.
            if (tipoDocumento != TipoConsumidorFinal)
            {
                var numero = SoloDigitos(numeroDocumento);
                // Parses the digits after stripping separators. An empty result, zero, or more
                // digits than a long can hold all give the number error.
                if (!long.TryParse(numero, out long valor) || valor <= 0)
                    return new AfipReceptorError(AfipReceptorCampo.NumeroDocumento, MensajeNumeroDocumentoInvalido);

                if (tipoDocumento == "CUIT" || tipoDocumento == "CUIL")
                {
                    // CUIT and CUIL must have exactly 11 digits and pass CuitValido. Only these
                    // two types also require a business name and an address; a DNI needs only a
                    // positive number.
                    if (numero.Length != 11 || !CuitValido(numero))
                        return new AfipReceptorError(AfipReceptorCampo.NumeroDocumento, MensajeCuitInvalido);
                    if (string.IsNullOrWhiteSpace(razonSocial))
                        return new AfipReceptorError(AfipReceptorCampo.RazonSocial, MensajeRazonSocialObligatoria);
                    if (string.IsNullOrWhiteSpace(domicilio))
                        return new AfipReceptorError(AfipReceptorCampo.Domicilio, MensajeDomicilioObligatorio);
                }
            }
            else if ((letra == "B" || letra == "C") && totalEnPesos >= UmbralIdentificacionConsumidorFinal)
            {
                // En comprobantes B o C el Consumidor Final sin documento no alcanza a partir del tope.
                return new AfipReceptorError(
                    AfipReceptorCampo.TipoDocumento,
                    "ARCA obliga a identificar al Consumidor Final a partir de $10.000.000. Elegí DNI e ingresá el número.");
            }

            // Reached only after every field check passes; a Consumidor Final on a Factura A still
            // fails here.
            return ErrorDeLetra(letra, condicion, tipoDocumento);
        }

        // Valida los datos guardados del receptor con sus códigos de ARCA; la letra sale
        // del tipo de comprobante.
        public static AfipReceptorError? Validar(int tipoComprobanteAfip, AfipReceptorDatos datos,
                                                 decimal totalEnPesos)
        {
            // Unlike the string overload, missing data throws instead of returning an error.
            ArgumentNullException.ThrowIfNull(datos);
            var letra = LetraDeComprobante(tipoComprobanteAfip);
            // Only codes 1, 6 and 11 map to A, B and C; any other code is refused without checking
            // the receptor.
            if (letra == null)
                return new AfipReceptorError(AfipReceptorCampo.Comprobante,
                    "Este tipo de comprobante no se puede corregir desde acá.");

            // Codes that NombreCondicionIva or NombreTipoDocumento do not recognise arrive as null
            // and fail the first checks of the string overload.
            return Validar(
                letra,
                NombreCondicionIva(datos.CondicionIva),
                NombreTipoDocumento(datos.TipoDocumento),
                datos.NumeroDocumento.ToString(CultureInfo.InvariantCulture),
                datos.RazonSocial,
                datos.Domicilio,
                totalEnPesos);
        }

        private static AfipReceptorError? ErrorDeLetra(string letra, string condicion, string tipoDocumento)
        {
            // A needs ReceptorAdmiteFacturaA; B refuses Responsable Inscripto and Monotributo; C
            // accepts any condition; any other letter is never valid.
            var valido = letra switch
            {
                "A" => ReceptorAdmiteFacturaA(condicion, tipoDocumento),
                "B" => condicion != "IVA Responsable Inscripto" && condicion != "Monotributo",
                "C" => true,
                _ => false
            };
            if (valido) return null;

            // A rejected A points the user to B, and a rejected B points the user to A.
            var quePedia = letra == "A" ? "B" : "A";
            return new AfipReceptorError(
                AfipReceptorCampo.Comprobante,
                $"Con esa condición frente al IVA el comprobante tendría que ser una Factura {quePedia}, " +
                $"pero este comprobante es una Factura {letra} y no se puede cambiar. " +
                $"Para emitirlo con esos datos, {Descartar}.");
        }
    }

    // Error de validación del receptor: el campo en falta y el mensaje para el usuario.
    internal sealed record AfipReceptorError(AfipReceptorCampo Campo, string Mensaje);
}
