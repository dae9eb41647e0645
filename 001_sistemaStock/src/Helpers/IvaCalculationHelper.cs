/*
 * Splits VAT-inclusive line prices into net base and VAT, spreads a document-wide discount or
 * surcharge across rates, and rounds to cents so lines, rates and document totals agree. Calcular
 * turns each input into an internal line carrying its gross amount and recovered base, groups
 * lines by rate, shares the adjusted net total among groups and then among each group's lines
 * through RoundListToTarget, and computes VAT per line. Two in-place passes on the same list then
 * correct leftover cents: AjustarRedondeos first, then ReequilibrarBaseEIvaPorAlicuota. Only after
 * both does Calcular restore input order and build the per-rate summaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Los precios unitarios llegan como precio final CON IVA.
    /// Desglose fiscal: recupera la base neta por línea a partir del importe CON IVA (redondeado a centavos) y suma el documento.
    /// Con descuento/recargo global, las bases se reparten por alícuota y se ajustan los redondeos
    /// para cerrar en SubtotalNeto / IvaTotal / TotalConIva.
    /// </summary>
    public static class IvaCalculationHelper
    {
        /// <summary>Entrada por línea: precio unitario final con IVA incluido.</summary>
        public sealed record LineaInput(
            decimal Cantidad,
            decimal PrecioUnitarioConIva,
            decimal AlicuotaPorcentaje);

        /// <summary>
        /// Per-line output; Index is the input position, BaseBruta is the net base before the
        /// global discount or surcharge, BaseNeta the base after it, and TotalConIva may end up
        /// differing from BaseNeta + Iva once the rounding passes move cents.
        /// </summary>
        public sealed record LineaCalculada(
            int Index,
            decimal Cantidad,
            decimal Alicuota,
            decimal BrutoConIva,
            decimal BaseBruta,
            decimal BaseNeta,
            decimal Iva,
            decimal TotalConIva);

        /// <summary>
        /// Per-rate sums of the corresponding LineaCalculada fields.
        /// </summary>
        public sealed record AlicuotaResumen(
            decimal Alicuota,
            decimal BaseBruta,
            decimal BaseNeta,
            decimal Iva,
            decimal TotalConIva);

        /// <summary>
        /// DescuentoBruto and RecargoBruto hold the values as passed on the early-return paths, but
        /// the negatives-clamped-to-zero values on the full path.
        /// </summary>
        public sealed record Resultado(
            IReadOnlyList<LineaCalculada> Lineas,
            IReadOnlyList<AlicuotaResumen> TotalesPorAlicuota,
            decimal SubtotalNeto,
            decimal IvaTotal,
            decimal TotalConIva,
            decimal DescuentoBruto,
            decimal RecargoBruto);

        /// <summary>
        /// Rounds the product away from zero to cents, e.g. 3 × 12.345 = 37.035 gives 37.04.
        /// </summary>
        public static decimal ImporteLinea(decimal precioUnitario, decimal cantidad)
            => Round2(cantidad * precioUnitario);

        public static Resultado Calcular(
            IEnumerable<LineaInput> lineas,
            decimal descuentoBruto,
            decimal recargoBruto = 0m)
        {
            if (lineas == null) throw new ArgumentNullException(nameof(lineas));

            // The input index is kept so the result can be put back in input order after grouping
            // by rate.
            var list = lineas.Select((linea, index) =>
            {
                var cantidad = linea.Cantidad;
                var precioConIva = linea.PrecioUnitarioConIva;
                var tasaPct = BusinessRegion.EffectiveIva(linea.AlicuotaPorcentaje);
                var bruto = ImporteLinea(precioConIva, cantidad);
                var tasa = tasaPct / 100m;
                // The base is recovered from the rounded gross, e.g. 121.00 at 21% gives 121.00 /
                // 1.21 = 100.00; a rate that is not above zero leaves the base equal to the gross.
                var baseBruta = tasa > 0m
                    ? Round2(bruto / (1m + tasa))
                    : bruto;
                // Negative line amounts (returns) keep a negative base, which lowers the base
                // that the sale lines of that rate share out.
                return new LineaInterna(index, cantidad, tasaPct, tasa, bruto, baseBruta);
            }).ToList();

            // Empty input gives zero totals and echoes the discount and surcharge unclamped.
            if (list.Count == 0)
            {
                return new Resultado(
                    Array.Empty<LineaCalculada>(),
                    Array.Empty<AlicuotaResumen>(),
                    0m, 0m, 0m,
                    descuentoBruto, recargoBruto);
            }

            var totalBruto = list.Sum(l => l.Bruto);
            // A rate whose returns outweigh its sales counts as zero base.
            var sumaBases = list.GroupBy(l => l.TasaPct).Sum(g => Math.Max(0m, g.Sum(l => l.BaseBruta)));

            // With no positive gross or no positive base, no discount is applied: bases are
            // clamped to zero, VAT is zero and each line total is its gross, which may be
            // negative.
            if (totalBruto <= 0m || sumaBases <= 0m)
            {
                // Sin importe positivo: sin IVA, el total de cada línea es su bruto.
                var sms = list.Select(l => new LineaCalculada(
                        l.Index,
                        l.Cantidad,
                        l.TasaPct,
                        l.Bruto,
                        Math.Max(0m, l.BaseBruta),
                        Math.Max(0m, l.BaseBruta),
                        0m,
                        l.Bruto))
                    .ToList();
                var resumenSinImporte = AgruparPorAlicuota(sms);
                var st = sms.Sum(l => l.BaseNeta);
                var iv = sms.Sum(l => l.Iva);
                var total = sms.Sum(l => l.TotalConIva);
                return new Resultado(sms, resumenSinImporte, st, iv, total, descuentoBruto, recargoBruto);
            }

            // A negative discount or surcharge is treated as zero.
            var desc = Math.Max(0m, descuentoBruto);
            var rec = Math.Max(0m, recargoBruto);
            // Converts the gross discount and surcharge to net terms by the document's
            // base-to-gross ratio, e.g. bases 100.00 over gross 121.00 turn a 12.10 discount into
            // 10.00.
            var escalaGlobal = totalBruto == 0m ? 0m : sumaBases / totalBruto;
            var descBase = desc * escalaGlobal;
            var recBase = rec * escalaGlobal;

            // Ordering by rate ascending fixes which group is last in RoundListToTarget and so
            // takes the rounding remainder: the highest rate.
            var grupos = list.GroupBy(l => l.TasaPct)
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    var base0 = Math.Max(0m, g.Sum(x => x.BaseBruta));
                    return new GrupoAlicuota(g.Key, g.First().Tasa, g.ToList(), base0);
                })
                .ToList();

            decimal brutoAjustado = 0m;
            var basesAjustadas = new List<decimal>(grupos.Count);
            foreach (var grupo in grupos)
            {
                // Each group gets the discount and surcharge in proportion to its base, e.g. bases
                // 100 and 50 with a 15 net discount give 10 and 5.
                var peso = sumaBases == 0m ? 0m : grupo.BaseBruta / sumaBases;
                var descG = descBase * peso;
                var recG = recBase * peso;
                var ajust = grupo.BaseBruta - descG + recG;
                // A group whose share of discount exceeds its base is floored at zero, so the
                // total can end up above the gross minus discount.
                if (ajust < 0m) ajust = 0m;
                basesAjustadas.Add(ajust);
                brutoAjustado += ajust;
            }

            // Rounds the adjusted total once and lets RoundListToTarget make the rounded group
            // bases add up to exactly that figure.
            var totalObjetivo = Round2(brutoAjustado);
            var ajustados = RoundListToTarget(basesAjustadas, totalObjetivo);

            var lineasCalculadas = new List<LineaCalculada>(list.Count);
            for (var g = 0; g < grupos.Count; g++)
            {
                var grupo = grupos[g];
                var ajust = g < ajustados.Count ? ajustados[g] : 0m;
                if (ajust < 0m) ajust = 0m;

                // Scales every line in the group by the same factor; lines with a negative base
                // get negative raw shares, which RoundListToTarget turns into zero.
                var factorInterno = grupo.BaseBruta <= 0m ? 0m : ajust / grupo.BaseBruta;
                if (factorInterno < 0m) factorInterno = 0m;

                var rawInternas = grupo.Lineas.Select(l => l.BaseBruta * factorInterno).ToList();
                var internasTarget = RoundListToTarget(rawInternas, ajust);

                for (var i = 0; i < grupo.Lineas.Count; i++)
                {
                    var linea = grupo.Lineas[i];
                    var baseNeta = i < internasTarget.Count ? internasTarget[i] : 0m;
                    if (baseNeta < 0m) baseNeta = 0m;
                    // VAT is computed from the rounded net base, so base plus VAT can miss the
                    // line's share of gross by a cent; the later passes absorb that.
                    var iva = Round2(baseNeta * grupo.Tasa);
                    var total = baseNeta + iva;
                    lineasCalculadas.Add(new LineaCalculada(
                        linea.Index,
                        linea.Cantidad,
                        grupo.Alicuota,
                        linea.Bruto,
                        linea.BaseBruta,
                        baseNeta,
                        iva,
                        total));
                }
            }

            // AjustarRedondeos must run first so its VAT corrections are in place when the
            // per-rate rebalance recomputes bases from the resulting totals.
            AjustarRedondeos(lineasCalculadas, totalBruto, desc, rec);
            ReequilibrarBaseEIvaPorAlicuota(lineasCalculadas);
            // Grouping reordered lines; sorting by Index restores input order, which the Index
            // values keep unique.
            lineasCalculadas.Sort((a, b) => a.Index.CompareTo(b.Index));
            var resumen = AgruparPorAlicuota(lineasCalculadas);
            var subtotal = lineasCalculadas.Sum(l => l.BaseNeta);
            var ivaTotal = lineasCalculadas.Sum(l => l.Iva);
            var totalConIva = lineasCalculadas.Sum(l => l.TotalConIva);

            return new Resultado(
                lineasCalculadas,
                resumen,
                subtotal,
                ivaTotal,
                totalConIva,
                desc,
                rec);
        }

        /// <summary>Ajusta el IVA de las líneas para que base neta + IVA cierre con el total bruto ajustado.</summary>
        private static void AjustarRedondeos(
            List<LineaCalculada> lineas,
            decimal totalBruto,
            decimal descuentoBruto,
            decimal recargoBruto)
        {
            // Moves VAT cents so that the sum of net bases plus VAT equals the rounded gross minus
            // discount plus surcharge.
            if (lineas.Count == 0) return;

            var sumaNeto = lineas.Sum(l => l.BaseNeta);
            // Target VAT is the rounded adjusted gross minus the net bases, e.g. gross 100.00 with
            // bases 82.64 gives 17.36; if the lines hold 17.35, diffIva is 0.01.
            var targetNeto = Round2(Round2(totalBruto - descuentoBruto + recargoBruto) - sumaNeto);
            var sumaIva = lineas.Sum(l => l.Iva);
            var diffIva = Round2(targetNeto - sumaIva);
            if (diffIva == 0m) return;

            // Ajuste de IVA: primero las líneas con mayor IVA.
            var idxOrden = lineas
                .Select((linea, index) => new { linea, index })
                .OrderByDescending(x => x.linea.Iva)
                .Select(x => x.index)
                .ToList();
            if (idxOrden.Count == 0) idxOrden.Add(0);

            var restante = diffIva;
            foreach (var idx in idxOrden)
            {
                if (restante == 0m) break;
                var linea = lineas[idx];
                // Reductions skip lines without VAT and are capped at the line's VAT and total so
                // neither becomes negative; increases go whole to the first line visited, the one
                // with the highest VAT.
                if (restante < 0m && linea.Iva <= 0m) continue;
                var delta = restante;
                if (restante < 0m)
                {
                    var maxReduccion = Math.Min(linea.Iva, linea.TotalConIva);
                    if (maxReduccion <= 0m) continue;
                    if (Math.Abs(delta) > maxReduccion) delta = -maxReduccion;
                }
                var nuevaIva = Round2(linea.Iva + delta);
                var nuevoTotal = Round2(linea.TotalConIva + delta);
                if (nuevaIva < 0m || nuevoTotal < 0m) continue;

                lineas[idx] = linea with { Iva = nuevaIva, TotalConIva = nuevoTotal };
                restante = Round2(restante - delta);
            }

            // Any cents still unassigned are forced onto the highest-VAT line, with VAT and total
            // floored at zero.
            if (restante != 0m)
            {
                var idx = idxOrden.First();
                var ultima = lineas[idx];
                var nuevaIva = Round2(Math.Max(0m, ultima.Iva + restante));
                var nuevoTotal = Round2(Math.Max(0m, ultima.TotalConIva + restante));
                lineas[idx] = ultima with { Iva = nuevaIva, TotalConIva = nuevoTotal };
            }
        }

        /// <summary>
        /// Por alícuota, la base neta debe coincidir con el total c/IVA de esa tasa dividido por (1 + tasa).
        /// </summary>
        private static void ReequilibrarBaseEIvaPorAlicuota(List<LineaCalculada> lineas)
        {
            // Zero-rate groups are skipped since they have no VAT to trade against the base.
            var grupos = lineas.Where(l => l.Alicuota > 0).GroupBy(l => l.Alicuota);
            foreach (var grupo in grupos)
            {
                var tasa = grupo.Key / 100m;
                // Recomputes the group's net from its total, e.g. total 121.01 at 21% gives
                // 100.0082 rounded to 100.01; if the bases add to 100.00, one cent moves from VAT
                // to base, leaving TotalConIva unchanged.
                var totalGrupo = Round2(Round2(grupo.Sum(l => l.TotalConIva) / (1m + tasa)));
                var diff = Round2(totalGrupo - grupo.Sum(l => l.BaseNeta));
                if (diff == 0m) continue;

                var idxMayor = -1;
                var mayorBase = -1m;
                foreach (var linea in grupo)
                {
                    // Records compare by value, but their distinct Index values make IndexOf find
                    // this exact line's position.
                    var idx = lineas.IndexOf(linea);
                    // Picks the line with the largest base that can take the shift without its
                    // base or VAT going negative; if none can, the group is left as is.
                    if (linea.BaseNeta + diff >= 0m && linea.Iva - diff >= 0m
                        && linea.BaseNeta > mayorBase)
                    {
                        idxMayor = idx;
                        mayorBase = linea.BaseNeta;
                    }
                }
                if (idxMayor < 0) continue;

                var elegida = lineas[idxMayor];
                lineas[idxMayor] = elegida with
                {
                    BaseNeta = Round2(elegida.BaseNeta + diff),
                    Iva = Round2(elegida.Iva - diff)
                };
            }
        }

        /// <summary>
        /// Midpoint cases round away from zero: 0.005 gives 0.01 and -0.005 gives -0.01.
        /// </summary>
        private static decimal Round2(decimal value)
            => Math.Round(value, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Rounds every value but the last, floored at zero and capped at what remains of the
        /// target, and gives the last whatever remains, so the result adds up to the target when it
        /// is positive; e.g. 33.333, 33.333, 33.334 toward 100.00 give 33.33, 33.33, 33.34.
        /// </summary>
        private static List<decimal> RoundListToTarget(
            IReadOnlyList<decimal> rawValues,
            decimal targetSum)
        {
            var result = new List<decimal>(rawValues.Count);
            if (rawValues.Count == 0) return result;
            // A target of zero or less yields all zeros, one per input.
            if (targetSum <= 0m)
            {
                for (var i = 0; i < rawValues.Count; i++) result.Add(0m);
                return result;
            }

            var restante = targetSum;
            for (var i = 0; i < rawValues.Count; i++)
            {
                if (i == rawValues.Count - 1)
                {
                    var ultimo = Round2(restante);
                    if (ultimo < 0m) ultimo = 0m;
                    result.Add(ultimo);
                    break;
                }

                var rounded = Round2(rawValues[i]);
                if (rounded < 0m) rounded = 0m;
                if (rounded > restante) rounded = Round2(restante);
                result.Add(rounded);
                restante -= rounded;
            }

            if (result.Count < rawValues.Count)
            {
                for (var i = result.Count; i < rawValues.Count; i++) result.Add(0m);
            }

            return result;
        }

        /// <summary>
        /// Sums calculated lines per rate, ordered by rate ascending.
        /// </summary>
        private static List<AlicuotaResumen> AgruparPorAlicuota(IEnumerable<LineaCalculada> lineas)
            => lineas.GroupBy(l => l.Alicuota)
                .Select(g => new AlicuotaResumen(
                    g.Key,
                    g.Sum(l => l.BaseBruta),
                    g.Sum(l => l.BaseNeta),
                    g.Sum(l => l.Iva),
                    g.Sum(l => l.TotalConIva)))
                .OrderBy(r => r.Alicuota)
                .ToList();

        /// <summary>
        /// Keeps both the percentage and its fraction so the divisions by 100 are done once per
        /// line.
        /// </summary>
        private sealed record LineaInterna(
            int Index,
            decimal Cantidad,
            decimal TasaPct,
            decimal Tasa,
            decimal Bruto,
            decimal BaseBruta);

        /// <summary>
        /// BaseBruta is the group's summed line bases floored at zero, so returns never make a
        /// group's share negative.
        /// </summary>
        private sealed record GrupoAlicuota(
            decimal Alicuota,
            decimal Tasa,
            List<LineaInterna> Lineas,
            decimal BaseBruta);
    }
}
