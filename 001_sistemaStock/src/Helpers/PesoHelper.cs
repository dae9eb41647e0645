/*
 * Parses, rounds, converts and formats quantities of products sold by weight, kept in kilograms
 * with seven decimals. AjustarAPeso is the shared rounding step for the tolerance, the editable
 * text, the by-weight display and the amount-to-kilos conversion. ConvertirMontoAKilos turns a
 * money amount into a count of precision steps whose cent-rounded price best matches that amount.
 * It works either directly, when some step lands within half a cent, or by scoring nearby
 * candidates. Display text always uses es-AR, while editable text uses the culture passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

public static class PesoHelper
{
    public const int DecimalesPeso = 7;
    public const int DecimalesPesoVisual = 3;
    /// <summary>
    /// One step is 1 / 10^7 = 0.0000001 kg; it also serves as the threshold for treating a quantity
    /// as whole.
    /// </summary>
    public static readonly decimal PasoPesoKg = 1m / (decimal)Math.Pow(10, DecimalesPeso);
    public static readonly decimal ToleranciaPesoPorDefecto = 0m;

    /// <summary>
    /// Tolerance applies only to sales by weight. Null or negative becomes zero, and 0.123456789 is
    /// rounded to 0.1234568.
    /// </summary>
    public static decimal ObtenerToleranciaEfectiva(bool ventaPorPeso, decimal? tolerancia)
    {
        if (!ventaPorPeso)
        {
            return 0m;
        }

        decimal valor = tolerancia ?? 0m;
        if (valor < 0m)
        {
            valor = 0m;
        }

        return AjustarAPeso(Math.Max(0m, valor));
    }

    public static bool TryParse(string? input, out decimal kg)
    {
        kg = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var texto = input.Trim().ToLowerInvariant();
        var esGramos = false;

        // "kg" must be tested before "g" because it also ends in "g". For example, "250 g" becomes
        // "250" and, if NumberParsingHelper reads it as 250, yields 0.25 kg. With no suffix the
        // number is taken as kilograms.
        if (texto.EndsWith("kg"))
        {
            texto = texto[..^2];
        }
        else if (texto.EndsWith("g"))
        {
            esGramos = true;
            texto = texto[..^1];
        }

        texto = texto.Trim();
        if (!NumberParsingHelper.TryParseCantidad(texto, out var cantidad))
        {
            return false;
        }

        // Negative quantities are rejected; kg stays 0 on every failure path.
        if (cantidad < 0)
        {
            return false;
        }

        kg = esGramos ? cantidad / 1000m : cantidad;
        return true;
    }

    public static string FormatCantidadEditable(decimal cantidad, bool ventaPorPeso, CultureInfo cultura)
    {
        var valor = AjustarAPeso(cantidad);
        // By weight, the value always shows three fixed decimals, so 1.5 becomes "1.500" in the
        // invariant culture.
        if (ventaPorPeso)
        {
            var decimales = Math.Max(0, DecimalesPesoVisual);
            return decimales == 0
                ? valor.ToString("0", cultura)
                : valor.ToString("0." + new string('0', decimales), cultura);
        }

        // The value is already rounded to seven decimals, so this holds only for whole numbers;
        // anything else prints up to two decimals, e.g. 2.5 as "2.5".
        var esEntero = Math.Abs(valor % 1m) < PasoPesoKg;
        return valor.ToString(esEntero ? "0" : "0.##", cultura);
    }

    public static string Format(decimal cantidad, bool ventaPorPeso, bool incluirSufijo = true)
    {
        // In es-AR the decimal separator is a comma and thousands are grouped with a dot.
        var cultura = CultureInfo.GetCultureInfo("es-AR");
        if (ventaPorPeso)
        {
            var valor = AjustarAPeso(cantidad);
            var decimales = Math.Min(DecimalesPesoVisual, DecimalesPeso);
            if (decimales < 0)
            {
                decimales = 0;
            }

            // From one kilogram up, up to three decimals are shown with " kg": 1234.5 becomes
            // "1.234,5 kg".
            if (valor >= 1m)
            {
                var formatoKg = decimales > 0 ? "#,##0." + new string('#', decimales) : "#,##0";
                var textoKg = valor.ToString(formatoKg, cultura);
                return textoKg + (incluirSufijo ? " kg" : string.Empty);
            }

            // Below one kilogram, including negative values, three visible kilogram decimals leave
            // no gram decimals, so grams are rounded to whole numbers with banker's rounding. For
            // example, 0.2505 kg gives 250.5 g, shown as "250 g", while 0.2515 kg gives "252 g".
            var decimalesGramos = Math.Max(0, decimales - 3);
            var gramos = valor * 1000m;
            var gramosRedondeados = Math.Round(gramos, decimalesGramos, MidpointRounding.ToEven);
            var sufijoGramos = incluirSufijo ? " g" : string.Empty;
            if (decimalesGramos == 0)
            {
                return gramosRedondeados.ToString("#,##0", cultura) + sufijoGramos;
            }

            var formatoGramos = "#,##0." + new string('#', decimalesGramos);
            return gramosRedondeados.ToString(formatoGramos, cultura) + sufijoGramos;
        }
        // Quantities not sold by weight skip the seven-decimal rounding; they show as integers
        // when whole, otherwise with up to three decimals.
        var formato = Math.Abs(cantidad % 1m) < PasoPesoKg ? "#,##0" : "#,##0." + new string('#', DecimalesPesoVisual);
        return cantidad.ToString(formato, cultura);
    }

    /// <summary>
    /// Convierte el monto destinado a un producto por peso en la cantidad de kilogramos a facturar.
    /// </summary>
    public static decimal ConvertirMontoAKilos(decimal montoBase, decimal precioPorKg, decimal? precisionKg = default)
    {
        // Assigned only on the fallback path, just before the captured helper AgregarCandidato
        // first uses it.
        System.Collections.Generic.HashSet<long> candidatos;

        // A zero or negative price throws, and a zero or negative amount returns 0 before the
        // precision is checked. A negative precision is taken by its absolute value, while zero
        // throws further down.
        if (precioPorKg <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(precioPorKg), "El precio por kilogramo debe ser mayor que cero.");
        }

        if (montoBase <= 0)
        {
            return 0m;
        }

        var precision = precisionKg.HasValue
            ? Math.Abs(precisionKg.Value)
            : PasoPesoKg;

        // Price of a number of steps, rounded to cents; every comparison is made against this
        // rounded figure.
        decimal CalcularMonto(long paso)
        {
            return Math.Round(precision * paso * precioPorKg, 2, MidpointRounding.AwayFromZero);
        }

        void AgregarCandidato(long paso)
        {
            if (paso < 0)
            {
                paso = 0;
            }

            candidatos.Add(paso);
        }

        // These helpers clamp negatives to 0 and huge values to long.MaxValue, so step counts
        // never overflow.
        long SafeCeiling(decimal value)
        {
            if (value <= 0m)
            {
                return 0L;
            }

            var ceiling = decimal.Ceiling(value);
            if (ceiling >= long.MaxValue)
            {
                return long.MaxValue;
            }

            return (long)ceiling;
        }

        long SafeFloor(decimal value)
        {
            if (value <= 0m)
            {
                return 0L;
            }

            var floor = decimal.Floor(value);
            if (floor >= long.MaxValue)
            {
                return long.MaxValue;
            }

            return (long)floor;
        }

        long SafeRound(decimal value)
        {
            if (value <= 0m)
            {
                return 0L;
            }

            var rounded = decimal.Round(value, 0, MidpointRounding.AwayFromZero);
            if (rounded >= long.MaxValue)
            {
                return long.MaxValue;
            }

            return (long)rounded;
        }

        long IncrementarSeguro(long valor)
        {
            if (valor >= long.MaxValue)
            {
                return long.MaxValue;
            }

            return valor + 1;
        }

        long DecrementarSeguro(long valor)
        {
            if (valor <= 0)
            {
                return 0L;
            }

            return valor - 1;
        }

        long AplicarOffsetSuperior(long valor, long offset)
        {
            if (valor > long.MaxValue - offset)
            {
                return long.MaxValue;
            }

            return valor + offset;
        }

        long AplicarOffsetInferior(long valor, long offset)
        {
            if (valor >= offset)
            {
                return valor - offset;
            }

            return 0L;
        }

        if (precision <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(precisionKg), "La precision debe ser positiva.");
        }

        // Amounts are compared in cents: 10.004 becomes 10.00, and 0.004 becomes 0, which returns
        // zero kilos.
        var montoRedondeado = Math.Round(montoBase, 2, MidpointRounding.AwayFromZero);
        if (montoRedondeado <= 0m)
        {
            return 0m;
        }

        var factorPaso = precision * precioPorKg;
        if (factorPaso <= 0m)
        {
            return 0m;
        }

        // estimacionBase is the exact step count and estimacionSin the exact kilograms; the latter
        // only breaks ties among candidates.
        var estimacionBase = montoRedondeado / factorPaso;
        var estimacionSin = montoRedondeado / precioPorKg;

        // Start ten steps above the estimate and double until the price reaches the amount, which
        // gives an upper bound for the search. Doubling past long.MaxValue / 2 would overflow, so
        // the bound then jumps straight to long.MaxValue.
        var minimo = SafeCeiling(estimacionBase + new decimal(10));
        if (minimo < 1)
        {
            minimo = 1L;
        }

        var montoMinimo = CalcularMonto(minimo);
        while (montoMinimo < montoRedondeado && minimo < long.MaxValue)
        {
            var siguiente = minimo > 4_611_686_018_427_387_903L ? long.MaxValue : minimo * 2;
            if (siguiente == minimo)
            {
                break;
            }

            minimo = siguiente;
            montoMinimo = CalcularMonto(minimo);
        }

        long inferior = 0L;
        long superior = minimo;
        long mejorPaso = 0L;
        decimal mejorMonto = 0m;

        // Binary search for the largest step count whose price does not exceed the amount. On exit
        // mejorPaso holds that count and inferior holds the first count priced above the amount.
        while (inferior <= superior)
        {
            var medio = inferior + (superior - inferior) / 2;
            var montoMedio = CalcularMonto(medio);

            if (montoMedio <= montoRedondeado)
            {
                if (montoMedio > mejorMonto || (montoMedio == mejorMonto && medio > mejorPaso))
                {
                    mejorMonto = montoMedio;
                    mejorPaso = medio;
                }

                if (medio == long.MaxValue)
                {
                    break;
                }

                inferior = medio + 1;
            }
            else
            {
                if (medio == 0)
                {
                    superior = -1;
                    break;
                }

                superior = medio - 1;
            }
        }

        long pasoMinimo = inferior < 0 ? 0L : inferior;
        // Half-cent window: any step whose unrounded price falls inside it rounds to exactly the
        // amount.
        decimal min = Math.Max(0m, montoRedondeado - 0.005m);
        decimal max = montoRedondeado + 0.005m;

        long limiteInferiorPaso = SafeCeiling(min / factorPaso);

        long limiteSuperiorPaso = SafeFloor(max / factorPaso);

        // If such steps exist, the rounded estimate is clamped into them. Example: 100 at 250 per
        // kg with the default step gives 0.000025 per step and an estimate of 4,000,000 steps. The
        // range is 3,999,800 to 4,000,200, so the result is 0.4 kg.
        if (limiteInferiorPaso <= limiteSuperiorPaso)
        {
            var redondeado = SafeRound(estimacionBase);
            if (redondeado < limiteInferiorPaso)
            {
                redondeado = limiteInferiorPaso;
            }
            else if (redondeado > limiteSuperiorPaso)
            {
                redondeado = limiteSuperiorPaso;
            }

            return AjustarAPeso(precision * redondeado);
        }

        // No step prices exactly to the amount, which happens with coarse steps; gather the search
        // results, their neighbours, the estimate and zero.
        candidatos = new System.Collections.Generic.HashSet<long>();
        AgregarCandidato(0);
        AgregarCandidato(mejorPaso);
        AgregarCandidato(DecrementarSeguro(mejorPaso));
        AgregarCandidato(IncrementarSeguro(mejorPaso));
        AgregarCandidato(pasoMinimo);
        AgregarCandidato(DecrementarSeguro(pasoMinimo));
        AgregarCandidato(IncrementarSeguro(pasoMinimo));

        var pasoBase = SafeRound(estimacionBase);
        AgregarCandidato(pasoBase);

        // Also try steps within five cents either side, at most 5000 each way; at 100 per step the
        // radius is 1.
        var radio = SafeCeiling(0.05m / factorPaso);
        if (radio > 5000L)
        {
            radio = 5000L;
        }

        for (long offset = 1; offset <= radio; offset++)
        {
            AgregarCandidato(AplicarOffsetInferior(pasoBase, offset));
            AgregarCandidato(AplicarOffsetSuperior(pasoBase, offset));
        }

        // The candidate closest in price wins. Ties prefer an exact price, then a price at or
        // above the amount, then the quantity nearest the exact kilograms. Example: steps of 0.1
        // kg at 1000 per kg for 150 price candidates 0 to 3 at 0, 100, 200 and 300. Steps 1 and 2
        // both miss by 50, and 200 is above the amount, so 0.2 kg wins in any iteration order.
        decimal mejorDiferencia = decimal.MaxValue;
        decimal mejorMontoCandidato = 0m;
        decimal mejorCantidad = 0m;

        foreach (var paso in candidatos)
        {
            var cantidad = precision * paso;
            var montoCandidato = CalcularMonto(paso);
            var diferencia = Math.Abs(montoCandidato - montoRedondeado);

            var reemplazar = false;
            if (diferencia < mejorDiferencia)
            {
                reemplazar = true;
            }
            else if (diferencia == mejorDiferencia)
            {
                var iguales = montoCandidato == montoRedondeado;
                var mejorIgual = mejorMontoCandidato == montoRedondeado;

                if (iguales && !mejorIgual)
                {
                    reemplazar = true;
                }
                else if (iguales == mejorIgual)
                {
                    var candidatoSuperior = montoCandidato >= montoRedondeado;
                    var mejorSuperior = mejorMontoCandidato >= montoRedondeado;

                    if (candidatoSuperior && !mejorSuperior)
                    {
                        reemplazar = true;
                    }
                    else if (candidatoSuperior == mejorSuperior)
                    {
                        var candidatoCerca = Math.Abs(cantidad - estimacionSin);
                        var mejorCerca = Math.Abs(mejorCantidad - estimacionSin);
                        if (candidatoCerca < mejorCerca)
                        {
                            reemplazar = true;
                        }
                    }
                }
            }

            if (reemplazar)
            {
                mejorDiferencia = diferencia;
                mejorMontoCandidato = montoCandidato;
                mejorCantidad = cantidad;
            }
        }

        return AjustarAPeso(mejorCantidad);
    }

    /// <summary>
    /// Banker's rounding to the step: 0.00000005 becomes 0 and 0.00000015 becomes 0.0000002.
    /// </summary>
    public static decimal AjustarAPeso(decimal valor)
    {
        return Math.Round(valor, DecimalesPeso, MidpointRounding.ToEven);
    }

    /// <summary>
    /// Rounds down toward negative infinity to a multiple of the step: 1.23456789 becomes
    /// 1.2345678, and -0.00000001 becomes -0.0000001.
    /// </summary>
    public static decimal FloorAPeso(decimal valor)
    {
        return Math.Floor(valor / PasoPesoKg) * PasoPesoKg;
    }
}
