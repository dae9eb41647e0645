/*
 * Declares the value types that describe how an operation should run when the cloud may be
 * unavailable. Two nested enums are added to the partial CloudOfflineRuntimeService: one for the
 * origin of an old reservation and one for how an outbox failure is classified.
 * CloudOfflineInvocationPlan is an immutable routing decision: whether to run locally, whether the
 * call is allowed, which follow-up command applies, and an optional error message. Three
 * exceptions give separate types to resync pauses, denied offline writes and unavailable offline
 * operations.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace sistemaStock.Services;

public sealed partial class CloudOfflineRuntimeService : BackgroundService
{
    internal enum OldReservationOrigin
    {
        OtherDevice,
        ThisDevice,
        WithoutOwner
    }

    internal enum OutboxFailureKind
    {
        Counted,
        Blocked,
        Connectivity
    }
}

public sealed class CloudOfflineInvocationPlan
{
    /// <summary>
    /// The last three flags are optional and default to false, so callers only pass the ones that
    /// apply.
    /// </summary>
    public CloudOfflineInvocationPlan(bool useLocal, bool allowed, CloudOfflineCommandKind postCommandKind, string? errorMessage, bool isWrite, bool retryableResyncPause = false, bool writeDenied = false, bool offlineUnavailable = false)
    {
        UseLocal = useLocal;
        Allowed = allowed;
        PostCommandKind = postCommandKind;
        ErrorMessage = errorMessage;
        IsWrite = isWrite;
        RetryableResyncPause = retryableResyncPause;
        WriteDenied = writeDenied;
        OfflineUnavailable = offlineUnavailable;
    }
    public bool UseLocal { get; }
    public bool Allowed { get; }
    public CloudOfflineCommandKind PostCommandKind { get; }
    public string? ErrorMessage { get; }
    public bool IsWrite { get; }
    public bool RetryableResyncPause { get; }
    public bool WriteDenied { get; }
    public bool OfflineUnavailable { get; }
    /// <summary>
    /// Shared default: run against the cloud, allowed, no follow-up command, no error, not a write,
    /// all flags false. It can be shared because every property is get-only.
    /// </summary>
    public static readonly CloudOfflineInvocationPlan Online = new(false, true, CloudOfflineCommandKind.None, null, false);
}

/// <summary>
/// All three exceptions derive from InvalidOperationException, so a handler that catches that base
/// type also catches them.
/// </summary>
public sealed class CloudResyncInProgressException : InvalidOperationException
{
    public CloudResyncInProgressException(string message) : base(message) { }
}

public sealed class CloudOfflineWriteDeniedException : InvalidOperationException
{
    public CloudOfflineWriteDeniedException(string message) : base(message) { }
}

public sealed class CloudOfflineOperationUnavailableException : InvalidOperationException
{
    public CloudOfflineOperationUnavailableException(string message) : base(message) { }
}
