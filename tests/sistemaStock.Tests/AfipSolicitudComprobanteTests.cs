/*
 * Checks how AfipService.ConstruirDetalleSolicitud turns an AfipFacturaRequest into the detail
 * sent to ARCA. The voucher number passed separately fills CbteDesde and CbteHasta, dates become
 * yyyyMMdd text and amounts become doubles. Associated vouchers and service dates depend on the
 * note type and the concept.
 */
using System;
using System.Collections.Generic;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    public class AfipSolicitudComprobanteTests
    {
        /// <summary>
        /// Type-B sale to an unidentified receiver (document type 99) with CbteNro 0. It carries
        /// service and due dates even though its concept is 1.
        /// </summary>
        private static AfipFacturaRequest VentaFacturaB() => new(
            VentaId: 77, PuntoVenta: 3, TipoComprobanteAfip: 6, CbteNro: 0, Concepto: 1,
            TipoDocReceptorAfip: 99, NumeroDocumentoReceptor: 0, RazonSocialReceptor: null,
            CondicionIvaReceptorAfip: null, DomicilioReceptor: null, EmailReceptor: null,
            ImporteTotal: 1210.004m, ImporteNetoGravado: 1000m, ImporteIva: 210m, ImporteExento: 0m,
            ImporteOtrosTributos: 0m, ImpTotConc: 0m,
            ItemsIva: new List<AlicIva> { new(5, 1000m, 210m) },
            FechaComprobante: new DateTime(2026, 3, 20, 18, 45, 0),
            FechaServicioDesde: new DateTime(2026, 3, 1), FechaServicioHasta: new DateTime(2026, 3, 31),
            FechaVencimientoPago: new DateTime(2026, 4, 10));

        [Fact]
        public void FacturaDeUnaVenta_ArmaElDetalleQueSeEnviaAArca()
        {
            // 42 is the assigned voucher number and replaces the request's CbteNro.
            var det = AfipService.ConstruirDetalleSolicitud(VentaFacturaB(), 42);

            Assert.Equal((42L, 42L), (det.CbteDesde, det.CbteHasta));
            // The 18:45 time is dropped and only the date is sent.
            Assert.Equal("20260320", det.CbteFch);
            // 1210.004 comes out as 1210.0, so the total is rounded to two decimals.
            Assert.Equal(1210.0, det.ImpTotal);
            Assert.Equal((1000.0, 210.0), (det.ImpNeto, det.ImpIVA));
            Assert.Equal("PES", det.MonId);
            Assert.Equal(1.0, det.MonCotiz);
            // Consumidor final sin condición guardada: 5.
            Assert.Equal(5, det.CondicionIVAReceptorId);
            var iva = Assert.Single(det.Iva);
            Assert.Equal((5, 1000.0, 210.0), (iva.Id, iva.BaseImp, iva.Importe));
            // Concepto productos: sin fechas de servicio.
            Assert.Null(det.FchServDesde);
            Assert.Null(det.FchVtoPago);
            Assert.Null(det.CbtesAsoc);
        }

        [Fact]
        public void NotaDeCredito_LlevaSuFacturaAsociada_YServiciosSusFechas()
        {
            // The with expression copies the sale and turns it into a services credit note
            // (concept 2) that references invoice 41.
            var nota = VentaFacturaB() with
            {
                TipoComprobanteAfip = 8,
                Concepto = 2,
                TipoNota = AfipNotaTipo.Credito,
                ComprobantesAsociados = new List<CbteAsoc> { new(6, 3, 41, 20123456786, new DateTime(2026, 3, 18)) },
                PeriodoAsociado = new NotaPeriodoAsociado(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31))
            };

            var det = AfipService.ConstruirDetalleSolicitud(nota, 9);

            var asociado = Assert.Single(det.CbtesAsoc);
            // The numeric CUIT is sent as text, and the associated date becomes 20260318.
            Assert.Equal((6, 3, 41L, "20123456786", "20260318"), (asociado.Tipo, asociado.PtoVta, asociado.Nro, asociado.Cuit, asociado.CbteFch));
            // Con comprobante asociado no se manda además el período.
            Assert.Null(det.PeriodoAsoc);
            // Concept 2 keeps the service period and the payment due date.
            Assert.Equal(("20260301", "20260331", "20260410"), (det.FchServDesde, det.FchServHasta, det.FchVtoPago));
        }
    }
}
