/*
 * Converts AFIP invoice records, invoice view models and sales into the response and receipt-data
 * objects used elsewhere, and decides whether a marketplace price may be compared. Both
 * ToConfirmarVentaStub overloads build a ConfirmarVentaStub. Its constructor turns the raw payment
 * text into payment details and preloads issuer data from Settings. The sale overload then
 * replaces those issuer fields with the sale's saved values when they are present.
 * MarketComparisonPolicy accepts Argentine results by country and currency, and Uruguayan ones
 * only with a confirmed offer and, when one is attached, a fresh dollar conversion whose
 * arithmetic reproduces the shown prices exactly.
 */
using System.Globalization;
using sistemaStock.Models;
using sistemaStock.Services;
using static sistemaStock.Ventanas.Facturas;

namespace sistemaStock.Helpers
{
    public static class MappingExtensions
    {

        /// <summary>
        /// DescribirCondicionIva, the sale mapping and CondIvaRecCodigo all share this text, so
        /// code 5 or a blank condition always maps back to code 5.
        /// </summary>
        private const string defaultIva = "Consumidor Final";
        /// <summary>
        /// Always reports success with result "A". The number becomes 0 when NroCbte is null, and
        /// the CAE expiry stays null because the view model carries no date here.
        /// </summary>
        public static AfipFacturaResponse ToAfipResponse(this FacturaAfipVm vm)
        {
            // 🔹 Fecha CAE → mantener Nullable
            DateTime? fechaCae = null;

            // aún no tenemos FechaHoraEmision, dejamos null
            return new AfipFacturaResponse
                (
                    Ok: true,
                    Resultado: "A",
                    NumeroCbteGenerado: vm.NroCbte.GetValueOrDefault(),
                    Cae: vm.Cae,
                    VtoCae: fechaCae,        // 👈 sigue null si no viene info
                    ErrorMsg: null
                );
        }

        public static AfipFacturaResponse ToAfipResponse(this FacturaAfip f)
        {
            // Success requires Resultado to be exactly "A". Any other value, including null, makes
            // the response fail and carry Observaciones as its error message.
            bool ok = f.Resultado == "A";
            // Accepts only eight-digit year-month-day text. A null, blank or differently shaped
            // value yields null instead of throwing.
            DateTime? fechaCae =
                DateTime.TryParseExact(f.VtoCae, "yyyyMMdd",
                    null, System.Globalization.DateTimeStyles.None, out var d)
                ? d : null;

            return new AfipFacturaResponse
                (
                    Ok: ok,
                    ErrorMsg: ok ? null : f.Observaciones,
                    NumeroCbteGenerado: f.NroCbte ?? 0,
                    Cae: f.Cae,
                    VtoCae: fechaCae,
                    Resultado: f.Resultado,
                    ImporteTotalAutorizado: f.TotalCbte,
                    PuntoVentaAutorizado: f.PtoVta
                );
        }
        /// <summary>
        /// Null and unlisted codes fall back to the consumer text. Codes 7 to 10 produce texts that
        /// CondIvaRecCodigo does not recognise, so they read back as code 0.
        /// </summary>
        private static string DescribirCondicionIva(int? codigo) => codigo switch
        {
            1 => "IVA Responsable Inscripto",
            4 => "IVA Sujeto Exento",
            5 => defaultIva,
            6 => "Monotributo",
            7 => "Cliente del Exterior",
            8 => "Proveedor del exterior",
            9 => "Cliente del exterior",
            10 => "IVA liberado- Ley N°19.640",
            _ => defaultIva
        };

