/*
 * Holds the fixed time windows, thresholds, name sets and small types that this background service
 * uses for mirror refreshes, stock-copy freshness, abandoned-reservation scans and old-reservation
 * reporting. ProductSaveColumns pairs each saved product column with a function that renders that
 * product's value as text, with a fixed number of decimal places for amounts. OldReservationTally
 * gathers counts of old reservations by origin and keeps only the oldest few samples.
 * MirrorDatabaseAccessProxy stands in for IDatabaseHelper and runs every call through the
 * service's mirror access, checking cart identity before the real method runs.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Services;

public sealed partial class CloudOfflineRuntimeService : BackgroundService
{
    private static readonly TimeSpan AbandonedReservationScanInterval = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan AbandonedReservationScanTolerance = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan AbandonedReservationScanBudget = TimeSpan.FromSeconds(20);

    internal static readonly TimeSpan OldReservationThreshold = TimeSpan.FromHours(24);

    private static readonly CultureInfo AlertCulture = CultureInfo.GetCultureInfo("es-AR");

    private static readonly TimeSpan BlockedReleaseRecheckInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Names come from nameof, so renaming one of these IDatabaseHelper methods updates the set at
    /// compile time. Matching is ordinal and case-sensitive, so only the exact method name matches.
    /// </summary>
    private static readonly HashSet<string> CartStockReadMethods = new(StringComparer.Ordinal)
    {
        nameof(IDatabaseHelper.GetProductoPorIdAsync),
        nameof(IDatabaseHelper.GetProductosPorIdsAsync),
        nameof(IDatabaseHelper.GetVariantesAsync),
        nameof(IDatabaseHelper.SearchProductosAsync)
    };
    private static readonly TimeSpan WriterPresenceWindow = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan OfflineWriterSessionMaxAge = TimeSpan.FromHours(12);
    private static readonly TimeSpan ConnectivityFallbackCooldown = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ReconnectProbeInterval = TimeSpan.FromSeconds(5);

    // Mantener la copia local completa sigue siendo objetivo del producto, pero deja
    // de atarse a un intervalo de una hora.
    private static readonly TimeSpan MirrorRefreshInterval = TimeSpan.FromHours(3);
    private static readonly TimeSpan StartupDeferredMirrorRefreshDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PostSyncDeferredMirrorSeedDelay = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan SyncedSaleDateRepairInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The Web defaults use camelCase property names and case-insensitive property matching when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly string[] CloudOnlySqlTables =
    [
        "tiendanubeconnection",
        "tiendanubeproductmap",
        "tiendanubesyncqueue",
        "tiendanubewebhookinbox",
        "tiendanubesynclog",
        "tiendanubereviewqueue"
    ];
    internal static readonly TimeSpan FrozenMirrorAlertAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Matching ignores case, so a command read as "client_upsert" is in the set just as
    /// "CLIENT_UPSERT" is.
    /// </summary>
    private static readonly HashSet<string> OutboxCommandsUnrelatedToDocumentHistory =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "CART_STOCK_TARGETS",
            "CLIENT_UPSERT",
            "PRODUCT_UPSERT",
            "CAJA_SESSION_OPEN",
            "CAJA_SESSION_CLOSE",
            "CAJA_MOVEMENT_CREATE"
        };
    private static readonly TimeSpan MirrorStockRefreshInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan MirrorStockRefreshTolerance = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan MirrorStockRefreshSkipLogInterval = TimeSpan.FromMinutes(30);
    internal static readonly TimeSpan StaleStockCopyThreshold = TimeSpan.FromMinutes(30);

    internal static readonly TimeSpan MaxSaleDeferralOfStaleStockCopy = TimeSpan.FromHours(2);

    // Cada COLUMNA de Productos que ProductRepository persiste al guardar un artículo.
    internal static readonly (string Column, Func<Producto, string?> Of)[] ProductSaveColumns =
    [
        (nameof(Producto.Articulo), p => Text(p.Articulo)),
        (nameof(Producto.Marca), p => Text(p.Marca)),
        (nameof(Producto.CodigoBarra), p => Text(p.CodigoBarra)),
        (nameof(Producto.Categoria), p => Text(p.Categoria)),
        (nameof(Producto.Dato), p => Text(p.Dato)),
        (nameof(Producto.UnidadMedida), p => Text(p.UnidadMedida)),
        (nameof(Producto.Talle), p => Text(p.Talle)),
        (nameof(Producto.Color), p => Text(p.Color)),
        (nameof(Producto.VarianteAtributo1Nombre), p => Text(p.VarianteAtributo1Nombre)),
        (nameof(Producto.VarianteAtributo2Nombre), p => Text(p.VarianteAtributo2Nombre)),
        (nameof(Producto.ImagenPath), p => Text(Path.GetFileName(p.ImagenPath))),
        (nameof(Producto.ImagenUrl), p => Text(p.ImagenUrl)),
        (nameof(Producto.ImagenKey), p => Text(p.ImagenKey)),
        (nameof(Producto.StockMinimo), p => Amount(p.StockMinimo, 3)),
        (nameof(Producto.VentaPorPeso), p => p.VentaPorPeso ? "1" : "0"),
        (nameof(Producto.ToleranciaPeso), p => Amount(p.ToleranciaPeso, 3)),
        (nameof(Producto.AlicuotaIva), p => BusinessRegion.IsUruguay ? string.Empty : Amount(p.AlicuotaIva, 2)),
        (nameof(Producto.IvaGestionPorcentaje), p => Amount(p.IvaGestionPorcentaje, 2)),
        (nameof(Producto.Precio), p => Amount(p.Precio, 2)),
        (nameof(Producto.PrecioUnitario), p => Amount(p.PrecioUnitario, 2)),
        (nameof(Producto.PrecioVenta), p => Amount(p.PrecioVenta, 2)),
        (nameof(Producto.PrecioVenta2), p => Amount(p.PrecioVenta2, 2)),
        (nameof(Producto.PrecioVenta3), p => Amount(p.PrecioVenta3, 2)),
        (nameof(Producto.PrecioVenta4), p => Amount(p.PrecioVenta4, 2)),
        (nameof(Producto.PrecioVenta5), p => Amount(p.PrecioVenta5, 2)),
        (nameof(Producto.ProveedorPredeterminadoID), p => p.ProveedorPredeterminadoID.HasValue
            ? p.ProveedorPredeterminadoID.Value.ToString(CultureInfo.InvariantCulture)
            : string.Empty),
        (nameof(Producto.PadreID), p => !VariantModeHelper.HasParentLink(p.PadreID)
            ? string.Empty
            : p.PadreID!.Value.ToString(CultureInfo.InvariantCulture))
    ];

    /// <summary>
    /// Reviewed, Released and Failed count reservations in one scan, and SkippedReason holds text
    /// when the scan did not run.
    /// </summary>
    internal sealed record AbandonedReservationScanResult(
        int Reviewed,
        int Released,
        int Failed,
        string? SkippedReason);

    /// <summary>
    /// Targets maps integer keys to decimal amounts, and AgeSeconds orders the samples inside
    /// OldReservationTally.
    /// </summary>
    internal sealed record OldReservationSample(
        long AgeSeconds,
        OldReservationOrigin Origin,
        IReadOnlyDictionary<int, decimal> Targets);

    /// <summary>
    /// A skipped scan reports zero for all three counts, so totals summed across scans are not
    /// changed by it.
    /// </summary>
    internal static AbandonedReservationScanResult SkipAbandonedReservationScan(string reason)
        => new(0, 0, 0, reason);

    /// <summary>
    /// Restarts the step stopwatch so the next step's elapsed time is measured from this call.
    /// </summary>
    private static void RecordStepTiming(string detail, ref BlockingStepProfile t)
    {
        t.stepStopwatch.Restart();
    }

    /// <summary>
    /// Each stage's figure covers only the time since the previous record. For example, if the
    /// stopwatch reads 120 ms when "load" is recorded, load gets 120 and the clock restarts; 45 ms
    /// later the next stage gets 45.
    /// </summary>
    private static void RecordStageTiming(string stageName, ref TickTimingProfile t)
    {
        // Assigning through the indexer puts the value under stageName.
        t.stageDurations[stageName] = t.stageStopwatch.ElapsedMilliseconds;
        t.stageStopwatch.Restart();
    }

    /// <summary>
    /// Counters only grow. Samples keeps at most MaxSamples entries, ordered from oldest to
    /// youngest age.
    /// </summary>
    internal sealed class OldReservationTally
    {
        private const int MaxSamples = 3;
        private readonly List<OldReservationSample> _samples = [];

        public int Count { get; private set; }
        public long OldestAgeSeconds { get; private set; }
        public int WithoutOwner { get; private set; }
        public int FromOtherDevices { get; private set; }
        public int FromThisDevice { get; private set; }
        public IReadOnlyList<OldReservationSample> Samples => _samples;

        public OldReservationTally Copy()
        {
            // The copy gets the same counter values and its own sample list. Later Add calls on
            // either tally do not change the other's list, though both lists refer to the same
            // sample records.
            var copy = new OldReservationTally
            {
                Count = Count, OldestAgeSeconds = OldestAgeSeconds, WithoutOwner = WithoutOwner,
                FromOtherDevices = FromOtherDevices, FromThisDevice = FromThisDevice
            };
            copy._samples.AddRange(_samples);
            return copy;
        }

        /// <summary>
        /// This overload counts the reservation and may raise the oldest age, but it leaves the
        /// device counters and the sample list untouched. OldestAgeSeconds starts at 0, so zero or
        /// negative ages never replace it.
        /// </summary>
        public void Add(long ageSeconds, bool withoutOwner)
        {
            Count++;
            if (ageSeconds > OldestAgeSeconds)
            {
                OldestAgeSeconds = ageSeconds;
            }
            if (withoutOwner)
            {
                WithoutOwner++;
            }
        }

        public void Add(OldReservationSample sample)
        {
            // Forwarding to the simpler overload keeps Count, OldestAgeSeconds and WithoutOwner
            // updated in one place. The device counters are added on top.
            Add(sample.AgeSeconds, sample.Origin == OldReservationOrigin.WithoutOwner);
            if (sample.Origin == OldReservationOrigin.OtherDevice)
            {
                FromOtherDevices++;
            }
            if (sample.Origin == OldReservationOrigin.ThisDevice)
            {
                FromThisDevice++;
            }
            // Finds the first stored sample younger than the new one. A new sample with the same
            // age as existing ones goes after them.
            var position = _samples.FindIndex(x => x.AgeSeconds < sample.AgeSeconds);
            // Worked example: with ages [900, 600, 300], a new 700 lands at index 1, giving [900,
            // 700, 600, 300], and the trim drops 300. A new 100 finds no younger sample, gets
            // appended and is trimmed at once.
            _samples.Insert(position < 0 ? _samples.Count : position, sample);
            // Only one entry is added per call, so removing the single entry at index MaxSamples
            // brings the list back to the limit.
            if (_samples.Count > MaxSamples)
            {
                _samples.RemoveAt(MaxSamples);
            }
        }
    }

    private sealed class ProductNameRow
    {
        public int Id { get; set; }
        public string? Articulo { get; set; }
    }

    private sealed class AbandonedReceiptRow
    {
        public long AgeSeconds { get; set; }
        /// <summary>
        /// Both strings start empty, so rows whose values are never set still hold non-null text.
        /// </summary>
        public string StateKey { get; set; } = string.Empty;
        public string StateValue { get; set; } = string.Empty;
    }

    private sealed class BlockedSaleLine
    {
        public string? Articulo { get; set; }
        public decimal Cantidad { get; set; }
    }

    private sealed class CloudStockRow
    {
        public int Id { get; set; }
        public decimal Cantidad { get; set; }
    }

    private partial class MirrorDatabaseAccessProxy : DispatchProxy
    {
        /// <summary>
        /// Stays null until Initialize runs. Invoke throws for any call made before that.
        /// </summary>
        private CloudOfflineRuntimeService? _runtime;

        public static IDatabaseHelper Create(CloudOfflineRuntimeService runtime)
        {
            // DispatchProxy.Create builds a generated type that derives from
            // MirrorDatabaseAccessProxy, which is why the cast to this class succeeds.
            var proxy = Create<IDatabaseHelper, MirrorDatabaseAccessProxy>();
            ((MirrorDatabaseAccessProxy)(object)proxy).Initialize(runtime);
            return proxy;
        }

        private void Initialize(CloudOfflineRuntimeService runtime)
        {
            _runtime = runtime;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (_runtime == null)
            {
                throw new InvalidOperationException("El proxy del mirror no fue inicializado.");
            }
            if (targetMethod == null)
            {
                throw new ArgumentNullException(nameof(targetMethod));
            }

            var cancellationToken = ExtractCancellationToken(args);
            // Plain Task methods take the async path, so the mirror access lasts until the
            // returned task completes.
            if (targetMethod.ReturnType == typeof(Task))
            {
                return InvokeTaskAsync(targetMethod, args, cancellationToken);
            }
            // Invoke must return object, so for Task<T> a generic helper is closed over T through
            // reflection. Its typed task is returned as the call's result.
            if (targetMethod.ReturnType.IsGenericType &&
                targetMethod.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var valueType = targetMethod.ReturnType.GetGenericArguments()[0];
                var helper = typeof(MirrorDatabaseAccessProxy)
                    .GetMethod(nameof(InvokeTaskGenericAsync), BindingFlags.NonPublic | BindingFlags.Instance)!
                    .MakeGenericMethod(valueType);
                return helper.Invoke(this, [targetMethod, args, cancellationToken]);
            }

            // Methods that do not return a task run synchronously inside the mirror access. The
            // origin is observed first, then a pending identity check throws
            // CartMirrorIdentityConflictException before the database method is called.
            return _runtime.UseMirrorAccess<object?>(db =>
            {
                DocumentOriginScope.Observe(db);
                if (CartDatabaseSession.NeedsMirrorIdentityCheck(_runtime))
                {
                    throw new CartMirrorIdentityConflictException();
                }
                CartDatabaseSession.ObserveMirror(_runtime, db);
                // MethodInfo.Invoke wraps any exception thrown by the target method in a
                // TargetInvocationException.
                return targetMethod.Invoke(db, args);
            });
        }

        private async Task InvokeTaskAsync(MethodInfo targetMethod, object?[]? args, CancellationToken cancellationToken)
        {
            await _runtime!.UseMirrorAccessAsync(async db =>
            {
                DocumentOriginScope.Observe(db);
                // Here the identity check runs asynchronously with the caller's cancellation
                // token, where the synchronous path can only throw when a check is needed.
                await _runtime.ValidateCartMirrorIdentityAsync(db, cancellationToken).ConfigureAwait(false);
                CartDatabaseSession.ObserveMirror(_runtime, db);
                // The returned task is awaited inside the access delegate, so the mirror access
                // spans the whole operation. A null result is not awaited.
                if (targetMethod.Invoke(db, args) is Task task)
                {
                    await task.ConfigureAwait(false);
                }
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}
