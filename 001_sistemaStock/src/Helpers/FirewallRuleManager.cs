/*
 * Two immutable records with value-based equality hold a firewall rule's settings and a result of
 * two flags plus a message.
 */
namespace sistemaStock.Helpers;

internal sealed record FirewallRuleSpec(
    string Name,
    int Port,
    string RemoteAddresses,
    int Profiles,
    bool Enabled,
    bool Inbound,
    bool Allow,
    int Protocol);

internal sealed record FirewallRuleResult(
    bool Opened,
    bool PublicNetwork,
    string Message);
