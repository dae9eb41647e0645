/*
 * Ties the database calls of one cart to the user, branch, scope, mode and role captured at
 * creation, and to at most one local mirror generation. Bind wraps an IDatabaseHelper in a
 * DispatchProxy; each call through it pushes its session into an AsyncLocal ambient, so
 * ObserveMirror, ObserveOnline and PreferMirror reached from that call see the session, which is
 * revalidated after the call or its task completes. The first mirror observation takes a
 * mirror-sensitive lease, held until the reference count reaches zero. The owner's Dispose drops
 * one reference, and AcquireRetention adds references so captured work keeps the session alive.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Services;

namespace sistemaStock.Helpers;

/// <summary>
/// Sesión de base de datos de un carrito: fija el contexto de usuario, sucursal y
/// modo, y el mirror local mientras dura la operación.
/// </summary>
internal sealed class CartDatabaseSession : IDisposable
{
    /// <summary>
    /// Holds the session published by the innermost Push on the current async flow; each Scope
    /// restores the value it replaced.
    /// </summary>
    private static readonly AsyncLocal<CartDatabaseSession?> ambient = new();
    /// <summary>
    /// Counts the sessions holding a mirror lease across all instances; it changes only through
    /// Interlocked and is read through Volatile.
    /// </summary>
    private static int activeMirrorSessions;
    private readonly CloudOfflineRuntimeService runtime;
    private IDatabaseHelper? mirrorGeneration;
    private IDisposable? mirrorLease;
    private bool ownerReleased;
    private bool disposed;
    private bool usedOnline;
    private long ownerReleasedTicks;
    private string? ownerReleasedBy;
    private int referencesAtRelease;
    /// <summary>
    /// When null, CanEndUnneededMirrorPinLocked is always false, so PreferMirror never ends the pin
    /// for this session.
    /// </summary>
    private readonly Func<bool>? holdsNoLocalState;
    internal static bool HasActiveMirrorSessions => Volatile.Read(ref activeMirrorSessions) > 0;

    private readonly object sync = new();
    /// <summary>
    /// Snapshot taken at construction; Validate compares each of its fields with the current
    /// values.
    /// </summary>
    private readonly UiReadContext identity = UiReadContext.Capture();
    /// <summary>
    /// Starts at 1 for the owner; each retention adds one, and the session is disposed when the
    /// count reaches 0.
    /// </summary>
    private int referenceCount = 1;
    private readonly long createdTicks = Environment.TickCount64;
    internal CartDatabaseSession(CloudOfflineRuntimeService runtime,
        Func<bool>? holdsNoLocalState = null) { this.runtime = runtime; this.holdsNoLocalState = holdsNoLocalState; }
    internal bool IsEnded { get { lock (sync) return disposed; } }

    internal static IDatabaseHelper Unwrap(IDatabaseHelper database)
        => database is CartDatabaseSession.BoundProxy proxy ? proxy.Database! : database;
    internal static IDatabaseHelper Bind(IDatabaseHelper database, Func<CartDatabaseSession?> session) {
        var helper = DispatchProxy.Create<IDatabaseHelper, BoundProxy>();
        var proxy = (BoundProxy)(object)helper;
        proxy.Database = Unwrap(database);
        proxy.Session = session;
        return helper;
    }

    /// <summary>Envuelve la base sin sesión de carrito.</summary>
    internal static IDatabaseHelper WithoutCart(IDatabaseHelper database) {
        ArgumentNullException.ThrowIfNull(database);
        // A NullDatabaseHelper is returned as is; any other database gets a proxy whose factory
        // always yields null, so its calls clear the ambient session instead of publishing one.
        return database is NullDatabaseHelper ? database : Bind(Unwrap(database), () => null);
    }

    internal static IDatabaseHelper Capture(IDatabaseHelper database) {
        if (database is not CartDatabaseSession.BoundProxy proxy) return database;
        // The factory is resolved now and frozen, so the new proxy keeps this session even if the
        // original factory later returns another one.
        var parent = proxy.Session!();
        return Bind(proxy.Database!, CaptureSession(parent));
    }
    private static Func<CartDatabaseSession?> CaptureSession(CartDatabaseSession? session) => () => session;

    internal static IDisposable Enter(IDatabaseHelper database) {
        var proxy = database as CartDatabaseSession.BoundProxy;
        // A proxy contributes its own session; for a plain database the current ambient session is
        // pushed again, which revalidates it.
        return Push(proxy is not null ? proxy.Session!() : ambient.Value);
    }

    /// <summary>Deja de publicar el ambient carrito en trabajo asincrono posterior.</summary>
    internal static IDisposable Suppress() => Push(null);
    private static IDisposable Push(CartDatabaseSession? session) {
        // Validate throws on a disposed or changed session, so no scope is opened for a stale one.
        session?.Validate();
        var previous = ambient.Value; ambient.Value = session; return new Scope(previous);
    }
    /// <summary>
    /// Indica si la sesión ambient debe seguir leyendo del mirror. Si ya hay conexión,
    /// el carrito no guarda estado local y nadie más retiene la sesión, suelta el pin
    /// del mirror y termina la sesión.
    /// </summary>
    internal static bool PreferMirror(CloudOfflineRuntimeService runtime) {
        var current = ambient.Value;
        // Only an ambient session of this same runtime counts; otherwise the mirror is not
        // preferred.
        if (current is null || current.runtime != runtime) return false;
        current.Validate();
        var shouldEndAfterChecks = false;
        lock (current.sync) {
            // Without a lease the session never read from the mirror, so there is no pin to keep.
            if (current.mirrorLease is null) return false;
            shouldEndAfterChecks = current.CanEndUnneededMirrorPinLocked();
        }
        // The mirror stays preferred unless the pin can end, the runtime is connected and the cart
        // reports no local state; that delegate runs outside the lock.
        if (!shouldEndAfterChecks || !current.runtime.IsConnected || !current.holdsNoLocalState!()) return true;
        lock (current.sync) {
            if (current.disposed) throw current.DisposedException();
            // Everything is rechecked under the lock, since another thread may have disposed,
            // released or retained the session after the first check.
            if (current.mirrorLease is null) return false;
            // Evaluación y liberación están juntas: el editor no puede convertirse en
            // local entre estas dos decisiones.
            if (current.CanEndUnneededMirrorPinLocked()) {
                current.EndMirrorPinLocked();
                // With a single reference, ending the pin drives the count to zero and disposes
                // the session, so the caller gets SessionDisposed instead of true.
                throw current.DisposedException();
            }
        }
        return true;
    }
    internal static bool IsPinnedToMirror(CloudOfflineRuntimeService runtime) {
        var current = ambient.Value;
        if (current is null || current.runtime != runtime) return false;
        lock (current.sync) return !current.disposed && current.mirrorLease is not null;
    }

    /// <summary>
    /// True only while the owner still holds the sole reference, so ending the pin cannot pull the
    /// session out from under a retention.
    /// </summary>
    private bool CanEndUnneededMirrorPinLocked() =>
        holdsNoLocalState is not null && !disposed && !ownerReleased && referenceCount == 1;
    private void EndMirrorPinLocked() {
        ownerReleased = true;
        ownerReleasedTicks = Environment.TickCount64;
        referencesAtRelease = referenceCount;
        // Recorded so a later SessionDisposed exception reports why the owner's reference went
        // away.
        ownerReleasedBy = "MirrorPinNoLongerNeeded";
        ReleaseReferenceLocked();
    }
    internal static void ObserveOnline(CloudOfflineRuntimeService runtime) {
        var current = ambient.Value;
        if (current is null || current.runtime != runtime) return;
        lock (current.sync) { current.Validate(); current.usedOnline = true; }
    }
    internal static bool NeedsMirrorIdentityCheck(CloudOfflineRuntimeService runtime) {
        var current = ambient.Value;
        if (current is null || current.runtime != runtime) return false;
        // True when online work was observed and no mirror generation has been recorded yet.
        lock (current.sync) return current.usedOnline && current.mirrorGeneration is null;
    }

    internal static void ObserveMirror(CloudOfflineRuntimeService runtime, IDatabaseHelper database) {
        var current = ambient.Value;
        if (current is null || current.runtime != runtime) return;
        lock (current.sync) {
            current.Validate();
            // A session is bound to the first mirror database instance it sees; a different
            // instance afterwards throws MirrorGenerationChanged.
            if (current.mirrorGeneration is not null
                && !ReferenceEquals(current.mirrorGeneration, database))
                throw new CartDatabaseSessionChangedException("MirrorGenerationChanged");
            current.mirrorGeneration = database;
            // The lease and the global count are taken once per session; later observations only
            // confirm the generation.
            if (current.mirrorLease is not null) return;
            current.mirrorLease = App.BeginMirrorSensitiveOperation("OrigenCarritoLocal");
            Interlocked.Increment(ref activeMirrorSessions);
        }
    }

    internal static (IDatabaseHelper Database, IDisposable Lease) Retain(IDatabaseHelper database) {
        if (database is not CartDatabaseSession.BoundProxy proxy)
            return (Capture(database), NoopRetention.Instance);
        var parent = proxy.Session!();
        // The session is frozen into the new proxy and, if present, gains a reference, so it
        // survives until both the owner and the returned lease are disposed.
        var captured = Bind(proxy.Database!, CaptureSession(parent));
        return parent is null
            ? (captured, NoopRetention.Instance) : (captured, parent.AcquireRetention());
    }

    private void Validate() {
        lock (sync) {
            if (disposed) throw DisposedException();
            // Checks run in order user, branch, scope, mode, role, and the first mismatch names
            // the reason. The user is compared by reference, so a different user object with equal
            // data counts as UserChanged.
            var reason = !ReferenceEquals(identity.User, App.CurrentUser) ? "UserChanged"
                : identity.Branch != SucursalContextHelper.GetCurrentSucursalId() ? "BranchChanged"
                : identity.Scoped != SucursalContextHelper.ShouldScopeOperationalDataBySucursal() ? "ScopeChanged"
                : identity.Mode != Properties.Settings.Default.AppMode ? "ModeChanged"
                : identity.Role != App.CurrentUser?.Role ? "RoleChanged" : null;
            if (reason is not null) throw new CartDatabaseSessionChangedException(reason);
        }
    }
    private CartDatabaseSessionChangedException DisposedException() {
        var exception = new CartDatabaseSessionChangedException("SessionDisposed");
        var now = Environment.TickCount64;
        // Ages are TickCount64 differences in milliseconds, stored in Data as invariant-culture
        // strings.
        exception.Data["CartSessionAgeMs"] = (now - createdTicks).ToString(CultureInfo.InvariantCulture);
        if (ownerReleasedBy is not null) {
            exception.Data["CartOwnerReleasedAgoMs"] = (now - ownerReleasedTicks).ToString(CultureInfo.InvariantCulture);
            exception.Data["CartOwnerReleasedBy"] = ownerReleasedBy;
            exception.Data["CartReferencesAtRelease"] = referencesAtRelease.ToString(CultureInfo.InvariantCulture);
        }
        return exception;
    }
    internal static string DescribeCaller(StackTrace trace) {
        // Builds a short caller label from the stack. A nested type whose name starts with '<'
        // maps to its declaring type, with the text between '<' and '>' as the method, so
        // "<SaveAsync>d__5" inside CartService becomes CartService.SaveAsync. Framework frames and
        // this class's own frames are dropped.
        var frames = trace.GetFrames().Select(static frame => frame.GetMethod())
            .Where(static method => method?.DeclaringType is not null)
            .Select(static method => {
                var type = method!.DeclaringType!; var name = method.Name;
                if (type.Name.StartsWith("<", StringComparison.Ordinal) && type.DeclaringType is not null) {
                    var end = type.Name.IndexOf('>'); name = end > 1 ? type.Name[1..end] : name; type = type.DeclaringType;
                }
                return (Type: type, Name: name);
            })
            .Where(frame => !IsFrameworkNamespace(frame.Type.Namespace)
                && frame.Type != typeof(CartDatabaseSession) && frame.Type.DeclaringType != typeof(CartDatabaseSession))
            .Select(static frame => $"{frame.Type.Name}.{frame.Name}")
            .Select(static text => new string(text.Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '_').ToArray()))
            .Where(static text => text.Length > 1)
            .Distinct()
            .Take(4)
            .ToArray();
        var value = string.Join("<", frames);
        // The label is cut to 160 characters, and becomes "Unknown" when no frame survives the
        // filters.
        return value.Length <= 160 ? value.Length == 0 ? "Unknown" : value : value[..160];
    }
    private static bool IsFrameworkNamespace(string? ns) => ns is null
        || ns.StartsWith("System", StringComparison.Ordinal)
        || ns.StartsWith("Microsoft", StringComparison.Ordinal)
        || ns.StartsWith("MS.", StringComparison.Ordinal)
        || ns.StartsWith("Xunit", StringComparison.Ordinal);
    internal IDisposable AcquireRetention() {
        // Validate runs before counting, so a disposed or changed session cannot gain a retention.
        lock (sync) { Validate(); referenceCount++; return new Retention(this); }
    }
    public void Dispose() {
        lock (sync) {
            // Only the first owner release drops the owner's reference; later calls, including
            // those after PreferMirror ended the pin, return at once.
            if (ownerReleased) return;
            ownerReleased = true;
            ownerReleasedTicks = Environment.TickCount64;
            referencesAtRelease = referenceCount;
            // Skipping one frame leaves out Dispose itself, so the label starts at the code that
            // disposed the owner.
            try { ownerReleasedBy = DescribeCaller(new StackTrace(1, false)); }
            catch { ownerReleasedBy = "Unknown"; }
            ReleaseReferenceLocked();
        }
    }
    private void ReleaseReferenceLocked() {
        // Once the count has reached zero, further releases change nothing.
        if (disposed) return;
        if (--referenceCount > 0) return;
        disposed = true;
        if (mirrorLease is null) return;
        // The mirror lease and the global count are released once, when the last reference goes.
        mirrorLease.Dispose(); mirrorLease = null; Interlocked.Decrement(ref activeMirrorSessions);
    }

    public class BoundProxy : DispatchProxy
    {
        internal IDatabaseHelper? Database;
        internal Func<CartDatabaseSession?>? Session;
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) {
            // The factory runs on every call, so a proxy built with a live factory follows
            // whatever session it yields at that moment.
            var session = Session!();
            // Rejects the call when the wrapped database now belongs to a different runtime than
            // the session.
            if (session is not null
                && !ReferenceEquals(session.runtime, CloudOfflineHybridDatabaseHelper.GetRuntime(Database!)))
                throw new CartDatabaseSessionChangedException("RuntimeChanged");
            // The scope closes when Invoke returns, which for async methods is before the task
            // completes; the AsyncLocal value already flowed into that task, and the completion
            // checks below revalidate afterwards.
            using var scope = CartDatabaseSession.Push(session);
            try {
                var result = targetMethod!.Invoke(Database, args);
                if (result is Task task) {
                    // Wrapping the task makes a session change during the await fault the returned
                    // task instead of passing unnoticed.
                    if (targetMethod.ReturnType == typeof(Task)) return CheckCompletionAsync(task, session);
                    if (targetMethod.ReturnType.IsGenericType
                        && targetMethod.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
                        return typeof(BoundProxy).GetMethod(nameof(CheckResultAsync), BindingFlags.NonPublic | BindingFlags.Static)!
                            .MakeGenericMethod(targetMethod.ReturnType.GenericTypeArguments[0])
                            .Invoke(null, [result, session])!;
                }
                // Synchronous results are validated right after the call returns.
                session?.Validate();
                return result;
            } catch (TargetInvocationException exception) when (exception.InnerException is not null) {
                // Rethrows the inner exception with its original stack, so callers see the
                // database's exception rather than TargetInvocationException.
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }
        private static async Task CheckCompletionAsync(Task task, CartDatabaseSession? session) {
            await task.ConfigureAwait(false);
            session?.Validate();
        }
        private static async Task<T> CheckResultAsync<T>(Task<T> task, CartDatabaseSession? session) {
            var result = await task.ConfigureAwait(false); session?.Validate(); return result;
        }
    }
    private sealed class Scope(CartDatabaseSession? previous) : IDisposable
    { public void Dispose() => ambient.Value = previous; }
    private sealed class Retention(CartDatabaseSession session) : IDisposable
    {
        private CartDatabaseSession? session = session;

        public void Dispose() {
            // The Exchange lets each retention release at most one reference, even if it is
            // disposed twice or concurrently.
            var value = Interlocked.Exchange(ref session, null); if (value is null) return;
            lock (value.sync) value.ReleaseReferenceLocked();
        }
    }

    private sealed class NoopRetention : IDisposable
    { internal static readonly NoopRetention Instance = new(); public void Dispose() { } }
}

internal sealed class CartDatabaseSessionChangedException : InvalidOperationException
{
    internal string Reason {
        get;
    }
    internal CartDatabaseSessionChangedException(string reason = "Unknown")
        : base("Cambió la sesión o se renovó la copia local de este carrito. " +
            "No se operó sobre otro producto. Cerrá el selector y revisá el carrito antes de continuar.")
        {
            Reason = reason;
            // The reason is copied into Data, so it can be read there as well as through Reason.
            Data["CartSessionReason"] = reason;
        }
}

internal sealed class CartMirrorIdentityConflictException : InvalidOperationException
{
    internal CartMirrorIdentityConflictException()
        : base("Este carrito usa identificadores de nube que no coinciden con la copia local. " +
            "Se conservó sin modificar otros productos. Esperá a que se restablezca la conexión para continuar con este carrito.") { }
}
