/*
 * Finishes a Point card sale that was charged but left pending locally. It rebuilds the sale draft
 * from the stored row and asks the checkout coordinator whether the charge is persisted and
 * matches the row's amount, currency and draft hash. It then either links a sale already inserted
 * or inserts a new one. Fiscal progress is kept in the row's StatusDetail as pipe-separated text;
 * it is read, re-attempted through the AFIP service if needed, and written back before the insert.
 * After the insert, invoices are queued when needed, the stock operation is closed, Point is told
 * the sale persisted, and a receipt is queued on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas;

public partial class Ventas
{
    /// <summary>
    /// Returns (true, message) once a sale id is linked or inserted; each (false, ...) return
    /// happens before any sale row is written. The optional validar callback runs before most
    /// writes; where it is not inside a try, an exception it throws leaves the method.
    /// </summary>
    private async Task<(bool afirmativo, string mensaje)> CompletarRegistroPointPendienteCoreAsync(
        PointCheckoutDbRow fila,
        IDatabaseHelper database,
        PointCheckoutCoordinator coordinator,
        Func<Task>? validar = null)
    {
        // An unreadable draft stops everything before the coordinator is contacted, since without
        // it neither the lookup nor the insert can be built.
        var borrador = DeserializarPointSaleDraft(fila.SaleDraftJson);
        if (borrador == null)
            return (false, "No se encontró el borrador local de esta venta; no se puede completar automáticamente. No vuelvas a cobrar y contactá a soporte.");

        // Verificar primero el estado real del cobro contra el punto de cobro (servicio
        // o, en modo directo, la integración): si el cobro no quedó aprobado en Point
        // —por ejemplo el cobrador se fue sin confirmar, o el cobro sigue esperando en
        // el dispositivo— NO se registra ninguna venta.
        PointCheckoutState? estado;
        try
        {
            estado = await coordinator.ResumeAsync(fila.OperationId);
        }
        catch (Exception ex)
        {
            // Only the innermost exception's message is logged, which drops wrapper exceptions
            // from the coordinator call.
            AppLog.Advertencia("Ventas", "PointCompletarContexto",
                "No se pudo verificar el cobro Point con el servicio antes de completarlo.",
                resultado: "FALLA",
                extra: new Dictionary<string, string>
                {
                    ["OperationId"] = fila.OperationId,
                    ["Error"] = ex.GetBaseException().Message
                });
            return (false, "No se pudo verificar el cobro con Mercado Pago Point (revisá tu conexión). No se registró ninguna venta: reintentá cuando el servicio responda.");
        }

        // When the coordinator returned null, every state argument is null or false, so the
        // validator judges only the row's own amount and currency against an unknown state.
        var contextoError = ValidarReanudacionPoint(
            estado?.Phase.ToString(),
            estado?.Amount,
            estado?.Currency,
            estado?.ContextChanged == true,
            fila.Amount,
            fila.Currency);
        // True only for a Persisted phase with no context change, an equal amount, a currency
        // equal after trimming and ignoring case (null counts as empty), and a positive row
        // VentaId whose invariant text equals the state's VentaId. For example, row VentaId 42
        // requires the state VentaId to be "42".
        var pagoVerificado = estado is {
            Phase: PointCheckoutPhase.Persisted,
            ContextChanged: false,
            Amount: var amount,
            Currency: var moneda,
            VentaId: var ventaIdVerificada
        }
            && amount == fila.Amount
            && string.Equals((moneda ?? string.Empty).Trim(), (fila.Currency ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            && fila.VentaId is > 0
            && ventaIdVerificada == fila.VentaId!.Value.ToString(CultureInfo.InvariantCulture);
        // A validator error is ignored only when the coordinator already reports this exact sale
        // as persisted; any other objection aborts.
        if (contextoError != null && !pagoVerificado)
            return (false, contextoError);

        // This draft-hash check applies even when pagoVerificado is true. A null state, a state
        // that is not an attempt, or an empty row hash all fail it, and the comparison is ordinal
        // and case-sensitive.
        if (estado is not PointCheckoutAttempt intentoVerificado
            || string.IsNullOrWhiteSpace(fila.DraftHash)
            || !string.Equals(intentoVerificado.DraftHash, fila.DraftHash, StringComparison.Ordinal))
        {
            return (false, "El borrador local no coincide con el cobro verificado. No se registró ninguna venta; esta operación requiere revisión.");
        }

        // Una llamada previa pudo registrar la venta y perder la respuesta: en ese caso
        // solo se completa el asiento local pendiente y se reintenta la confirmación.
        long ventaIdExistente;
        try
        {
            // A positive VentaId on the row is trusted without a query. Otherwise remito
            // conversions are found by RemitoOrigenId and all other sales by OfflineSyncId equal
            // to the operation id; a null scalar becomes 0, meaning not found.
            ventaIdExistente = fila.VentaId ?? 0;
            if (ventaIdExistente <= 0)
            {
                if (borrador.EsConversionRemito && borrador.RemitoId is > 0)
                    ventaIdExistente = await database.ExecuteScalarAsync<long?>(
                        "SELECT Id FROM Ventas WHERE RemitoOrigenId = @RemitoId LIMIT 1",
                        new { RemitoId = borrador.RemitoId.Value }) ?? 0;
                else
                    ventaIdExistente = await database.ExecuteScalarAsync<long?>(
                        "SELECT Id FROM Ventas WHERE OfflineSyncId = @OperationId LIMIT 1",
                        new { OperationId = fila.OperationId }) ?? 0;
            }
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Ventas", "PointCompletar",
                "No se pudo verificar si la venta del cobro Point ya estaba registrada.",
                resultado: "FALLA",
                extra: new Dictionary<string, string>
                {
                    ["OperationId"] = fila.OperationId,
                    ["Error"] = ex.Message
                });
            return (false, "No se pudo verificar si la venta ya existe. El cobro queda pendiente de revisión; no vuelvas a cobrar.");
        }

        // In the already-registered path no fiscal work or insert happens; a failure to close the
        // stock operation is only logged, and the method still marks the sale persisted and
        // returns true.
        if (ventaIdExistente > 0)
        {
            try
            {
                if (validar != null)
                    await validar();
                if (validar != null)
                    await validar();
                await database.CompleteVentaStockOperationAsync(fila.OperationId, ventaIdExistente);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Ventas", "PointCompletarStock",
                    "No se pudo marcar como completada la operación de stock de un cobro Point recuperado.",
                    resultado: "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["OperationId"] = fila.OperationId,
                        ["Error"] = ex.Message
                    });
            }
            if (validar != null)
                await validar();
            await MarcarPointPersistidoSeguroAsync(fila.OperationId, ventaIdExistente, database, coordinator);
            return (true, "La venta ya estaba registrada: se asoció el cobro Point y se reintentó la confirmación al servicio.");
        }

        // Only two prefixes matter here; any other StatusDetail, including null, leaves both flags
        // false, so an invoice may be attempted below.
        var arcaOk = fila.StatusDetail?.StartsWith("ARCA|Ok|", StringComparison.OrdinalIgnoreCase) == true;
        var arcaIncierta = fila.StatusDetail?.StartsWith("ARCA|IniciadaSinConfirmar", StringComparison.OrdinalIgnoreCase) == true;
        long? caeFiscal = default;
        string? caeVtoFiscal = default;
        long? numeroFiscal = default;
        if (arcaOk)
        {
            // The expected shape is ARCA|Ok|cae|expiry|number. For "ARCA|Ok|123|-|7", the CAE is
            // 123, the expiry is null because "-" stands for absent, and the number is 7. A
            // non-numeric number part leaves numeroFiscal null but keeps arcaOk.
            var partes = fila.StatusDetail!.Split('|');
            if (partes.Length >= 5
                && long.TryParse(partes[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var caeParseado))
            {
                caeFiscal = caeParseado;
                caeVtoFiscal = string.IsNullOrWhiteSpace(partes[3]) || partes[3] == "-" ? null : partes[3];
                if (long.TryParse(partes[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var nroParseado))
                    numeroFiscal = nroParseado;
            }
            else
            {
                // Fewer than five parts or a non-numeric CAE demotes the row to unconfirmed, so
                // the invoice is treated as not yet emitted.
                arcaOk = false;
            }
        }

        AfipFacturaRequest? afipRequest = null;
        var requiereRevisionFiscal = false;
        var arcaSeguroIncierto = false;
        // An earlier attempt left as IniciadaSinConfirmar is never re-emitted here; it is only
        // flagged for review.
        if (borrador.EmitirFactura && !arcaOk)
        {
            afipRequest = ConstruirAfipRequestDesdeBorrador(borrador);
            if (arcaIncierta)
            {
                requiereRevisionFiscal = true;
            }
            else
            {
            try
            {
                if (validar != null)
                    await validar();
                // The marker is saved before calling the service, so a process that stops mid-call
                // leaves a row the next recovery will flag for review instead of emitting again.
                await database.UpdatePointCheckoutStateAsync(
                    fila.OperationId,
                    fila.Estado,
                    statusDetail: "ARCA|IniciadaSinConfirmar");
                // Servicio ARCA no disponible al dejar la venta pendiente: se intenta ahora
                // antes de confirmar a Point, para operar con el CAE real cuando sea posible.
                var timeoutSegundos = _cfgAfip.TimeoutSeconds > 0 ? _cfgAfip.TimeoutSeconds : 60;
                // The timeout uses the configured seconds when positive and 60 otherwise, so a
                // zero or negative setting cannot disable it.
                using var afipTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSegundos));
                var resultadoAfip = await _afipService.EmitirFacturaAsync(afipRequest, afipTimeout.Token);
                if (resultadoAfip?.Ok == true)
                {
                    arcaOk = true;
                    caeFiscal = resultadoAfip.Cae;
                    // The expiry is formatted as yyyyMMdd, the same text the parser above stores
                    // back into caeVtoFiscal.
                    caeVtoFiscal = resultadoAfip.VtoCae?.ToString("yyyyMMdd");
                    numeroFiscal = resultadoAfip.NumeroCbteGenerado;
                }
                else if (resultadoAfip?.NoEnviado == true)
                {
                    // Confirmado que no se envió: seguro se reintenta luego con el mismo ID.
                    arcaSeguroIncierto = true;
                }
                else
                {
                    // Any result that is neither Ok nor NoEnviado, including a null result, counts
                    // as uncertain.
                    requiereRevisionFiscal = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from validar, the marker write or the service all land here and are
                // treated as uncertain emission, never as a reason to abort the sale.
                requiereRevisionFiscal = true;
                AppLog.Advertencia("Ventas", "PointCompletarAfip",
                    "No se pudo confirmar la emisión de ARCA al completar un cobro Point; la venta se registrará y la factura quedará para revisión.",
                    resultado: "INCIERTO",
                    extra: new Dictionary<string, string>
                    {
                        ["OperationId"] = fila.OperationId,
                        ["Error"] = ex.GetBaseException().Message
                    });
            }
            }
        }

        // Si se resolvió ARCA en este reintento, se actualiza el detalle del cobro para
        // que una recuperación posterior no rehaga la consulta fiscal.
        var detalleActualizado = borrador.EmitirFactura
            ? (arcaOk ? $"ARCA|Ok|{caeFiscal?.ToString(CultureInfo.InvariantCulture) ?? "-"}|{caeVtoFiscal ?? "-"}|{numeroFiscal?.ToString(CultureInfo.InvariantCulture) ?? "-"}"
               : "ARCA|IniciadaSinConfirmar")
            : fila.StatusDetail;
        // For an emitting draft with CAE 123, no expiry and number 7, the new detail is
        // "ARCA|Ok|123|-|7", the same format parsed above. Drafts without an invoice keep the
        // original detail, so nothing is written. A write failure is only logged.
        if (borrador.EmitirFactura && !string.Equals(detalleActualizado, fila.StatusDetail ?? string.Empty, StringComparison.Ordinal))
        {
            try
            {
                if (validar != null)
                    await validar();
                await database.UpdatePointCheckoutStateAsync(
                    fila.OperationId,
                    fila.Estado,
                    statusDetail: detalleActualizado);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Ventas", "PointDetalleFiscal",
                    "No se pudo guardar el detalle fiscal del cobro Point.",
                    resultado: "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["OperationId"] = fila.OperationId,
                        ["Error"] = ex.Message
                    });
            }
        }

        // ── Registrar la venta local: Point confirmó el cobro APROBADO ──
        long ventaId = 0;
        // Only a duplicate NumeroInterno is retried: attempts 0 to 4 fetch a fresh number for the
        // draft's branch, and a sixth duplicate, like any other exception, leaves the method.
        for (int intento = 0; ; intento++)
        {
            try
            {
                if (validar != null)
                    await validar();
                // The stock scope exists only for cloud cart stock on non-remito sales and is
                // disposed at the end of each attempt. Items with a non-positive product or
                // quantity are dropped and quantities are summed per product; two lines of product
                // 5 with 1 and 2 give {5: AjustarAPeso(3)}.
                using var checkoutStockScope = CloudCartStockState.Supports(database) && !borrador.EsConversionRemito
                    ? new CartStockCheckoutScope(
                        fila.OperationId,
                        borrador.Items
                            .Where(i => i.ProductoId > 0 && i.Cantidad > 0)
                            .GroupBy(i => i.ProductoId)
                            .ToDictionary(g => g.Key, g => PesoHelper.AjustarAPeso(g.Sum(i => i.Cantidad))))
                    : null;
                // The fiscal tuple is passed only for a confirmed invoice; otherwise default
                // leaves all three values null.
                ventaId = await InsertarVentaPointDesdeBorradorAsync(
                    database,
                    fila.OperationId,
                    borrador,
                    borrador.EmitirFactura && arcaOk ? (caeFiscal, caeVtoFiscal, numeroFiscal) : default,
                    fila.DraftHashEconomico);
                break;
            }
            catch (Exception ex) when (DatabaseHelper.IsVentaNumeroInternoDuplicateException(ex) && intento < 5)
            {
                if (validar != null)
                    await validar();
                borrador.NumeroInterno = await database.GetNextNumeroInternoAsync(
                    sucursalId: borrador.SucursalId);
            }
        }

        // ARCA confirmó que la factura no se envió: se encola para reintentarla.
        if (arcaSeguroIncierto && afipRequest != null)
        {
            // This branch and the review branch below never both run, because NoEnviado is the
            // only path that sets arcaSeguroIncierto and it never sets the review flag.
            try
            {
                if (validar != null)
                    await validar();
                await database.EnqueueAfipRequestAsync(ventaId, afipRequest);
            }
            catch (Exception ex)
            {
                AppLog.Error("AFIP", "PointCompletarCola",
                    "No se pudo encolar para reintento la factura de un cobro Point completado.",
                    ex, "FALLA", entidadId: ventaId.ToString(CultureInfo.InvariantCulture));
            }
        }

        // ARCA pudo aceptar aunque respondiera sin certeza (timeout o error interno):
        // en ese caso se sigue el mismo criterio que el flujo principal y se conserva el
        // reintento marcado para revisión manual.
        if (requiereRevisionFiscal && afipRequest != null)
        {
            // The queued copy differs only in the review flag, set through a record
            // with-expression.
            try
            {
                if (validar != null)
                    await validar();
                await database.EnqueueAfipRequestAsync(
                    ventaId,
                    afipRequest with { RequiereRevisionAntesDeReemitir = true });
            }
            catch (Exception ex)
            {
                AppLog.Error("AFIP", "PointCompletarCola",
                    "No se pudo conservar para revisión la emisión incierta de un cobro Point completado.",
                    ex, "FALLA", entidadId: ventaId.ToString(CultureInfo.InvariantCulture));
            }
        }

        // Operación de stock local: se marca completada para que las reservas del
        // checkout ya no queden como "confirmación pendiente".
        try
        {
            // This runs even if queuing failed above; a failure here is only logged and does not
            // undo the sale.
            await database.CompleteVentaStockOperationAsync(fila.OperationId, ventaId);
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Ventas", "PointCompletarStock",
                "No se pudo marcar como completada la operación de stock de un cobro Point recuperado.",
                resultado: "FALLA",
                extra: new Dictionary<string, string>
                {
                    ["OperationId"] = fila.OperationId,
                    ["Error"] = ex.Message
                });
        }

        // Punto firme: el asiento de venta ya se registró. Confirma de inmediato el
        // cierre del cobro en el punto de cobro (contra el servicio o, en modo
        // directo, contra la integración) para que el dispositivo no siga
        // reintentando el cobro ya acreditado.
        if (validar != null)
            await validar();
        // The sale is marked persisted regardless of earlier queue or stock failures, once the
        // sale row exists.
        await MarcarPointPersistidoSeguroAsync(fila.OperationId, ventaId, database, coordinator);

        if (borrador.Receipt is not null)
        {
            try
            {
                // The receipt is built on the UI thread through the dispatcher. For a confirmed
                // invoice a missing expiry becomes an empty string; otherwise empty fiscal values
                // are passed.
                await Dispatcher.InvokeAsync(() => QueuePointReceiptFromDraft(
                    borrador,
                    ventaId,
                    borrador.EmitirFactura && arcaOk
                        ? (caeFiscal, caeVtoFiscal ?? string.Empty, numeroFiscal)
                        : (null, string.Empty, null)));
            }
            catch (Exception ex)
            {
                AppLog.Error("Ventas", "PointComprobante",
                    "La venta Point quedó registrada, pero no se pudo preparar el comprobante.",
                    ex, "GUARDADO_CON_ADVERTENCIA", entidadId: ventaId.ToString(CultureInfo.InvariantCulture));
                // A receipt failure still reports success, because the sale and the Point
                // confirmation are already stored.
                return (true, $"La venta quedó registrada (registro {ventaId}), pero no se pudo preparar el comprobante. Regeneralo desde Historial.{(requiereRevisionFiscal ? " El comprobante fiscal quedó pendiente para revisión manual en Informes → Historial." : string.Empty)}");
            }
        }
        // The review note is appended only when emission was uncertain, whether from an earlier
        // attempt or from this one.
        return (true, $"Se completó el registro de la venta (registro {ventaId}).{(requiereRevisionFiscal ? " El comprobante fiscal quedó pendiente para revisión manual en Informes → Historial." : string.Empty)}");
    }
}
