using System;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers;

/// <summary>
/// Wiring that replaces the Point charge of a sale with a QR charge.
/// </summary>
public static class MpQrPointSwitch
{
    /// <summary>
    /// "Cambiar a QR": when the coordinator reports the Point charge as rejected,
    /// canceled or expired, that state is written to the Point row first; only then
    /// its CLOSED disk draft is discarded and the QR row inserted, so the two rows
    /// never coexist. If either step fails, the exception tells the caller that no
    /// QR was generated.
    /// </summary>
    public static Func<CancellationToken, Task> ReplacePointRow(
        IDatabaseHelper database,
        PointCheckoutCoordinator coordinator,
        string operationId,
        PointCheckoutDbRow qrRow)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(qrRow);
        return async ct =>
        {
            // Persisting a final Point state first keeps the Point row's outcome recorded before
            // its draft is discarded.
            var statePoint = await coordinator.GetStateAsync(operationId, ct).ConfigureAwait(false);
            // Only a final unsuccessful phase is written here; other phases leave the Point row
            // untouched.
            if (statePoint is not null
                && statePoint.Phase is PointCheckoutPhase.Rejected
                    or PointCheckoutPhase.Canceled or PointCheckoutPhase.Expired)
            {
                // Blank ids and a zero sequence are stored as null rather than as empty values.
                await database.UpdatePointCheckoutStateAsync(
                    operationId,
                    statePoint.Phase.ToString(),
                    string.IsNullOrWhiteSpace(statePoint.OrderId) ? null : statePoint.OrderId,
                    string.IsNullOrWhiteSpace(statePoint.PaymentId) ? null : statePoint.PaymentId,
                    string.IsNullOrWhiteSpace(statePoint.StatusDetail) ? null : statePoint.StatusDetail,
                    statePoint.AttemptSequence > 0 ? statePoint.AttemptSequence : null,
                    statePoint.AckPending,
                    cancellationToken: ct,
                    paymentNumber: statePoint.PaymentNumber,
                    authorizationCode: statePoint.AuthorizationCode).ConfigureAwait(false);
            }

            // Insertion waits for the discard, so a failed discard never leaves a QR row next to a
            // live Point row.
            if (!await database.DiscardClosedPointChargeForQrAsync(operationId, ct).ConfigureAwait(false))
                throw new InvalidOperationException(
                    "No se pudo reemplazar el borrador del cobro con Point cerrado. No se generó el QR.");

            // A false result means the QR row was not stored, and the caller is told no QR was
            // generated.
            if (!await database.TryInsertPointCheckoutAsync(qrRow, ct).ConfigureAwait(false))
                throw new InvalidOperationException(
                    "No se pudo guardar el borrador del cobro con QR. No se generó el QR.");
        };
    }
}
