/*
 * Record bundling integration state, status text, benefit list and chat flag.
 */
using System.Collections.Generic;

namespace sistemaStock.Helpers;

public sealed record GeminiIntegrationCard(
    GeminiIntegrationState State,
    string StatusText,
    IReadOnlyList<string> Benefits,
    bool CanOpenChat);
