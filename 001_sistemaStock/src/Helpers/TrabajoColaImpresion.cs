using System;

namespace sistemaStock.Helpers;

/// <summary>
/// Un trabajo de impresión que el monitor de la cola ve activo.
/// </summary>
internal sealed record TrabajoColaImpresion(
    string Nombre, DateTime Enviado, string Estado, bool EnError);
