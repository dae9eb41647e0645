/*
 * Completes a PagoACuenta charge after a QR checkout. It reloads the local draft and row, re-reads
 * the operation through the coordinator, and checks the phase, amount, link id and draft hash
 * before writing anything. It then registers the account movement and records the persisted phase.
 * Every failure up to registration returns false with a message and writes nothing. After
 * registration, failures while updating state are only logged and the result is still success.
 */
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Ventanas;

namespace sistemaStock.Helpers;

/// <summary>
/// Completes a resumed PagoACuenta after Mercado Pago has confirmed the payment.
/// The local draft is checked against the verified payment, the account movement is
/// registered at most once per OperationId, and the local checkout state is updated.
/// The whole sequence runs inside <see cref="PointFinancialOperationGate.RunAsync"/>
/// so that two paths cannot register the same operation at the same time.
/// </summary>
public static class MpQrPagoCuentaCompletion
{
    /// <summary>
    /// Entry point: serializes the completion per OperationId.
    /// </summary>
    public static Task<(bool Success, string Message)> CompleteAsync(
        IDatabaseHelper database,
        PointCheckoutCoordinator? coordinator,
        string operationId)
        => PointFinancialOperationGate.RunAsync(operationId, () => CompleteCoreAsync(database, coordinator, operationId));

    /// <summary>
    /// Steps run in a fixed order: local row, draft, remote verification, hash match, registration,
    /// state update. Every early return comes before any movement is written.
    /// </summary>
    private static async Task<(bool Success, string Message)> CompleteCoreAsync(
        IDatabaseHelper database,
        PointCheckoutCoordinator? coordinator,
        string operationId)
    {
        var localRow = await database.GetPointCheckoutAsync(operationId).ConfigureAwait(false);
        // Without the local row there is no stored amount, currency or draft hash to compare the
        // verified payment against.
        if (localRow == null)
            return (false, "No se encontró el borrador local del pago a cuenta. No vuelvas a cobrar: revisá Operaciones de Mercado Pago.");

        var draft = MpQrPagoCuentaDraft.Deserialize(localRow.SaleDraftJson);
        if (draft == null)
            return (false, "No se pudo leer el borrador del pago a cuenta. No vuelvas a cobrar y contactá a soporte.");

        PointCheckoutState? observed;
        try
        {
            // Any exception from resuming is logged and turned into a failure result before
            // anything is registered.
            observed = await coordinator!.ResumeAsync(operationId).ConfigureAwait(false);
        }
        catch (Exception exState)
        {
            AppLog.Advertencia("MercadoPagoQr", "PagoCuentaVerificar", "No se pudo verificar el cobro del pago a cuenta con Mercado Pago.", "FALLA",
                extra: new Dictionary<string, string> { ["OperationId"] = operationId, ["Error"] = exState.GetBaseException().Message });
            return (false, "No se pudo verificar el cobro con Mercado Pago (revisá tu conexión). No se registró ningún pago: reintentá cuando el servicio responda.");
        }

        // Verification needs the Persisted phase, an unchanged context, an amount exactly equal to
        // the local row's, and a VentaId equal to LinkId; for operation "42" that is "cc-42".
        var verified = observed is { Phase: PointCheckoutPhase.Persisted, ContextChanged: false }
                     && observed.Amount == localRow.Amount
                     && string.Equals(observed.VentaId, LinkId(operationId), StringComparison.Ordinal);

        var validation = Ventas.ValidarReanudacionPoint(observed?.Phase.ToString(), observed?.Amount, observed?.Currency,
            observed?.ContextChanged ?? false, localRow.Amount, localRow.Currency);
        // A validation message blocks completion only when the stricter verified check also fails;
        // a verified observation overrides it.
        if (validation != null && !verified)
            return (false, validation);

        // The pattern match also rejects a null observation. A blank local hash is refused too, so
        // an empty hash can never match.
        if (observed is not PointCheckoutAttempt wire || string.IsNullOrWhiteSpace(localRow.DraftHash)
            || !string.Equals(wire.DraftHash, localRow.DraftHash, StringComparison.Ordinal))
        {
            return (false, "El borrador local no coincide con el cobro verificado. No se registró ningún pago; esta operación requiere revisión.");
        }

        // The observed payment number wins; the locally stored one is the fallback.
        var paymentNumber = observed.PaymentNumber ?? localRow.PaymentNumber;
        // The currency code depends on the region: "UYU" for Uruguay, otherwise "PES".
        var movimiento = MpQrCheckoutRules.BuildPagoCuentaMovimiento(draft, operationId, paymentNumber,
            BusinessRegion.IsUruguay ? "UYU" : "PES");
        // The existence check by idempotency key and the actual registration are passed as
        // callbacks; AlreadyRegistered distinguishes a repeat call from a new movement.
        var registration = await MpQrCheckoutRules.RegisterPagoCuentaOnceAsync(
            operationId, key => database.ExisteMovimientoConIdempotencyKeyAsync(key), () => database.RegistrarMovimientoCuentaCorrienteAsync(movimiento))
            .ConfigureAwait(false);

        try
        {
            // The row is first marked Persisted with a pending acknowledgement, so if the
            // coordinator call below fails, the pending state stays recorded locally.
            await database.UpdatePointCheckoutStateAsync(operationId, PointCheckoutPhase.Persisted.ToString(),
                ackPending: true, paymentNumber: paymentNumber).ConfigureAwait(false);
            var transition = await coordinator.MarkPersistedAsync(operationId, LinkId(operationId), null).ConfigureAwait(false);
            // The phase and AckPending returned by the coordinator then overwrite the local state.
            await database.UpdatePointCheckoutStateAsync(operationId, transition.Phase.ToString(),
                ackPending: transition.AckPending).ConfigureAwait(false);
        }
        catch (Exception exAck)
        {
            // The result stays successful here because the movement is already registered; only
            // the acknowledgement to Mercado Pago is left to retry.
            AppLog.Advertencia("MercadoPagoQr", "PagoCuentaAck", "El pago a cuenta quedó registrado; la confirmación a Mercado Pago se reintentará.", "REINTENTO",
                extra: new Dictionary<string, string> { ["OperationId"] = operationId, ["Error"] = exAck.GetBaseException().Message });
        }

        // On a repeat call the message reports the existing registration; otherwise it shows the
        // draft amount formatted through FormatAmount.
        return (true, registration.AlreadyRegistered
            ? "El pago a cuenta ya estaba registrado."
            : $"Se registró el pago a cuenta de {MpQrCheckoutRules.FormatAmount(draft.ImportePesos)}.");
    }

    /// <summary>
    /// Verification and MarkPersistedAsync both use this id, so changing the prefix affects both
    /// together.
    /// </summary>
    internal static string LinkId(string operationId) => $"cc-{operationId}";
}
