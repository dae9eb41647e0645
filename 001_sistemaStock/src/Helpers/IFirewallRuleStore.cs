namespace sistemaStock.Helpers;

/// <summary>Reglas del firewall de Windows por nombre; los tests usan una lista en memoria.</summary>
internal interface IFirewallRuleStore
{
    int CurrentProfiles { get; }
    int RemoveAll(string name);
    void Add(FirewallRuleSpec rule);
    IReadOnlyList<FirewallRuleSpec> Find(string name);
}