        /// <summary>
        /// Rebuilds receipt data from a stored AFIP invoice. When no amount paid is given, the
        /// invoice total stands in for it.
        /// </summary>
        public static IConfirmarVentaData ToConfirmarVentaStub(
    this FacturaAfip f,
    string? metodoPagoRaw = null,
    decimal? montoPagado = null)
        {
            // mapear TipoCbte → "A"/"B"/"C"
            string tipoCbteLetra = (f.TipoCbte) switch
            {
                1 => "A",
                6 => "B",
                11 => "C",
                _ => "B"
            };
            // A null TipoCbte gives code 0, and the letter above falls back to "B" for null or any
            // code other than 1, 6 or 11. For example, code 2 yields letter "B" while code 2 is
            // kept.
            var tipoCbteCodigo = f.TipoCbte ?? 0;

            // mapear DocTipo receptor → etiqueta
            string tipoDocDesc = (f.DocTipoReceptor) switch
            {
                80 => "CUIT",
                86 => "CUIL",
                96 => "DNI",
                99 => "Cons. Final",
                _ => "Cons. Final"
            };

            // condición IVA receptor (texto normalizado)
            var condIVA = DescribirCondicionIva(f.CondicionIVAReceptor);

            // A null document number becomes "0". A negative or missing total is clamped, so
            // montoPagado defaults to 0 rather than a negative amount.
            return new ConfirmarVentaStub(
                      tipoCbteLetra: tipoCbteLetra,
                      tipoCbteCodigoAfip: tipoCbteCodigo,
                      razonSocial: f.NombreReceptor,
                      tipoDocDesc: tipoDocDesc,
                      nroDoc: (f.DocNroReceptor ?? 0).ToString(),
                      metodoPagoRaw: metodoPagoRaw,
                      domicilioReceptor: f.DomicilioReceptor ?? "",
                      condicionIvaReceptor: condIVA,
                      montoPagado: montoPagado ?? Math.Max(0m, f.TotalCbte ?? 0m)
         );
        }

        /// <summary>
        /// Builds receipt data for a sale that has no AFIP authorisation, so the letter is "NF" and
        /// the AFIP code is 0.
        /// </summary>
        public static IConfirmarVentaData ToConfirmarVentaStub(this Venta v)
        {
            // Uses the selected document description first, then the stored description, then
            // "Cons. Final", trimming whichever one is used.
            var tipoDocDesc = !string.IsNullOrWhiteSpace(v.TipoDocReceptorSeleccionado)
                ? v.TipoDocReceptorSeleccionado.Trim()
                : (!string.IsNullOrWhiteSpace(v.TipoDocReceptorDesc)
                    ? v.TipoDocReceptorDesc.Trim()
                    : "Cons. Final");

            // The pattern `is > 0` is false for null as well as for zero or negative numbers, so
            // all of them print as "0".
            var nroDoc = v.NroDocReceptor is > 0
                ? v.NroDocReceptor!.Value.ToString()
                : "0";

            // Whitespace-only addresses collapse to an empty string rather than being kept.
            var domicilioReceptor = string.IsNullOrWhiteSpace(v.DomicilioReceptor)
                ? string.Empty
                : v.DomicilioReceptor.Trim();

            var condicionIvaReceptor = string.IsNullOrWhiteSpace(v.CondicionIvaReceptorSeleccionada)
                ? defaultIva
                : v.CondicionIvaReceptorSeleccionada.Trim();

            // The object initializer runs after the constructor has loaded Settings. The emisor
            // assignments below therefore replace Settings values, and ElegirTextoEmisor keeps the
            // Settings value when the sale's field is blank.
            var stub = new ConfirmarVentaStub(
                tipoCbteLetra: "NF",
                tipoCbteCodigoAfip: 0,
                razonSocial: v.RazonSocialReceptor,
                tipoDocDesc: tipoDocDesc,
                nroDoc: nroDoc,
                metodoPagoRaw: v.MetodoPago,
                domicilioReceptor: domicilioReceptor,
                condicionIvaReceptor: condicionIvaReceptor,
                montoPagado: Math.Max(0m, v.MontoPagado)
            )
            {
                VendedorNombre = v.VendedorNombre ?? string.Empty,
                MostrarVendedorEnComprobante = UserRoleHelper.DebeMostrarVendedorEnComprobante(v.VendedorRol),
                EsPresupuesto = v.EsPresupuesto,
                SaldoFavor = v.SaldoFavor
            };

            // Datos fiscales del emisor para el comprobante (preferimos el snapshot guardado en la venta;
            // si no hay, quedan los valores de Settings cargados por el stub).
            stub.EmisorRazonSocial = ElegirTextoEmisor(v.EmisorRazonSocial, stub.EmisorRazonSocial);
            stub.EmisorDomicilio = ElegirTextoEmisor(v.EmisorDomicilio, stub.EmisorDomicilio);
            stub.EmisorCondicionIva = ElegirTextoEmisor(v.EmisorCondicionIva, stub.EmisorCondicionIva);
            stub.EmisorBusinessName = ElegirTextoEmisor(v.EmisorBusinessName, stub.EmisorBusinessName);
            stub.EmisorBusinessAddress = ElegirTextoEmisor(v.EmisorBusinessAddress, stub.EmisorBusinessAddress);
            stub.EmisorIngresosBrutos = ElegirTextoEmisor(v.EmisorIngresosBrutos, stub.EmisorIngresosBrutos);
            stub.EmisorProvincia = ElegirTextoEmisor(v.EmisorProvincia, stub.EmisorProvincia);
            // CUIT emisor y fecha inicio actividades, con el mismo patrón snapshot-en-venta
            // y caída a Settings si la venta no arrastra el snapshot.
            stub.EmisorCuit = ElegirTextoEmisor(v.EmisorCuit, stub.EmisorCuit);
            // A blank or unparsable snapshot date leaves the constructor's Settings date, which
            // may itself be null.
            stub.EmisorFechaInicioActividades =
                ParsearFechaEmisor(v.EmisorInicioActividades) ?? stub.EmisorFechaInicioActividades;

            // Only a positive point of sale replaces the Settings value. Null or zero keeps it.
            if (v.PuntoVentaAfip is > 0)
                stub.PuntoVentaAfip = v.PuntoVentaAfip.Value;

            return stub;
        }

