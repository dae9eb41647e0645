/*
 * Describes one bridge market: its key, display name, host, country and the currencies it
 * supports.
 */
using System.Collections.Generic;

namespace sistemaStock.Services
{
    public sealed record UruguayBridgeMarketInfo(
        string Key,
        string Name,
        string Host,
        string Country,
        IReadOnlyList<string> Currencies);
}
