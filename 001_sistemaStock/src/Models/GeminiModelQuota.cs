/*
 * Returns request and token limits for a Gemini model under a given plan. GetFor looks the model
 * up in the plan's table and falls back to DefaultFor when the name is blank, unknown, or the plan
 * has no table. Every result from GetFor goes through Normalize, so callers get at least one
 * request per minute, and negative "no limit" entries become long.MaxValue. DefaultFor returns raw
 * values, so calling it directly can still yield Tier3's -1 daily requests.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Models;

/// <summary>
/// Cuotas publicadas por Google AI Studio para modelos Gemini/Gemma (ver https://aistudio.google.com/app/usage).
/// Estos números son la fuente de verdad cuando la API no informa límites por modelo.
/// </summary>
public static class GeminiModelQuota
{
    /// <summary>
    /// In the tables, a negative RequestsPerDay or TokensPerMinute means no limit.
    /// </summary>
    public readonly record struct Quota(
        int RequestsPerMinute,
        long RequestsPerDay,
        long TokensPerMinute);

    /// <summary>
    /// Model lookup ignores case, so "GEMINI-2.5-FLASH" matches the "gemini-2.5-flash" entry.
    /// </summary>
    public static Quota GetFor(string modelName, GeminiQuotaPlan plan = GeminiQuotaPlan.Free)
    {
        // A blank name skips the lookup and gets the plan default.
        if (string.IsNullOrWhiteSpace(modelName))
            return Normalize(DefaultFor(plan));

        // Values found in the table are normalized. For example, Free "gemma-4-31b-it" (15,
        // 1500, -1) comes back with TokensPerMinute = long.MaxValue.
        if (_byPlan.TryGetValue(plan, out var quotas) && quotas.TryGetValue(modelName, out var quota))
            return Normalize(quota);

        // Unlisted models get the plan default, e.g. Tier2 yields (2000, 100000, 3000000).
        return Normalize(DefaultFor(plan));
    }

    /// <summary>
    /// Free and any other plan not matched above fall to the last arm.
    /// </summary>
    public static Quota DefaultFor(GeminiQuotaPlan plan) => plan switch
    {
        GeminiQuotaPlan.Tier1 => new Quota(RequestsPerMinute: 1000, RequestsPerDay: 10_000, TokensPerMinute: 1_000_000),
        GeminiQuotaPlan.Tier2 => new Quota(RequestsPerMinute: 2000, RequestsPerDay: 100_000, TokensPerMinute: 3_000_000),
        GeminiQuotaPlan.Tier3 => new Quota(RequestsPerMinute: 20_000, RequestsPerDay: -1, TokensPerMinute: 20_000_000),
        _ => new Quota(RequestsPerMinute: 15, RequestsPerDay: 500, TokensPerMinute: 250_000)
    };

    private static Quota Normalize(Quota quota)
    {
        // A zero or negative per-minute rate becomes 1, not unlimited, unlike the other two
        // fields.
        var rpm = quota.RequestsPerMinute <= 0 ? 1 : quota.RequestsPerMinute;
        // Zero stays zero; only negative values become long.MaxValue.
        var rpd = quota.RequestsPerDay < 0 ? long.MaxValue : quota.RequestsPerDay;
        var tpm = quota.TokensPerMinute < 0 ? long.MaxValue : quota.TokensPerMinute;
        return new Quota(rpm, rpd, tpm);
    }

    /// <summary>
    /// Each plan lists the same four model names, matched by the case-insensitive comparer.
    /// </summary>
    private static readonly IReadOnlyDictionary<GeminiQuotaPlan, IReadOnlyDictionary<string, Quota>> _byPlan =
        new Dictionary<GeminiQuotaPlan, IReadOnlyDictionary<string, Quota>>
        {
            [GeminiQuotaPlan.Free] = new Dictionary<string, Quota>(StringComparer.OrdinalIgnoreCase)
            {
                ["gemma-4-31b-it"] = new Quota(15, 1_500, -1),
                ["gemini-3.1-flash-lite"] = new Quota(15, 500, 250_000),
                ["gemini-3.5-flash"] = new Quota(5, 20, 250_000),
                ["gemini-2.5-flash"] = new Quota(5, 20, 250_000),
            },
            [GeminiQuotaPlan.Tier1] = new Dictionary<string, Quota>(StringComparer.OrdinalIgnoreCase)
            {
                ["gemma-4-31b-it"] = new Quota(30, 14_500, 16_000),
                ["gemini-3.1-flash-lite"] = new Quota(4_000, 150_000, 4_000_000),
                ["gemini-3.5-flash"] = new Quota(1_000, 10_000, 2_000_000),
                ["gemini-2.5-flash"] = new Quota(1_000, 10_000, 1_000_000),
            },
            [GeminiQuotaPlan.Tier2] = new Dictionary<string, Quota>(StringComparer.OrdinalIgnoreCase)
            {
                ["gemma-4-31b-it"] = new Quota(30, 14_500, 16_000),
                ["gemini-3.1-flash-lite"] = new Quota(10_000, 350_000, 10_000_000),
                ["gemini-3.5-flash"] = new Quota(2_000, 100_000, 3_000_000),
                ["gemini-2.5-flash"] = new Quota(2_000, 100_000, 3_000_000),
            },
            [GeminiQuotaPlan.Tier3] = new Dictionary<string, Quota>(StringComparer.OrdinalIgnoreCase)
            {
                ["gemma-4-31b-it"] = new Quota(30, 14_500, 16_000),
                ["gemini-3.1-flash-lite"] = new Quota(30_000, -1, 30_000_000),
                ["gemini-3.5-flash"] = new Quota(20_000, -1, 20_000_000),
                ["gemini-2.5-flash"] = new Quota(20_000, -1, 20_000_000),
            }
        };
}
