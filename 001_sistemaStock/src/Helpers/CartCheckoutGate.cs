/*
 * Tracks cart edits and checkout as leases. Any number of mutation leases may be held together,
 * but a checkout lease is granted only when no lease is held, and no mutation starts while
 * checkout is active. Each Try method returns null when refused. Disposing a lease releases it
 * once, raises Changed when a checkout ends, and raises BecameIdle when no lease remains.
 */
using System;
using System.Threading;

namespace sistemaStock.Helpers;

/// <summary>
/// Coordina las mutaciones del carrito con el cobro: varias mutaciones pueden
/// convivir, pero el cobro es exclusivo.
/// </summary>
internal sealed class CartCheckoutGate
{
    private readonly object sync = new();
    private int mutations;
    private bool checkout;

    internal event Action? Changed;
    internal event Action? BecameIdle;
    internal event Action? StartingOperation;

    internal bool IsBusy { get { lock (sync) return checkout || mutations != 0; } }
    internal bool IsCheckoutActive { get { lock (sync) return checkout; } }

    internal IDisposable? TryBeginMutation() {
        lock (sync) {
            if (checkout) return null;
            // StartingOperation fires only on the move from idle to busy, still inside the lock,
            // so a second concurrent mutation does not raise it.
            if (mutations == 0) StartingOperation?.Invoke();
            mutations++;
            return new Lease(this, false);
        }
    }

    internal IDisposable? TryBeginCheckout() {
        lock (sync) {
            if (checkout || mutations != 0) return null;
            StartingOperation?.Invoke();
            checkout = true;
        }
        NotifyChanged();
        return new Lease(this, true);
    }

    private void NotifyChanged() {
        if (Changed is null) return;
        foreach (Action handler in Changed.GetInvocationList()) {
            // Un suscriptor que falla no corta la notificación a los demás.
            try { handler(); }
            catch (Exception) { }
        }
    }

    private sealed class Lease(CartCheckoutGate owner, bool isCheckout) : IDisposable
    {
        private CartCheckoutGate? owner = owner;
        private readonly bool isCheckout = isCheckout;

        public void Dispose() {
            // The Exchange makes Dispose idempotent: a second call finds owner null and releases
            // nothing.
            var gate = Interlocked.Exchange(ref owner, null); if (gate is null) return;
            lock (gate.sync) {
                if (isCheckout) gate.checkout = false;
                else gate.mutations--;
            }
            if (isCheckout) gate.NotifyChanged();
            if (!gate.IsBusy) gate.BecameIdle?.Invoke();
        }
    }
}
