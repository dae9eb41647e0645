/*
 * Exercises MpQrCheckoutRules, the decisions around charging a sale through Mercado Pago. It
 * validates the payment lines of a sale, plans the switch from a Point terminal charge to a QR
 * one, and maps the state returned by a QR cancel to user feedback. Every call takes plain values,
 * a phase or a PointCheckoutState, so each rule is checked on its own.
 */
using System.Collections.Generic;
using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>Las reglas del cobro con QR de Mercado Pago al confirmar una venta.</summary>
    public class SalesMpQrCheckoutRulesTests
    {
        /// <summary>
        /// Name of the Point method passed to the validator. The duplicate case writes it padded
        /// and in lower case, and it is still recognised as Point.
        /// </summary>
        private const string Point = "Mercado Pago Point";

        [Fact]
        public void UnSoloCobroMercadoPagoPorVenta_YElQrRespetaElMinimoEnPesos()
        {
            // A null result means the lines are valid. With no currency given, 15 passes and 14.99
            // fails, so the minimum is 15 inclusive.
            Assert.Null(MpQrCheckoutRules.ValidateMercadoPagoLines(
                new List<(string, decimal)> { ("Efectivo", 500m), ("QR Mercado Pago", 15m) }, Point));
            Assert.NotNull(MpQrCheckoutRules.ValidateMercadoPagoLines(
                new List<(string, decimal)> { ("QR Mercado Pago", 14.99m) }, Point));
            // En pesos uruguayos no rige el mínimo en pesos argentinos.
            Assert.Null(MpQrCheckoutRules.ValidateMercadoPagoLines(
                new List<(string, decimal)> { ("QR Mercado Pago", 10m) }, Point, "UYU"));
            // A Point line and a QR line in the same sale produce this exact message.
            Assert.Equal("Sólo se admite un cobro con Mercado Pago (Point o QR) por venta.",
                MpQrCheckoutRules.ValidateMercadoPagoLines(
                    new List<(string, decimal)> { (" mercado pago point ", 100m), ("QR Mercado Pago", 100m) }, Point));
        }

        [Fact]
        public void PasarDePointAQr_ConservaUnPagoAprobado_YCancelaUnoEnCurso()
        {
            // Only an approved Point payment is kept. A rejected or missing phase lets the QR be
            // created at once, and an Unknown phase requires cancelling the Point charge first.
            Assert.Equal(PointToQrDecision.KeepPointPayment, MpQrCheckoutRules.PlanPointToQr(PointCheckoutPhase.Approved));
            Assert.Equal(PointToQrDecision.CreateQrNow, MpQrCheckoutRules.PlanPointToQr(PointCheckoutPhase.Rejected));
            Assert.Equal(PointToQrDecision.CreateQrNow, MpQrCheckoutRules.PlanPointToQr(null));
            Assert.Equal(PointToQrDecision.CancelPointFirst, MpQrCheckoutRules.PlanPointToQr(PointCheckoutPhase.Unknown));
        }

        [Fact]
        public void CancelarUnQr_QueSePagoMientrasTanto_SeInformaComoPagado()
        {
            // No state at all is reported as a failed cancel. An Approved phase means the QR was
            // paid before the cancel took effect.
            Assert.Equal(QrCancelFeedback.Failed, MpQrCheckoutRules.MapCancelResult(null));
            Assert.Equal(QrCancelFeedback.PaidMeanwhile,
                MpQrCheckoutRules.MapCancelResult(new PointCheckoutState { Phase = PointCheckoutPhase.Approved }));
            Assert.Equal(QrCancelFeedback.Canceled,
                MpQrCheckoutRules.MapCancelResult(new PointCheckoutState { Phase = PointCheckoutPhase.Expired }));
        }
    }
}
