using System;

namespace sistemaStock.Ventanas;

using System;

// ═══════════════════════════════════════════════════════════
// DTOs para PanelGanancias — Records de solicitud (query)
// ═══════════════════════════════════════════════════════════

/// <summary>Solicitud inmutable para cargar historial de ventas del período.</summary>
internal sealed record GananciasHistorialSolicitud(
    DateTime Desde,
    DateTime Hasta,
    string Vendedor = null);

/// <summary>Solicitud inmutable para cargar la tabla de caja del período.</summary>
internal sealed record GananciasCajaSolicitud(
    DateTime Desde,
    DateTime Hasta);