        // =======================================================
        // NUEVO: Helper para mapear un FacturaAfip a respuesta stub 
        // =======================================================
        public static AfipFacturaResponse ToAfipResponseStub(this FacturaAfip f)
        {
            // Parseo de cae_vto (YYYYMMDD) si viene:
            DateTime? fechaCae = string.IsNullOrWhiteSpace(f.VtoCae)
                ? null
                : DateTime.ParseExact(f.VtoCae!, "yyyyMMdd", provider: null);

            // Unlike ToAfipResponse, Ok is always true and a null Resultado is reported as "A". A
            // non-blank expiry in another format makes ParseExact throw before this point.
            return new AfipFacturaResponse
            (
                Ok: true,
                ErrorMsg: null,
                NumeroCbteGenerado: f.NroCbte ?? 0,
                Cae: f.Cae,
                VtoCae: fechaCae,
                Resultado: f.Resultado ?? "A",
                ImporteTotalAutorizado: f.TotalCbte,
                PuntoVentaAutorizado: f.PtoVta

            );
        }

        /// <summary>
        /// Reduces a payment text to method names only. The stub constructor calls it to fill
        /// MetodoPago.
        /// </summary>
        public static string ExtractPaymentMethod(string? fullPaymentText)
        {
            // Blank input is returned unchanged, so null stays null and whitespace stays
            // whitespace.
            if (string.IsNullOrWhiteSpace(fullPaymentText))
                return fullPaymentText;

            // Entries without a method name are discarded before counting.
            var metodos = MetodoPagoParser.Parse(fullPaymentText)
                .Where(p => p is not null && !string.IsNullOrWhiteSpace(p.Metodo))
                .Select(p => p.Metodo!.Trim())
                .ToList();

            if (metodos.Count == 1)
                return metodos[0];

            // Two parsed methods, for example "Efectivo" and "Tarjeta", become "Efectivo +
            // Tarjeta".
            if (metodos.Count > 1)
                return string.Join(" + ", metodos);

            // Used only when the parser found nothing. The text before the first colon is taken,
            // and a colon at position 0 is ignored so that the whole trimmed text is returned.
            var idxColon = fullPaymentText.IndexOf(':');
            if (idxColon > 0)
                return fullPaymentText.Substring(0, idxColon).Trim();

            return fullPaymentText.Trim();
        }

