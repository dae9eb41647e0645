/*
 * Describes what the bridge reports about itself: whether it is enabled, its country, protocol
 * version, worker setup, currencies and per-market details.
 */
using System.Collections.Generic;

namespace sistemaStock.Services
{
    public sealed record UruguayBridgeCapabilities(
        bool Enabled,
        string Country,
        int ProtocolVersion,
        bool WorkerConfigured,
        IReadOnlyList<string> Currencies,
        IReadOnlyList<UruguayBridgeMarketInfo> Markets);
}
