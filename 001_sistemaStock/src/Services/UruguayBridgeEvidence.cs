/*
 * Records how a bridge lookup ran: route, search key, candidate count, price scope and source.
 */
namespace sistemaStock.Services;

public sealed record UruguayBridgeEvidence(
    string Route,
    string SearchedBy,
    int? Candidates,
    string? PriceScope,
    string? PriceSource);