        /// <summary>
        /// Holds the data that receipt confirmation needs. It is built only through these mappings
        /// and fixes printing to one copy and no immediate print.
        /// </summary>
        public sealed class ConfirmarVentaStub : IConfirmarVentaData
        {
            /// <summary>
            /// Null razonSocial and tipoDocDesc become "" and "Cons. Final", and a blank nroDoc
            /// becomes "0", so the reader properties never expose null for these fields.
            /// </summary>
            public ConfirmarVentaStub(string tipoCbteLetra, int tipoCbteCodigoAfip, string razonSocial, string tipoDocDesc, string nroDoc, string? metodoPagoRaw, string domicilioReceptor, string condicionIvaReceptor, decimal? montoPagado = null)
            {
                TipoCbteLetra = tipoCbteLetra;
                TipoCbteCodigoAfip = tipoCbteCodigoAfip;
                RazonSocialReceptor = razonSocial ?? string.Empty;
                TipoDocReceptorSeleccionado = tipoDocDesc ?? "Cons. Final";
                NroDocReceptor = string.IsNullOrWhiteSpace(nroDoc) ? "0" : nroDoc;

                var detalles = MetodoPagoParser.Parse(metodoPagoRaw)
                    .Where(p => p is not null && !string.IsNullOrWhiteSpace(p.Metodo))
                    .Select(p => new PagoDetalle
                    {
                        Metodo = p.Metodo.Trim(),
                        Monto = p.Monto
                    })
                    .ToList();

                // When a single method is parsed without an amount, it takes the whole payment.
                // For example, one "Efectivo" entry at 0 with montoPagado 1500 becomes Efectivo
                // 1500.
                if (detalles.Count == 1 && detalles[0].Monto <= 0m && montoPagado is > 0m)
                {
                    detalles[0].Monto = montoPagado.Value;
                }

                var metodoPago = ExtractPaymentMethod(metodoPagoRaw);

                // When no detail survives, exactly one is created so PagosDetalle is never empty.
                // A blank method name defaults to "Efectivo" and a missing amount defaults to 0.
                if (detalles.Count == 0)
                {
                    // si no hay texto de método de pago, asumimos Efectivo como default
                    var metodoUnico = !string.IsNullOrWhiteSpace(metodoPago) ? metodoPago : "Efectivo";

                    detalles.Add(new PagoDetalle
                    {
                        Metodo = metodoUnico,
                        Monto = Math.Max(0m, montoPagado ?? 0m)
                    });
                    MetodoPago = metodoUnico;
                }
                else
                {
                    // Prefers the extracted name. If that is blank, it joins the parsed method
                    // names with " + ".
                    MetodoPago = !string.IsNullOrWhiteSpace(metodoPago)
                        ? metodoPago
                        : string.Join(" + ", detalles.Select(p => p.Metodo));
                }

                PagosDetalle = detalles;
                DomicilioReceptor = domicilioReceptor;
                CondicionIvaReceptorSeleccionada = condicionIvaReceptor;

                // Issuer fields start from Settings, trimmed, with null treated as empty. The
                // Venta mapping may overwrite them afterwards.
                EmisorRazonSocial = (Settings.Default.RazonSocialEmisor ?? string.Empty).Trim();
                EmisorDomicilio = (Settings.Default.DomicilioComercial ?? string.Empty).Trim();
                EmisorCondicionIva = IvaHelper.NormalizarCondicionIvaEmisor(Settings.Default.CondicionIvaEmisor);
                EmisorBusinessName = (Settings.Default.BusinessName ?? string.Empty).Trim();
                EmisorBusinessAddress = (Settings.Default.BusinessAddress ?? string.Empty).Trim();
                var ingresosBrutos = Settings.Default.IngresosBrutos;
                // Zero or negative numbers in Settings are shown as empty text instead of "0". The
                // CUIT below follows the same rule.
                EmisorIngresosBrutos = ingresosBrutos > 0 ? ingresosBrutos.ToString() : string.Empty;
                EmisorProvincia = (Settings.Default.ProvinciaFacturacion ?? string.Empty).Trim();
                var cuit = Settings.Default.CuitEmisor;
                EmisorCuit = cuit > 0 ? cuit.ToString() : string.Empty;
                // A start date equal to DateTime.MinValue, the default, is treated as absent and
                // becomes null.
                EmisorFechaInicioActividades = Settings.Default.FechaInicioActividades > DateTime.MinValue
                    ? Settings.Default.FechaInicioActividades
                    : null;
                PuntoVentaAfip = Settings.Default.PuntoVentaAfip;
            }

