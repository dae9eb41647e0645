/*
 * Immutable record for the outcome of an invoice authorization request, holding the generated
 * number, CAE data and result text.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Models;

/// <summary>
/// The first six values are required; every later field has a default, so callers can pass only the
/// ones that apply.
/// </summary>
public record AfipFacturaResponse
(
	bool Ok,

	string ErrorMsg,

	long NumeroCbteGenerado,

	long? Cae,
	DateTime? VtoCae,

	string Resultado,

	bool RequiresDataCorrection = false,
	AfipNotaTipo TipoNota = AfipNotaTipo.Ninguna,
	IReadOnlyList<string>? Observaciones = null,

	decimal? ImporteTotalAutorizado = null,
	long? CuitEmisorAutorizado = null,
	int? PuntoVentaAutorizado = null,
	DateTime? FechaCbteAutorizada = null,
	bool NoEnviado = false);
