using System;
using System.Collections.Generic;
using System.Globalization;

namespace sistemaStock.Helpers;

/// <summary>Una fila de un ranking del informe de Ganancias.</summary>
internal sealed record InformeGananciasPdfFilaRanking(
    string Nombre,
    decimal Ganancia,
    string Margen,
    decimal Ventas);

/// <summary>Tarjeta con un ranking dentro del informe de Ganancias.</summary>
internal sealed record InformeGananciasPdfRanking(
    string Titulo,
    string Encabezado,
    IReadOnlyList<InformeGananciasPdfFilaRanking> Filas,
    int TotalFilas,
    string MensajeVacio);

/// <summary>
/// Datos del PDF de Ganancias.
/// </summary>
internal sealed record InformeGananciasPdfDatos(
    DateTime Desde,
    DateTime Hasta,
    IReadOnlyList<InformePdfFiltro> Filtros,
    IReadOnlyList<InformePdfKpi> Kpis,
    string Aviso,
    IReadOnlyList<InformeGananciasPdfFila> Filas,
    InformeGananciasPdfFila Total,
    string Nota,
    DateTime Generado,
    IReadOnlyList<InformeGananciasPdfRanking>? Rankings = null,
    CultureInfo? Cultura = null,
    string? Frase = null);