            public string TipoCbteLetra { get; }
            public int TipoCbteCodigoAfip { get; }
            public string RazonSocialReceptor { get; }
            public string CondicionIvaReceptorSeleccionada { get; }
            public string TipoDocReceptorSeleccionado { get; }
            public string NroDocReceptor { get; }
            public string MetodoPago { get; }

            public IEnumerable<PagoDetalle> PagosDetalle { get; }
            /// <summary>
            /// Code that reads TipoCbte through the interface receives the letter, not the numeric
            /// AFIP code.
            /// </summary>
            string IConfirmarVentaData.TipoCbte => TipoCbteLetra; // compat (si alguna propiedad lo usa)

            public string NumeroInterno { get; set; } = string.Empty;

            public string MontoPagadoText { get; set; } = string.Empty;
            public string MontoPagadoFormateado { get; set; } = string.Empty;
            public string VueltoFormateado { get; set; } = string.Empty;
            public decimal Vuelto { get; set; } = 0m;

            public bool ImprimirAhora => false;
            public int CantCopias => 1;
            public string DomicilioReceptor { get; }
            public string VendedorNombre { get; set; } = string.Empty;
            public bool MostrarVendedorEnComprobante { get; set; }
            public string EmisorRazonSocial { get; set; } = string.Empty;
            public string EmisorDomicilio { get; set; } = string.Empty;
            public string EmisorCondicionIva { get; set; } = string.Empty;

            public string EmisorBusinessName { get; set; } = string.Empty;
            public string EmisorBusinessAddress { get; set; } = string.Empty;
            public string EmisorIngresosBrutos { get; set; } = string.Empty;
            public string EmisorProvincia { get; set; } = string.Empty;
            public string EmisorCuit { get; set; } = string.Empty;
            public DateTime? EmisorFechaInicioActividades { get; set; }

            public int PuntoVentaAfip { get; set; } = 0;

            public decimal SaldoFavor { get; set; } = 0m;

            // Mirror de Venta.EsPresupuesto.
            public bool EsPresupuesto { get; set; }

            /// <summary>
            /// Matches the exact, case-sensitive texts produced above, with "Exento" also accepted
            /// for code 4. Any other text, including the texts for codes 7 to 10, gives 0.
            /// </summary>
            public int CondIvaRecCodigo =>
      CondicionIvaReceptorSeleccionada switch
      {
          "IVA Responsable Inscripto" => 1,
          "IVA Sujeto Exento"
          or "Exento" => 4,
          defaultIva => 5,                                                 // Consumidor Final
          "Monotributo" => 6,
          _ => 0
      };

            /// <summary>
            /// Reverses the document descriptions used in the mappings. Free text from a sale that
            /// matches none of them exactly gives 0.
            /// </summary>
            public int TipoDocReceptorAfipCodigo =>
                TipoDocReceptorSeleccionado switch
                {
                    "CUIT" => 80,
                    "CUIL" => 86,
                    "DNI" => 96,
                    "Cons. Final" => 99,
                    _ => 0
                };

            public long NumeroDocumentoReceptorLong
            {
                get
                {
                    // A failed parse leaves n at 0, so "20-123" or "" both read as 0.
                    _ = long.TryParse(NroDocReceptor, out var n);
                    return n;
                }
            }

        }

