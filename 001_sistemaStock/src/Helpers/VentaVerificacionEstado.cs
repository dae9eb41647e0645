using System;

namespace sistemaStock.Helpers;

/// <summary>
/// Cómo va la verificación de una venta cuyo guardado perdió la confirmación: el tiempo desde el
/// corte y si la base dejó de responder.
/// </summary>
internal sealed record VentaVerificacionEstado(TimeSpan DesdeElCorte, bool SinRespuesta);
