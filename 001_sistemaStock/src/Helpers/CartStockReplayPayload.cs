/*
 * Immutable record holding a cart id, a revision, decimal targets keyed by int, and an optional
 * owner.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace sistemaStock.Helpers;

internal sealed record CartStockReplayPayload(
    string CartId,
    long Revision,
    Dictionary<int, decimal> Targets,
    CartReservationOwnership? Owner = null);
