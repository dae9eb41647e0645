/*
 * Holds a bridge availability status, the market names returned and optional detail text;
 * HasMarkets is true once any name is present.
 */
using System.Collections.Generic;

namespace sistemaStock.Services
{
    public sealed record UruguayBridgeAvailabilityResult(
        UruguayBridgeAvailabilityStatus Status,
        IReadOnlyList<string> Markets,
        string? Detail)
    {
        public bool HasMarkets => Markets.Count > 0;
    }
}
