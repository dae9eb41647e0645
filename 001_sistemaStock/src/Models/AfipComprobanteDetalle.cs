/*
 * Immutable record for one comprobante lookup result: query status flags, message, identifying
 * numbers, CAE data, total and associated lists.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Models;

/// <summary>
/// Success and Existe are independent flags; only the two receptor fields are optional and default
/// to null when omitted.
/// </summary>
public record AfipComprobanteDetalle(
	bool Success,
	bool Existe,
	string Mensaje,

	DateTime? FechaComprobante,
	long? NumeroComprobante,
	int? TipoComprobante,
	int? PuntoVenta,

	long? Cae,
	DateTime? VencimientoCae,

	decimal? ImporteTotal,

	IReadOnlyList<CbteAsoc> ComprobantesAsociados,
	IReadOnlyList<string> Observaciones,

	// (Opcionales, por si querés validar receptor a futuro)
	int? TipoDocReceptor = null,
	long? NumeroDocReceptor = null
);
