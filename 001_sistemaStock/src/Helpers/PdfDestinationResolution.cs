/*
 * Immutable record bundling success, an optional path, fallback flag, warning and aggregated
 * errors.
 */
using System;

namespace sistemaStock.Helpers;

public sealed record PdfDestinationResolution(
    bool Success,
    string? Path,
    bool UsedFallback,
    string? WarningMessage,
    AggregateException? Error);
