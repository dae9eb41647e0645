/*
 * Holds what a QR payment window needs: an amount, two flags and three async callbacks for
 * polling, cancelling and regenerating a charge. ForCoordinator builds them on a checkout
 * coordinator. Each callback drives the coordinator for one operation id, awaits the mirror
 * delegate with the resulting state, and then turns that state plus any observed order into a
 * snapshot.
 */
using System;
using System.Threading.Tasks;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public sealed record MpQrCobroCancelResult(MpQrCobroSnapshot Snapshot, QrCancelFeedback Feedback);

    public sealed class MpQrCobroWindowOptions
    {
        public static MpQrCobroWindowOptions ForCoordinator(
            Services.PointCheckoutCoordinator coordinator,
            Models.PointCheckoutRequest request,
            System.Func<Models.PointCheckoutState, Task> mirror,
            bool allowBackground)
        {
            var operationId = request.OperationId;
            MpQrCobroSnapshot Observe(Models.PointCheckoutState state)
            {
                // The TryGet result is discarded, so From receives whatever order value comes out,
                // whether or not one was observed.
                _ = coordinator.TryGetObservedOrder(operationId, out var order);
                return MpQrCobroSnapshot.From(state, order);
            }

            return new MpQrCobroWindowOptions
            {
                Amount = request.Amount,
                AllowBackground = allowBackground,
                Poll = async () =>
                {
                    var state = await coordinator.ResumeAsync(operationId);
                    await mirror(state);
                    return Observe(state);
                },
                Cancel = async () =>
                {
                    var state = await coordinator.RequestCancelAsync(operationId);
                    await mirror(state);
                    return new MpQrCobroCancelResult(
                        Observe(state),
                        MpQrCheckoutRules.MapCancelResult(state));
                },
                Regenerate = async () =>
                {
                    // This restarts with the original request, so the operation id stays the same.
                    var state = await coordinator.StartAsync(request);
                    await mirror(state);
                    return Observe(state);
                }
            };
        }

        public decimal Amount { get; init; }
        /// <summary>
        /// This default reads the local configuration each time an instance is created without
        /// setting it.
        /// </summary>
        public bool PreferPrinted { get; init; } = MpQrLocalConfig.Load().UsarQrImpreso;
        public bool AllowBackground { get; init; } = true;

        /// <summary>
        /// The callbacks default to null and must be set in the initializer; ForCoordinator sets
        /// all three.
        /// </summary>
        public Func<Task<MpQrCobroSnapshot>> Poll { get; init; } = null!;

        public Func<Task<MpQrCobroCancelResult>> Cancel { get; init; } = null!;

        public Func<Task<MpQrCobroSnapshot>> Regenerate { get; init; } = null!;
    }
}
