using System;
using System.Collections.Generic;
using System.Globalization;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers;

/// <summary>
/// Diagnostic context shared by Mercado Pago failure logs.
///
/// It makes ONE operator-actionable fact visible: "el backend manda cobrar en
/// una moneda distinta a la cuenta elegida". A log with
/// Moneda=UYU / CuentaMoneda=ARS pinpoints the config bug (an UY business
/// pointed at an AR Mercado Pago account).
///
/// Every fact here is an identifier or a currency code; exception messages
/// are capped.
/// </summary>
public static class MpDiagnostics
{
    /// <summary>
    /// Stands in for every unknown value so the log always carries each key.
    /// </summary>
    private const string Unknown = "desconocido";
    /// <summary>
    /// Longer exception messages are cut to the first 300 characters.
    /// </summary>
    private const int MaxMessageLength = 300;
    /// <summary>
    /// Volatile so a log written on another thread sees the most recently remembered account; the
    /// record is replaced whole, never mutated.
    /// </summary>
    private static volatile Account? _account;

    /// <summary>
    /// Raised after a failure was written through <see cref="AppLog"/>, with the
    /// same values the log carries.
    /// </summary>
    internal static event Action<IReadOnlyDictionary<string, string?>>? FailureLogged;

    /// <summary>
    /// Remembers the account (site + currency) reported by the backend's Point
    /// status, so later failures can log it.
    /// </summary>
    public static void RememberAccount(PointStatusDto? status)
    {
        // A null status keeps the previously remembered account instead of clearing it.
        if (status is not null)
            _account = new Account(Clean(status.AccountSite), Clean(status.AccountCurrency));
    }

    internal static void Reset() => _account = null;

    /// <summary>
    /// Common fields plus whatever the caller adds. Values that are unknown
    /// travel as "desconocido", so the log never shows a missing key.
    /// </summary>
    public static IDictionary<string, string?> BuildExtra(
        string? currencySent,
        Exception? ex = null,
        IDictionary<string, string?>? more = null)
    {
        var account = _account;
        var extra = new Dictionary<string, string?>
        {
            ["Pais"] = Clean(BusinessRegion.CountryCode) ?? "sin_pais",
            ["Moneda"] = Clean(currencySent) ?? Unknown,
            ["CuentaSitio"] = account?.Site ?? Unknown,
            ["CuentaMoneda"] = account?.Currency ?? Unknown
        };
        if (ex is not null)
        {
            // Also checks the innermost exception, so a backend error wrapped by another exception
            // still yields its status code.
            var backend = ex as PointBackendException
                ?? ex.GetBaseException() as PointBackendException;
            extra["StatusCode"] = backend is null
                ? "no_aplica"
                : backend.StatusCode?.ToString(CultureInfo.InvariantCulture) ?? "sin_respuesta";
            extra["Codigo"] = backend?.Code;
            extra["ExceptionType"] = ex.GetType().Name;
            var message = ex.GetBaseException().Message;
            extra["Error"] = message.Length > MaxMessageLength ? message[..MaxMessageLength] : message;
        }

        // Caller values are applied last and overwrite the common fields on a key clash.
        if (more is not null)
        {
            foreach (var pair in more)
                extra[pair.Key] = pair.Value;
        }

        return extra;
    }

    /// <summary>
    /// Writes one warning through <see cref="AppLog"/> carrying the diagnostic
    /// extra, and raises <see cref="FailureLogged"/> with the same values.
    /// </summary>
    public static void LogFailure(
        string module,
        string action,
        string description,
        string? currencySent,
        Exception ex,
        IDictionary<string, string?>? more = null,
        string resultado = "FALLA")
    {
        var extra = BuildExtra(currencySent, ex, more);
        AppLog.Advertencia(module, action, description, resultado: resultado, extra: extra);
        // Subscribers get a copy, so changes they make do not reach the dictionary given to the
        // log.
        FailureLogged?.Invoke(new Dictionary<string, string?>(extra));
    }

    private static string? Clean(string? value)
    {
        var clean = (value ?? string.Empty).Trim();
        // Blank or whitespace-only values become null so the callers' fallbacks apply.
        return clean.Length == 0 ? null : clean;
    }

    private sealed record Account(string? Site, string? Currency);
}
