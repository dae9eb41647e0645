/*
 * Summarizes sales for analytics: an overall count, total and cost, plus breakdowns by date,
 * weekday, hour, seller and client held as lists of named tuples. Each list defaults to an empty
 * array, so a summary built without some breakdown can still be enumerated without a null check.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Models
{
    public sealed class VentasAnalyticsResumen
    {
        public int Cantidad { get; init; }
        public decimal TotalArs { get; init; }
        public decimal CostoArs { get; init; }
        public IReadOnlyList<(DateTime Fecha, decimal TotalArs, decimal CostoArs, int Cantidad)> Tendencia { get; init; } = Array.Empty<(DateTime, decimal, decimal, int)>();
        public IReadOnlyList<(DayOfWeek Dia, decimal TotalArs, int Cantidad)> Dias { get; init; } = Array.Empty<(DayOfWeek, decimal, int)>();
        public IReadOnlyList<(int Hora, decimal TotalArs, int Cantidad)> Horas { get; init; } = Array.Empty<(int, decimal, int)>();
        public IReadOnlyList<(string Vendedor, decimal TotalArs, int Cantidad)> Vendedores { get; init; } = Array.Empty<(string, decimal, int)>();
        public IReadOnlyList<(string Cliente, decimal TotalArs, int Cantidad)> Clientes { get; init; } = Array.Empty<(string, decimal, int)>();
    }
}
