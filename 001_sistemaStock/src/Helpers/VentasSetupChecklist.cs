using System.Collections.Generic;

namespace sistemaStock.Helpers;

/// <summary>
/// Lista de lo que falta preparar para vender (datos del ticket, impresora y cobros con Mercado
/// Pago), con el acceso a la sección de Ajustes de cada punto.
/// </summary>
public static class VentasSetupChecklist
{
    /// <summary>
    /// Sin estado de Mercado Pago no hay nada que ofrecer; una cuenta de otro país o sin cobro
    /// habilitado se informa como tal; con la cuenta lista, según haya terminal Point y/o caja QR.
    /// </summary>
    public static MercadoPagoChargeState ResolveMercadoPago(
        bool hayEstado,
        bool vinculado,
        bool puedeCobrar,
        bool tieneTerminal,
        bool qrListo,
        bool cuentaIncompatible)
    {
        if (!hayEstado)
            return MercadoPagoChargeState.NoDisponible;
        if (cuentaIncompatible)
            return MercadoPagoChargeState.CuentaIncompatible;
        if (!vinculado || !puedeCobrar)
            return MercadoPagoChargeState.SinVincular;

        return (tieneTerminal, qrListo) switch
        {
            (true, true) => MercadoPagoChargeState.ListoPointYQr,
            (true, false) => MercadoPagoChargeState.ListoPoint,
            (false, true) => MercadoPagoChargeState.ListoQr,
            _ => MercadoPagoChargeState.SinMedioConfigurado
        };
    }

    public static VentasSetupState Build(VentasSetupInput input)
    {
        var items = new List<VentasSetupItem>
        {
            new(VentasSetupItemKind.NegocioNombre,
                !string.IsNullOrWhiteSpace(input.BusinessName),
                "Nombre del negocio",
                "Aparece en el encabezado de los tickets.",
                "Completar",
                input.CanEditTicketData,
                AjustesDestino.DatosNoFiscales),
            new(VentasSetupItemKind.NegocioDireccion,
                !string.IsNullOrWhiteSpace(input.BusinessAddress),
                "Dirección del negocio",
                "Aparece debajo del nombre en los tickets.",
                "Completar",
                input.CanEditTicketData,
                AjustesDestino.DatosNoFiscales),
            new(VentasSetupItemKind.Impresora,
                !string.IsNullOrWhiteSpace(input.PrinterName),
                "Impresora de tickets",
                "Elegí la impresora en la que salen los tickets.",
                "Elegir",
                input.CanEditPrinter,
                AjustesDestino.Impresora)
        };

        // Los cobros con Mercado Pago sólo se proponen donde están disponibles.
        if (input.PointAvailable && input.MercadoPago != MercadoPagoChargeState.NoDisponible)
        {
            var incompatible = input.MercadoPago == MercadoPagoChargeState.CuentaIncompatible;
            items.Add(new(VentasSetupItemKind.Posnet,
                input.MercadoPago is MercadoPagoChargeState.ListoPoint or MercadoPagoChargeState.ListoPointYQr,
                "Cobro con tarjeta (Mercado Pago Point)",
                incompatible
                    ? "La cuenta de Mercado Pago vinculada es de otro país."
                    : "Vinculá tu cuenta y elegí la terminal Point.",
                "Configurar",
                input.CanOpenIntegrations,
                AjustesDestino.Integraciones));
            items.Add(new(VentasSetupItemKind.MercadoPago,
                input.MercadoPago is MercadoPagoChargeState.ListoQr or MercadoPagoChargeState.ListoPointYQr,
                "Cobro con QR de Mercado Pago",
                incompatible
                    ? "La cuenta de Mercado Pago vinculada es de otro país."
                    : "Encendé el cobro con QR y elegí la caja de esta PC.",
                "Configurar",
                input.CanOpenIntegrations,
                AjustesDestino.Integraciones));
        }

        return new VentasSetupState(items);
    }
}
