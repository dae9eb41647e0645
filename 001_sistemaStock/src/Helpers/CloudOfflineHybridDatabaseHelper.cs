/*
 * Wraps an IDatabaseHelper in a runtime proxy that sends each call either to the online database
 * or to a local mirror, as decided by the CloudOfflineRuntimeService. Invoke intercepts every
 * interface call. When the runtime is enabled and either disconnected or preferring the mirror,
 * family saves and invoice-line batches are split into single-product saves that re-enter the
 * proxy. Every other call gets an invocation plan and runs through ExecuteWithPlan, which wraps
 * returned tasks for three jobs: falling back to the mirror on online failures, syncing mirror
 * stock after online writes, and reporting offline post-commands. Calls blocked by a resync pause
 * are retried on a fixed timer, and warning logs share a static, time-based cooldown.
 */
using sistemaStock.Models;
using sistemaStock.Services;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers
{
    public static class CloudOfflineHybridDatabaseHelper
    {
        /// <summary>
        /// Returns the proxy typed as IDatabaseHelper with its runtime already attached, so callers
        /// never see an uninitialized instance.
        /// </summary>
        public static IDatabaseHelper Create(CloudOfflineRuntimeService runtimeService)
        {
            if (runtimeService == null)
                throw new ArgumentNullException(nameof(runtimeService));

            // DispatchProxy.Create builds a runtime type that implements IDatabaseHelper and
            // derives from the proxy class; the cast through object is needed because the
            // interface and the class are unrelated at compile time.
            var proxy = DispatchProxy.Create<IDatabaseHelper, CloudOfflineHybridDatabaseHelperProxy>();
            ((CloudOfflineHybridDatabaseHelperProxy)(object)proxy).Initialize(runtimeService);
            return proxy;
        }

        /// <summary>
        /// Unwraps any session wrapper first; returns null when the helper is not this proxy, so
        /// callers can tell hybrid helpers apart from plain ones.
        /// </summary>
        internal static CloudOfflineRuntimeService? GetRuntime(IDatabaseHelper db)
            => (CartDatabaseSession.Unwrap(db) as CloudOfflineHybridDatabaseHelperProxy)?.Runtime;

        /// <summary>
        /// Every IDatabaseHelper member called on the proxy arrives in Invoke as a MethodInfo plus
        /// its argument array, and is forwarded by reflection to OnlineDb or MirrorDb.
        /// </summary>
        public class CloudOfflineHybridDatabaseHelperProxy : DispatchProxy
        {
            private CloudOfflineRuntimeService? _runtimeService;
            /// <summary>
            /// With the delay below, a resync wait lasts at most 12 × 400 = 4800 ms before the call
            /// gives up.
            /// </summary>
            private const int ResyncMaxRetries = 12;
            private const int ResyncRetryDelayMs = 400;

            internal CloudOfflineRuntimeService? Runtime => _runtimeService;

            /// <summary>
            /// Static, so the cooldown is shared by every proxy instance in the process; keys are
            /// built by ShouldLogFallbackIncident.
            /// </summary>
            private static readonly ConcurrentDictionary<string, DateTime> _fallbackLogCooldown =
                new(StringComparer.Ordinal);
            private static readonly TimeSpan FallbackLogCooldown = TimeSpan.FromSeconds(45);

            public void Initialize(CloudOfflineRuntimeService runtimeService)
            {
                _runtimeService = runtimeService ?? throw new ArgumentNullException(nameof(runtimeService));
            }

            /// <summary>
            /// Checks run in a fixed order: the runtime must be set, then the two split-save
            /// interceptions, then the runtime's plan decides whether the call may run and where.
            /// </summary>
            protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            {
                if (_runtimeService == null)
                    throw new InvalidOperationException("El runtime offline cloud no fue inicializado.");

                if (targetMethod == null)
                    throw new ArgumentNullException(nameof(targetMethod));

                // A family save is turned into separate parent and child saves only when the
                // runtime is enabled and the call would not go straight online; the second
                // argument is used as the cancellation token when it is one.
                if (_runtimeService.Enabled
                    && targetMethod.Name == nameof(IDatabaseHelper.SaveProductoFamiliaAsync)
                    && args != null
                    && args.Length > 0
                    && args[0] is ProductoFamiliaSaveRequest familyRequest
                    && (!_runtimeService.IsConnected || CartDatabaseSession.PreferMirror(_runtimeService)))
                {
                    var ct = args.Length > 1 && args[1] is CancellationToken rqCt ? rqCt : CancellationToken.None;
                    // The returned task replaces the target's own result; each inner save goes
                    // back through this proxy and gets its own plan.
                    return SaveFamilyAsIndividualProductsAsync(familyRequest, ct);
                }

                // Same split for a batch of invoice lines: the batch becomes one
                // SaveProductoConStockAsync call per line, each routed on its own.
                if (_runtimeService.Enabled
                    && targetMethod.Name == nameof(IDatabaseHelper.SaveProductosConStockAsync)
                    && args != null
                    && args.Length > 0
                    && args[0] is IReadOnlyList<ProductoConStockLinea> batchLines
                    && (!_runtimeService.IsConnected || CartDatabaseSession.PreferMirror(_runtimeService)))
                {
                    var ct = args.Length > 1 && args[1] is CancellationToken batchCt ? batchCt : CancellationToken.None;
                    return SaveInvoiceLinesIndividuallyAsync(batchLines, ct);
                }

                // The plan carries the routing decision (Allowed, UseLocal, PostCommandKind) and,
                // when blocked, the reason flags and message used below.
                var plan = _runtimeService.ResolveInvocation(targetMethod.Name, args);
                if (!plan.Allowed)
                {
                    // A resync pause on a task-returning method does not fail right away: the
                    // caller gets a task that waits for the pause to end. Methods that do not
                    // return Task or Task<T> fall through and throw.
                    if (plan.RetryableResyncPause && TryGetTaskReturnKind(targetMethod, out var isGeneric, out var resultType))
                        return BuildResyncRetry(targetMethod, args, isGeneric, resultType);

                    LogRouteBlocked(targetMethod.Name, plan.ErrorMessage);
                    // Exception type follows the flag precedence: resync pause, then write denied,
                    // then offline unavailable, then a generic InvalidOperationException; the
                    // Spanish text is used only when the plan gives no message.
                    if (plan.RetryableResyncPause)
                        throw new CloudResyncInProgressException(plan.ErrorMessage ?? "PRIRATO Nube está resincronizando pendientes. Reintentá en unos segundos.");
                    if (plan.WriteDenied)
                        throw new CloudOfflineWriteDeniedException(plan.ErrorMessage ?? "Esta PC no puede escribir sin conexión en esta sucursal.");
                    if (plan.OfflineUnavailable)
                        throw new CloudOfflineOperationUnavailableException(plan.ErrorMessage ?? "Esta operación necesita conexión con PRIRATO Nube.");
                    throw new InvalidOperationException(plan.ErrorMessage ?? "La operación no está disponible en el estado actual de nube/offline.");
                }

                return ExecuteWithPlan(targetMethod, args, plan);
            }

            /// <summary>
            /// Runs an already allowed plan. It is also re-entered from the resync retry path, so
            /// it must not assume it is called from Invoke.
            /// </summary>
            private object? ExecuteWithPlan(MethodInfo targetMethod, object?[]? args, CloudOfflineInvocationPlan plan)
            {
                // Local plans need a ready mirror and fail right away without one; online plans
                // use OnlineDb.
                var target = plan.UseLocal
                    ? _runtimeService!.MirrorDb ?? throw new InvalidOperationException("La copia local cloud no está lista.")
                    : _runtimeService!.OnlineDb;

                // Only online calls are reported to the document-origin and cart-session trackers.
                if (!plan.UseLocal)
                {
                    DocumentOriginScope.Observe(target);
                    CartDatabaseSession.ObserveOnline(_runtimeService);
                }

                // Runs before the call so the target, any mirror stock sync and any offline
                // fallback all read the same materialized copy stored back into args.
                SnapshotBatchStockChanges(targetMethod.Name, args);

                object? result;
                try
                {
                    // Both scopes are only opened for local plans and are disposed when this block
                    // ends, right after the target's synchronous part returns (for async methods,
                    // before the returned task completes). A null scope is allowed by using.
                    using var saleScope = plan.UseLocal
                        ? BeginSaleOutboxScope(plan.PostCommandKind, args)
                        : null;
                    using var productEditScope = plan.UseLocal
                        ? BeginProductEditScope(plan.PostCommandKind, args)
                        : null;
                    // Exceptions thrown synchronously by the target arrive wrapped in
                    // TargetInvocationException by reflection.
                    result = targetMethod.Invoke(target, args);
                }
                catch (TargetInvocationException tie) when (tie.InnerException != null)
                {
                    // A synchronous online failure falls back to the mirror only if the error
                    // qualifies and the runtime can also supply a fallback plan for this method;
                    // otherwise the inner exception is rethrown unwrapped.
                    if (!plan.UseLocal
                        && ShouldUseFallbackAfterOnlineException(targetMethod, args, tie.InnerException, out var markConnectionLost)
                        && _runtimeService.TryResolveConnectivityFallbackPlan(targetMethod.Name, args, out var fallbackPlan))
                    {
                        if (markConnectionLost)
                            _runtimeService.MarkConnectionLostFromInvocationFailure();

                        LogOnlineFallback(targetMethod.Name, tie.InnerException, markConnectionLost);
                        return InvokeFallback(targetMethod, args, fallbackPlan);
                    }

                    throw tie.InnerException;
                }

                // Checked before the stock-mutation wrapper, so an online task with a fallback
                // plan gets the fallback wrapper, which also syncs mirror stock on success.
                if (!plan.UseLocal && result is Task onlineTask
                    && _runtimeService.TryResolveConnectivityFallbackPlan(targetMethod.Name, args, out var fallbackPlanForOnline))
                {
                    if (targetMethod.ReturnType == typeof(Task))
                        return WrapOnlineTaskWithFallbackAsync(onlineTask, targetMethod, args, fallbackPlanForOnline);

                    if (targetMethod.ReturnType.IsGenericType
                        && targetMethod.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
                    {
                        // Task<T> wrappers are generic, so T is read from the return type at
                        // runtime and the wrapper is closed with MakeGenericMethod before invoking
                        // it.
                        var resultTypeFB = targetMethod.ReturnType.GetGenericArguments()[0];
                        var methodFB = typeof(CloudOfflineHybridDatabaseHelperProxy)
                            .GetMethod(nameof(WrapOnlineTaskGenericWithFallbackAsync), BindingFlags.Instance | BindingFlags.NonPublic)!
                            .MakeGenericMethod(resultTypeFB);
                        return methodFB.Invoke(
                            this,
                            new object?[] { result, targetMethod, args, fallbackPlanForOnline });
                    }
                }

                // Online stock changes with no fallback plan still need the mirror's stock updated
                // after the online task succeeds.
                if (!plan.UseLocal && result is Task onlineStockTask && IsStockMutation(targetMethod.Name))
                {
                    if (targetMethod.ReturnType == typeof(Task))
                        return WrapOnlineStockTaskAsync(onlineStockTask, targetMethod.Name, args);

                    if (targetMethod.ReturnType.IsGenericType
                        && targetMethod.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
                    {
                        var resultType = targetMethod.ReturnType.GetGenericArguments()[0];
                        var method = typeof(CloudOfflineHybridDatabaseHelperProxy)
                            .GetMethod(nameof(WrapOnlineStockTaskGenericAsync), BindingFlags.Instance | BindingFlags.NonPublic)!
                            .MakeGenericMethod(resultType);
                        return method.Invoke(this, new object?[] { result, targetMethod.Name, args });
                    }
                }

                // From here on only local calls with a post-command remain; everything else
                // returns the target's result unchanged.
                if (!plan.UseLocal || plan.PostCommandKind == CloudOfflineCommandKind.None)
                    return result;

                // A plain Task gets the post-command after it completes; Task<T> is handled below
                // so its result can be passed on.
                if (result is Task task && targetMethod.ReturnType == typeof(Task))
                    return WrapTaskAsync(task, targetMethod.Name, args, plan.PostCommandKind);

                if (result != null && targetMethod.ReturnType.IsGenericType
                    && targetMethod.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
                {
                    var resultType = targetMethod.ReturnType.GetGenericArguments()[0];
                    var method = typeof(CloudOfflineHybridDatabaseHelperProxy)
                        .GetMethod(nameof(WrapTaskGenericAsync), BindingFlags.Instance | BindingFlags.NonPublic)!
                        .MakeGenericMethod(resultType);
                    return method.Invoke(this, new object?[] { result, targetMethod.Name, args, plan.PostCommandKind });
                }

                return result;
            }

            /// <summary>
            /// Saves lines one by one in input order and returns their ids in the same order; for
            /// example three lines make three SaveProductoConStockAsync calls and a three-item
            /// list. A failure stops the loop and the lines already saved stay saved.
            /// </summary>
            private async Task<IReadOnlyList<int>> SaveInvoiceLinesIndividuallyAsync(IReadOnlyList<ProductoConStockLinea> lines, CancellationToken cancellationToken)
            {
                // Casting the proxy to the interface makes each call go through Invoke again, so
                // every single save is routed and post-processed like a normal call.
                var db = (IDatabaseHelper)(object)this;
                var ids = new List<int>(lines.Count);
                foreach (var linea in lines)
                    ids.Add(await db.SaveProductoConStockAsync(linea.Producto, linea.CantidadAgregar, linea.EsEdicion, cancellationToken));
                return ids;
            }

            /// <summary>
            /// Order matters: deletions first, then the parent, then the children, because each
            /// child's PadreID is set from the id the parent save returns.
            /// </summary>
            private async Task<ProductoFamiliaSaveResult> SaveFamilyAsIndividualProductsAsync(ProductoFamiliaSaveRequest request, CancellationToken cancellationToken)
            {
                var db = (IDatabaseHelper)(object)this;

                if (request.IdsEliminar.Count > 0)
                {
                    // Only ids that belong to this parent are checked against open carts, so ids
                    // from other families in IdsEliminar are not checked; the DELETE uses the same
                    // parent filter.
                    var toDelete = await db.QueryAsync<int>(
                        "SELECT Id FROM Productos WHERE Id IN @Ids AND PadreID = @PadreId",
                        new { Ids = request.IdsEliminar.ToList(), PadreId = request.Padre.Id }, cancellationToken);
                    await DatabaseHelper.EnsureProductsNotInOpenCartsAsync(db, toDelete, cancellationToken);
                    await db.ExecuteAsync(
                        "DELETE FROM Productos WHERE Id IN @Ids AND PadreID = @PadreId",
                        new { Ids = request.IdsEliminar.ToList(), PadreId = request.Padre.Id });
                }

                int padreId;
                // The parent save runs inside FamilyParentScope, and the scope is closed before
                // any child is saved.
                using (FamilyParentScope.Begin(request.Padre))
                {
                    padreId = await db.SaveProductoAsync(request.Padre, request.PadreEsEdicion, cancellationToken);
                }
                var hijosIds = new List<int>(request.Hijos.Count);

                foreach (var h in request.Hijos)
                {
                    h.Producto.PadreID = padreId;
                    int hijoId;
                    // An edited child with a stock change is saved with its delta, for example
                    // StockDelta -2 becomes SaveProductoConStockAsync(product, -2, true); new
                    // children and edits with no delta use the plain save.
                    if (h.EsEdicion && h.StockDelta != 0)
                    {
                        hijoId = await db.SaveProductoConStockAsync(h.Producto, h.StockDelta, true, cancellationToken);
                    }
                    else
                    {
                        hijoId = await db.SaveProductoAsync(h.Producto, h.EsEdicion, cancellationToken);
                    }
                    hijosIds.Add(hijoId);
                }

                return new ProductoFamiliaSaveResult(padreId, hijosIds);
            }

            /// <summary>
            /// The runtime decides whether this command needs a sale outbox entry; no entry means
            /// no scope.
            /// </summary>
            private IDisposable? BeginSaleOutboxScope(CloudOfflineCommandKind commandKind, object?[]? args)
            {
                var entry = _runtimeService!.CreateSaleOutboxEntry(commandKind, args);
                return entry != null ? CloudOfflineSaleOutboxScope.Begin(entry) : null;
            }

            /// <summary>
            /// Product edit capture applies only to ProductUpsert commands; the capture is attached
            /// to the arguments before the scope opens so the target can fill it during the call.
            /// </summary>
            private IDisposable? BeginProductEditScope(CloudOfflineCommandKind commandKind, object?[]? args)
            {
                if (commandKind != CloudOfflineCommandKind.ProductUpsert || args == null)
                    return null;

                var capture = new CloudOfflineProductEditCapture();
                _runtimeService!.AttachProductEditCapture(args, capture);
                return CloudOfflineProductEditScope.Begin(capture);
            }

            /// <summary>
            /// These five method names are the ones treated as stock changes that must be mirrored
            /// after an online run.
            /// </summary>
            private static bool IsStockMutation(string methodName) =>
                methodName == nameof(IDatabaseHelper.UpdateStockAsync)
                || methodName == nameof(IDatabaseHelper.UpdateStockForCartAsync)
                || methodName == nameof(IDatabaseHelper.SetCartStockTargetsAsync)
                || methodName == nameof(IDatabaseHelper.UpdateStocksAsync)
                || methodName == nameof(IDatabaseHelper.UpdateStocksForCartAsync);

            /// <summary>
            /// SetCartStockTargetsAsync keeps its targets in the third argument and the two batch
            /// updates keep their deltas in the first; both are replaced with new lists or
            /// dictionaries holding the same entries.
            /// </summary>
            private static void SnapshotBatchStockChanges(string methodName, object?[]? args)
            {
                if (methodName == nameof(IDatabaseHelper.SetCartStockTargetsAsync)
                    && args is { Length: >= 3 }
                    && args[2] is Dictionary<int, decimal> targets)
                {
                    args[2] = new Dictionary<int, decimal>(targets);
                    return;
                }

                if ((methodName == nameof(IDatabaseHelper.UpdateStocksAsync)
                        || methodName == nameof(IDatabaseHelper.UpdateStocksForCartAsync))
                    && args is { Length: > 0 }
                    && args[0] is IEnumerable<(int ProductoId, decimal DeltaCantidad)> deltas)
                {
                    args[0] = deltas.ToList();
                }
            }

            /// <summary>
            /// Reports whether the method returns Task (isGeneric false) or Task&lt;T&gt;
            /// (isGeneric true with T in resultType); any other return type gives false.
            /// </summary>
            private static bool TryGetTaskReturnKind(MethodInfo method, out bool isGeneric, out Type? resultType)
            {
                isGeneric = false;
                resultType = null;
                var returnType = method.ReturnType;
                if (returnType == typeof(Task))
                    return true;
                if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
                {
                    isGeneric = true;
                    resultType = returnType.GetGenericArguments()[0];
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Chooses the plain or generic retry so the returned object has exactly the type the
            /// interface method declares.
            /// </summary>
            private object BuildResyncRetry(MethodInfo targetMethod, object?[]? args, bool isGeneric, Type? resultType)
            {
                if (!isGeneric)
                    return RetryResyncTaskAsync(targetMethod, args);

                var method = typeof(CloudOfflineHybridDatabaseHelperProxy)
                    .GetMethod(nameof(RetryResyncTaskGenericAsync), BindingFlags.Instance | BindingFlags.NonPublic)!
                    .MakeGenericMethod(resultType!);
                return method.Invoke(this, new object?[] { targetMethod, args })!;
            }

            /// <summary>
            /// Waits for a usable plan, then runs it; a non-task result is not awaited.
            /// </summary>
            private async Task RetryResyncTaskAsync(MethodInfo targetMethod, object?[]? args)
            {
                var plan = await WaitForResyncWindowAsync(targetMethod.Name, args).ConfigureAwait(false);
                if (ExecuteWithPlan(targetMethod, args, plan) is Task task)
                    await task.ConfigureAwait(false);
            }

            /// <summary>
            /// The cast relies on ExecuteWithPlan returning Task&lt;T&gt; for a method whose
            /// declared return type is Task&lt;T&gt;.
            /// </summary>
            private async Task<T> RetryResyncTaskGenericAsync<T>(MethodInfo targetMethod, object?[]? args)
            {
                var plan = await WaitForResyncWindowAsync(targetMethod.Name, args).ConfigureAwait(false);
                return await ((Task<T>)ExecuteWithPlan(targetMethod, args, plan)!).ConfigureAwait(false);
            }

            /// <summary>
            /// Each attempt waits 400 ms before asking the runtime again, since Invoke has just
            /// seen a pause. An allowed plan is returned right away, and a block for any other
            /// reason throws right away with the same precedence as Invoke. After 12 paused
            /// attempts it logs and throws CloudResyncInProgressException with the last reason.
            /// </summary>
            private async Task<CloudOfflineInvocationPlan> WaitForResyncWindowAsync(string methodName, object?[]? args)
            {
                string? lastReason = null;
                for (var attempt = 0; attempt < ResyncMaxRetries; attempt++)
                {
                    await Task.Delay(ResyncRetryDelayMs).ConfigureAwait(false);
                    var plan = _runtimeService!.ResolveInvocation(methodName, args);
                    if (plan.Allowed)
                        return plan;
                    if (!plan.RetryableResyncPause)
                    {
                        LogRouteBlocked(methodName, plan.ErrorMessage);
                        if (plan.WriteDenied)
                            throw new CloudOfflineWriteDeniedException(plan.ErrorMessage ?? "Esta PC no puede escribir sin conexión en esta sucursal.");
                        if (plan.OfflineUnavailable)
                            throw new CloudOfflineOperationUnavailableException(plan.ErrorMessage ?? "Esta operación necesita conexión con PRIRATO Nube.");
                        throw new InvalidOperationException(plan.ErrorMessage ?? "La operación no está disponible en el estado actual de nube/offline.");
                    }
                    lastReason = plan.ErrorMessage;
                }

                // The route-blocked log is rate-limited, while the exhaustion log below is always
                // written.
                LogRouteBlocked(methodName, lastReason);
                LogResyncWindowExhausted(methodName, lastReason);
                throw new CloudResyncInProgressException(lastReason ?? "PRIRATO Nube está resincronizando pendientes. Reintentá en unos segundos.");
            }

            /// <summary>
            /// The offline post-command runs only after the local task succeeds; if the task
            /// faults, the exception propagates and nothing is reported.
            /// </summary>
            private async Task WrapTaskAsync(Task task, string methodName, object?[]? args, CloudOfflineCommandKind commandKind)
            {
                await task.ConfigureAwait(false);
                var ct = ExtractCancellationToken(args);
                await _runtimeService!.AfterOfflineInvocationAsync(methodName, args, null, commandKind, ct).ConfigureAwait(false); 
            }

            /// <summary>
            /// Same as WrapTaskAsync, but the result is passed to the runtime and then returned to
            /// the caller.
            /// </summary>
            private async Task<T> WrapTaskGenericAsync<T>(Task<T> task, string methodName, object?[]? args, CloudOfflineCommandKind commandKind)
            {
                var result = await task.ConfigureAwait(false);
                var ct = ExtractCancellationToken(args);
                await _runtimeService!.AfterOfflineInvocationAsync(methodName, args, result, commandKind, ct).ConfigureAwait(false);
                return result;
            }

            /// <summary>
            /// Always targets the mirror and never falls back again; it opens the same scopes as a
            /// local plan and applies the fallback plan's post-command.
            /// </summary>
            private object? InvokeFallback(MethodInfo targetMethod, object?[]? args, CloudOfflineInvocationPlan fallbackPlan)
            {
                var target = _runtimeService!.MirrorDb ?? throw new InvalidOperationException("La copia local cloud no está lista.");

                object? result;
                try
                {
                    using var saleScope = BeginSaleOutboxScope(fallbackPlan.PostCommandKind, args);
                    using var productEditScope = BeginProductEditScope(fallbackPlan.PostCommandKind, args);
                    result = targetMethod.Invoke(target, args);
                }
                catch (TargetInvocationException tie) when (tie.InnerException != null)
                {
                    throw tie.InnerException;
                }
                if (fallbackPlan.PostCommandKind == CloudOfflineCommandKind.None)
                    return result;

                if (result is Task task && targetMethod.ReturnType == typeof(Task))
                    return WrapTaskAsync(task, targetMethod.Name, args, fallbackPlan.PostCommandKind);

                if (result != null && targetMethod.ReturnType.IsGenericType
                    && targetMethod.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
                {
                    var resultType = targetMethod.ReturnType.GetGenericArguments()[0];
                    var method = typeof(CloudOfflineHybridDatabaseHelperProxy)
                        .GetMethod(nameof(WrapTaskGenericAsync), BindingFlags.Instance | BindingFlags.NonPublic)!
                        .MakeGenericMethod(resultType);
                    return method.Invoke(this, new object?[] { result, targetMethod.Name, args, fallbackPlan.PostCommandKind });
                }

                return result;
            }

            /// <summary>
            /// The exception filter decides before unwinding: qualifying errors switch to the
            /// mirror, and all other errors reach the caller unchanged.
            /// </summary>
            private async Task WrapOnlineTaskWithFallbackAsync(
                Task onlineTask,
                MethodInfo targetMethod,
                object?[]? args,
                CloudOfflineInvocationPlan fallbackPlan)
            {
                try
                {
                    await onlineTask.ConfigureAwait(false);
                }
                catch (Exception ex) when (ShouldUseFallbackAfterOnlineException(targetMethod, args, ex, out var markConnectionLost))
                {
                    if (markConnectionLost)
                        _runtimeService!.MarkConnectionLostFromInvocationFailure();
                    LogOnlineFallback(targetMethod.Name, ex, markConnectionLost);
                    // The fallback must produce a Task for a Task-returning method; anything else
                    // is reported as a failure to set up the fallback.
                    var fallbackTask = InvokeFallback(targetMethod, args, fallbackPlan) as Task
                        ?? throw new InvalidOperationException("No se pudo preparar el fallback offline para la operación solicitada.");
                    await fallbackTask.ConfigureAwait(false);
                    return;
                }

                // Reached only on online success, and called whatever the method name is; the
                // runtime receives the name and arguments.
                await SynchronizeOnlineStockMutationAsync(targetMethod.Name, args, null).ConfigureAwait(false);
            }

            private async Task<T> WrapOnlineTaskGenericWithFallbackAsync<T>(
                Task<T> onlineTask,
                MethodInfo targetMethod,
                object?[]? args,
                CloudOfflineInvocationPlan fallbackPlan)
            {
                T result;
                try
                {
                    result = await onlineTask.ConfigureAwait(false);
                }
                catch (Exception ex) when (ShouldUseFallbackAfterOnlineException(targetMethod, args, ex, out var markConnectionLost))
                {
                    if (markConnectionLost)
                        _runtimeService!.MarkConnectionLostFromInvocationFailure();
                    LogOnlineFallback(targetMethod.Name, ex, markConnectionLost);
                    var fallbackTask = InvokeFallback(targetMethod, args, fallbackPlan) as Task<T>
                        ?? throw new InvalidOperationException("No se pudo preparar el fallback offline para la operación solicitada.");
                    return await fallbackTask.ConfigureAwait(false);
                }

                await SynchronizeOnlineStockMutationAsync(targetMethod.Name, args, result).ConfigureAwait(false);
                return result;
            }

            private async Task WrapOnlineStockTaskAsync(Task onlineTask, string methodName, object?[]? args)
            {
                await onlineTask.ConfigureAwait(false);
                await SynchronizeOnlineStockMutationAsync(methodName, args, null).ConfigureAwait(false);
            }

            private async Task<T> WrapOnlineStockTaskGenericAsync<T>(Task<T> onlineTask, string methodName, object?[]? args)
            {
                var result = await onlineTask.ConfigureAwait(false);
                await SynchronizeOnlineStockMutationAsync(methodName, args, result).ConfigureAwait(false);
                return result;
            }

            private Task SynchronizeOnlineStockMutationAsync(string methodName, object?[]? args, object? result)
                => _runtimeService!.SynchronizeMirrorStockAfterOnlineMutationAsync(
                    methodName,
                    args,
                    result,
                    ExtractCancellationToken(args));

            /// <summary>
            /// Rules: a connectivity error marks the connection lost and falls back. An
            /// outcome-unknown error falls back only when it is also a connectivity error and the
            /// call can be replayed. For example, InsertVentaConItemsAsync with offlineSyncId "abc"
            /// falls back, while the same call with a blank id does not and leaves
            /// markConnectionLost false. The one other fallback is CerrarCajaSesionAsync failing
            /// with an InvalidOperationException whose message mentions caja and "no existe" or
            /// "cerrad", which falls back without marking the connection lost.
            /// </summary>
            internal static bool ShouldUseFallbackAfterOnlineException(MethodInfo targetMethod, object?[]? args, Exception ex, out bool markConnectionLost)
            {
                markConnectionLost = ErrorReportHelper.IsClientConnectivityError(ex);
                if (DatabaseOutcomeUnknownException.Contains(ex))
                {
                    if (!markConnectionLost || !CanReplayAfterUnknownOutcome(targetMethod, args))
                    {
                        markConnectionLost = false;
                        return false;
                    }
                    return true;
                }

                if (markConnectionLost)
                    return true;

                if (!string.Equals(targetMethod.Name, nameof(IDatabaseHelper.CerrarCajaSesionAsync), StringComparison.Ordinal)
                    || ex is not InvalidOperationException)
                {
                    return false;
                }

                var message = ex.Message ?? string.Empty;
                return message.Contains("caja", StringComparison.OrdinalIgnoreCase)
                    && (message.Contains("no existe", StringComparison.OrdinalIgnoreCase)
                        || message.Contains("cerrad", StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// SetCartStockTargetsAsync is always replayable. The two sale inserts are replayable
            /// only if the first parameter named offlineSyncId holds a non-blank string; every
            /// other method is not.
            /// </summary>
            private static bool CanReplayAfterUnknownOutcome(MethodInfo targetMethod, object?[]? args)
            {
                if (string.Equals(targetMethod.Name, nameof(IDatabaseHelper.SetCartStockTargetsAsync), StringComparison.Ordinal))
                    return true;

                if (!string.Equals(targetMethod.Name, nameof(IDatabaseHelper.InsertVentaConItemsAsync), StringComparison.Ordinal)
                    && !string.Equals(targetMethod.Name, nameof(IDatabaseHelper.InsertVentaConDatosFiscalesAsync), StringComparison.Ordinal))
                {
                    return false;
                }

                var parameters = targetMethod.GetParameters();
                for (var i = 0; i < parameters.Length && args != null && i < args.Length; i++)
                {
                    if (!string.Equals(parameters[i].Name, "offlineSyncId", StringComparison.Ordinal))
                        continue;

                    return args[i] is string syncId && !string.IsNullOrWhiteSpace(syncId);
                }

                return false;
            }

            /// <summary>
            /// Connectivity fallbacks go through the rate-limited log; consistency fallbacks are
            /// logged every time.
            /// </summary>
            private static void LogOnlineFallback(string methodName, Exception ex, bool connectivityFallback)
            {
                if (connectivityFallback)
                {
                    LogConnectivityFallback(methodName, ex);
                    return;
                }

                AppLog.Advertencia(
                    "CloudOffline",
                    "ConsistencyFallback",
                    "Una operación cloud cayó a la copia local por inconsistencia temporal con la sesión remota.",
                    resultado: "FALLBACK",
                    extra: new Dictionary<string, string>
                    {
                        ["Metodo"] = methodName,
                        ["Error"] = ex.Message
                    });
            }

            /// <summary>
            /// Repeats with the same method and a matching error text within 45 seconds are
            /// dropped.
            /// </summary>
            private static void LogConnectivityFallback(string methodName, Exception ex)
            {
                if (!ShouldLogFallbackIncident("connectivity", methodName, ex.Message))
                    return;

                AppLog.Advertencia(
                    "CloudOffline",
                    "ConnectivityFallback",
                    "Una operación cloud cayó a la copia local por pérdida de conexión.",
                    resultado: "FALLBACK",
                    extra: new Dictionary<string, string>
                    {
                        ["Metodo"] = methodName,
                        ["Error"] = ex.Message
                    });
            }

            /// <summary>
            /// Runtime diagnostics are copied in under a "Runtime." prefix so they cannot overwrite
            /// the Metodo and Motivo keys.
            /// </summary>
            private void LogRouteBlocked(string methodName, string? reason)
            {
                if (!ShouldLogFallbackIncident("blocked", methodName, reason))
                    return;

                var data = new Dictionary<string, string>
                {
                    ["Metodo"] = methodName,
                    ["Motivo"] = reason!
                };

                foreach (var kv in _runtimeService!.GetRuntimeDiagnostics())
                    data["Runtime." + kv.Key] = kv.Value;

                AppLog.Advertencia(
                    "CloudOffline",
                    "RouteBlocked",
                    "Una operación fue bloqueada por política offline.",
                    resultado: "BLOQUEADA",
                    extra: data);
            }

            /// <summary>
            /// Records the fixed retry count and the total wait, 12 × 400 = 4800 ms, also passed as
            /// the duration.
            /// </summary>
            private void LogResyncWindowExhausted(string methodName, string? reason)
            {
                var data = new Dictionary<string, string>
                {
                    ["Metodo"] = methodName,
                    ["Motivo"] = reason!,
                    ["Intentos"] = ResyncMaxRetries.ToString(),
                    ["EsperaTotalMs"] = (ResyncMaxRetries * ResyncRetryDelayMs).ToString()
                };

                foreach (var kv in _runtimeService!.GetRuntimeDiagnostics())
                    data["Runtime." + kv.Key] = kv.Value;

                AppLog.Advertencia(
                    "CloudOffline",
                    "ResyncWindowExhausted",
                    "La operación no pudo derivarse al mirror durante la ventana de resincronización.",
                    resultado: "BLOQUEADA",
                    extra: data,
                    duracionMs: ResyncMaxRetries * ResyncRetryDelayMs);
            }

            /// <summary>
            /// The key is category, method and the trimmed detail cut to 80 characters, so messages
            /// that differ only after the first 80 characters share a cooldown; a missing or blank
            /// detail becomes empty. Returns true and stamps the time when the key is new or older
            /// than 45 seconds.
            /// </summary>
            private static bool ShouldLogFallbackIncident(string category, string methodName, string? detail)
            {
                var normalizedDetail = string.IsNullOrWhiteSpace(detail) ? string.Empty : detail.Trim();
                if (normalizedDetail.Length > 80)
                    normalizedDetail = normalizedDetail[..80];

                var key = $"{category}:{methodName}:{normalizedDetail}";
                var now = DateTime.UtcNow;

                if (!_fallbackLogCooldown.TryGetValue(key, out var lastLoggedAt) || (now - lastLoggedAt) >= FallbackLogCooldown)
                {
                    _fallbackLogCooldown[key] = now;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Scans from the last argument backward and returns the first CancellationToken found,
            /// which is the last one in the argument list; no arguments or no token gives
            /// CancellationToken.None.
            /// </summary>
            private static CancellationToken ExtractCancellationToken(object?[]? args)
            {
                if (args == null)
                    return CancellationToken.None;

                for (var i = args.Length - 1; i >= 0; i--)
                {
                    if (args[i] is CancellationToken ct)
                        return ct;
                }

                return CancellationToken.None;
            }
        }
    }
}