        // ─── Datos fiscales del emisor (snapshot por venta) ────────────────
        // Devuelve el primer valor no vacío en orden de preferencia.
        internal static string ElegirTextoEmisor(params string?[] valores)
        {
            // The first non-blank value in argument order wins and is returned trimmed.
            foreach (var v in valores)
            {
                if (!string.IsNullOrWhiteSpace(v))
                    return v.Trim();
            }
            // Returned when every value is null or blank, or when no values are passed.
            return string.Empty;
        }

        // Convierte el string del snapshot a DateTime? para pasárselo al comprobante.
        // Si está vacío o no se parsea, devuelve null.
        internal static DateTime? ParsearFechaEmisor(string? valor)
        {
            // Uses the current culture's date formats. Null, blank or unrecognised text gives
            // null.
            if (DateTime.TryParse(valor, out var d))
                return d;
            return null;
        }
    }

    /// <summary>
    /// Filters marketplace results before their prices are compared, with separate rules for
    /// Argentina and Uruguay.
    /// </summary>
    public static class MarketComparisonPolicy
    {
        public static bool CanCompare(ResultadoMarket? result, string countryCode, string? requestedCode = null)
        {
            // A missing result, a non-positive price or a result not marked comparable is rejected
            // for every country.
            if (result is null || result.Price <= 0 || !result.IsComparable) return false;

            // For Argentina, a missing country or currency is accepted as local. An explicit value
            // must be "AR" or "ARS".
            if (countryCode == "AR")
                return (result.CountryCode is null || result.CountryCode == "AR")
                    && (result.CurrencyCode is null || result.CurrencyCode == "ARS");

            // Any country other than AR or UY is rejected. Uruguay additionally needs a price in
            // pesos and a confirmed offer for the requested code.
            if (countryCode != "UY" || result.CurrencyCode != "UYU" || !HasConfirmedUruguayOffer(result, requestedCode)) return false;
            var conversion = result.CurrencyConversion;
            // A peso price with no conversion attached is accepted as it stands.
            if (conversion is null) return true;
            // A conversion counts only from dollars, at a rate above 1, from the "BROU" source,
            // with a retrieval time that is set.
            if (conversion.CurrencyCode != "USD" || conversion.Price <= 0 || conversion.Rate <= 1 ||
                conversion.RateSource != "BROU" || conversion.RateRetrievedUtc == default) return false;
            // Up to one minute of clock skew into the future is tolerated. Anything older than
            // VigenciaCotizacionVigente is rejected as stale.
            if (conversion.RateRetrievedUtc > DateTime.UtcNow.AddMinutes(1) ||
                DateTime.UtcNow - conversion.RateRetrievedUtc > ExchangeService.VigenciaCotizacionVigente) return false;
            try
            {
                // The shown prices must equal the converted ones exactly. For example, USD 10 at
                // rate 40 requires Price 400, and OriginalPrice must be null when there is no list
                // price.
                return result.Price == conversion.Price * conversion.Rate &&
                       result.OriginalPrice == (conversion.ListPrice.HasValue
                           ? conversion.ListPrice.Value * conversion.Rate
                           : (decimal?)null);
            }
            catch (OverflowException)
            {
                // A product too large for decimal makes the result non-comparable instead of
                // propagating the exception.
                return false;
            }
        }

        /// <summary>
        /// Requires a Uruguayan offer in pesos or dollars, a public general-unit price, a retrieval
        /// time, a valid GTIN and non-blank presentation and price condition. When a code is
        /// requested, it must match the offered code once both are padded to 14 digits.
        /// </summary>
        public static bool HasConfirmedUruguayOffer(ResultadoMarket? result, string? requestedCode = null) =>
            result is not null && result.Price > 0 && result.IsComparable && result.CountryCode == "UY" &&
            result.CurrencyCode is "UYU" or "USD" && result.PriceBasis == MarketPriceBasis.PublicGeneralUnit &&
            result.RetrievedAtUtc.HasValue && MarketProductIdentity.IsGlobalTradeCode(result.MatchedCode) &&
            !string.IsNullOrWhiteSpace(result.Presentation) && !string.IsNullOrWhiteSpace(result.PriceCondition) &&
            (requestedCode is null || MarketProductIdentity.Matches(requestedCode, result.MatchedCode));
    }
}
