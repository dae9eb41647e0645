using System;
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Helpers;

/// <summary>
/// Regla inbound del Firewall de Windows para que el local pueda acceder al
/// MySQL embebido: puerto del servidor, subred local y perfiles de dominio y privado, TCP.
/// </summary>
internal static class LanFirewallRule
{
    public const string RuleName = "PRIRATO MySQL";
    /// <summary>
    /// These are bit flags meant to be OR-ed together: domain|private = 3.
    /// </summary>
    public const int ProfileDomain = 0x1;
    public const int ProfilePrivate = 0x2;
    public const int ProfilePublic = 0x4;

    private const int TcpProtocol = 6;

    /// <summary>Regla exacta que Prirato administra.</summary>
    internal static FirewallRuleSpec Expected(int port) => new(
        Name: RuleName,
        Port: port,
        RemoteAddresses: "LocalSubnet",
        Profiles: ProfileDomain | ProfilePrivate,
        Enabled: true,
        Inbound: true,
        Allow: true,
        Protocol: TcpProtocol);

    /// <summary>
    /// Nombre usado por el instalador anterior para reconocerlo sólo durante la
    /// migración a esta regla; el nombre histórico por servicio ya no se escribe.
    /// </summary>
    internal static string LegacyRuleName(string serviceName) => $"MySQL ({serviceName})";

    /// <summary>
    /// Deja una única regla de entrada para Prirato y quita la historica.
    /// Si el perfil activo es publico reporta que las PC del local no van a
    /// poder conectar: la autorizacion de red quedo como publica y Windows no
    /// aplica la regla de subred local en redes publicas.
    /// </summary>
    internal static FirewallRuleResult Apply(int port, string legacyServiceName)
    {
        // This catch also covers the COM objects failing to be created in the constructor, so
        // Apply returns a result instead of throwing.
        try
        {
            return Apply(new ComFirewallRuleStore(), port, legacyServiceName);
        }
        catch (Exception ex)
        {
            return NotOpened(port, ex.Message);
        }
    }

    internal static FirewallRuleResult Apply(
        IFirewallRuleStore store, int port, string legacyServiceName)
    {
        // Any store failure becomes a NotOpened result with the exception message as the reason.
        try
        {
            // Removing every rule with this name before adding keeps reruns from piling up copies.
            // The check below requires exactly one rule to remain.
            store.RemoveAll(RuleName);
            // A blank legacy service name skips the migration cleanup.
            if (!string.IsNullOrWhiteSpace(legacyServiceName))
                store.RemoveAll(LegacyRuleName(legacyServiceName));

            var expected = Expected(port);
            store.Add(expected);

            var registradas = store.Find(RuleName);
            // The rule is read back from the store so that a silent write failure is caught. Name
            // is not compared because Find already matched it ignoring case.
            if (registradas.Count != 1 || !Matches(registradas[0], expected))
                return NotOpened(port, "la regla no quedó registrada");

            // A public profile still counts as Opened: the rule exists, but PublicNetwork
            // tells the caller to warn the user. With CurrentProfiles 0x2|0x4 = 6, the bit test is
            // non-zero and the warning branch runs.
            return (store.CurrentProfiles & ProfilePublic) != 0
                ? new FirewallRuleResult(
                    Opened: true,
                    PublicNetwork: true,
                    Message: $"Se abrió el puerto {port} del firewall para las redes privadas, pero Windows marca esta red como pública y ahí la regla no se aplica. " +
                             "Para que las otras PC se conecten, cambiá la red a privada: Configuración › Red e Internet › propiedades de la red › Red privada.")
                : new FirewallRuleResult(
                    Opened: true,
                    PublicNetwork: false,
                    Message: $"Se abrió el puerto {port} del firewall de Windows solo para las PC de esta red.");
        }
        catch (Exception ex)
        {
            return NotOpened(port, ex.Message);
        }
    }

    private static bool Matches(FirewallRuleSpec actual, FirewallRuleSpec expected) =>
        actual.Port == expected.Port &&
        string.Equals(
            actual.RemoteAddresses,
            expected.RemoteAddresses,
            StringComparison.OrdinalIgnoreCase) &&
        actual.Profiles == expected.Profiles &&
        actual.Enabled && actual.Inbound && actual.Allow &&
        actual.Protocol == expected.Protocol;

    /// <summary>
    /// The trailing period is trimmed because the reason sits inside parentheses before another
    /// sentence.
    /// </summary>
    private static FirewallRuleResult NotOpened(int port, string reason) =>
        new(
            Opened: false,
            PublicNetwork: false,
            Message: $"No se pudo abrir el puerto {port} en el firewall de Windows ({reason.TrimEnd('.')}). " +
                     $"Las otras PC no se van a poder conectar hasta que lo abras a mano: Firewall de Windows › Configuración avanzada › Reglas de entrada › Nueva regla › Puerto TCP {port}.");

    private sealed class ComFirewallRuleStore : IFirewallRuleStore
    {
        private const int DirectionIn = 1;
        private const int ActionAllow = 1;

        private readonly dynamic _policy;

        public ComFirewallRuleStore()
        {
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2")
                ?? throw new InvalidOperationException("el firewall de Windows no está disponible");
            _policy = Activator.CreateInstance(policyType)!;
        }

        public int CurrentProfiles => (int)_policy.CurrentProfileTypes;

        public int RemoveAll(string name)
        {
            // The matches are counted first and Remove is called once per match, so every
            // duplicate with this name goes.
            var existentes = Find(name).Count;
            for (var i = 0; i < existentes; i++)
                _policy.Rules.Remove(name);
            return existentes;
        }

        public void Add(FirewallRuleSpec rule)
        {
            var ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule")
                ?? throw new InvalidOperationException("el firewall de Windows no está disponible");
            dynamic nueva = Activator.CreateInstance(ruleType)!;
            nueva.Name = rule.Name;
            nueva.Description = "Permite que las PC del local usen el servidor de PRIRATO.";
            nueva.Protocol = rule.Protocol;
            nueva.LocalPorts = rule.Port.ToString();
            nueva.RemoteAddresses = rule.RemoteAddresses;
            // 2 is used for the outbound direction and 0 below for block; this code only ever
            // writes inbound allow.
            nueva.Direction = rule.Inbound ? DirectionIn : 2;
            nueva.Action = rule.Allow ? ActionAllow : 0;
            nueva.Profiles = rule.Profiles;
            nueva.Enabled = rule.Enabled;
            _policy.Rules.Add(nueva);
        }

        public IReadOnlyList<FirewallRuleSpec> Find(string name)
        {
            var rules = new List<FirewallRuleSpec>();
            // The COM collection is cast to IEnumerable so foreach works on the dynamic value.
            foreach (dynamic rule in (System.Collections.IEnumerable)_policy.Rules)
            {
                if (!string.Equals((string)rule.Name, name, StringComparison.OrdinalIgnoreCase))
                    continue;

                // A null LocalPorts or RemoteAddresses is read as empty so the parse and compare
                // don't throw.
                var ports = (string)rule.LocalPorts ?? string.Empty;
                // Only the first entry of a comma list is parsed. An empty or non-numeric value
                // gives port 0, which then fails Matches.
                var port = int.TryParse(ports.Split(',').FirstOrDefault(), out var parsed)
                    ? parsed
                    : 0;
                var remotos = (string)rule.RemoteAddresses ?? string.Empty;
                rules.Add(new FirewallRuleSpec(
                    Name: (string)rule.Name,
                    Port: port,
                    RemoteAddresses: remotos,
                    Profiles: (int)rule.Profiles,
                    Enabled: (bool)rule.Enabled,
                    Inbound: (int)rule.Direction == DirectionIn,
                    Allow: (int)rule.Action == ActionAllow,
                    Protocol: (int)rule.Protocol));
            }
            return rules;
        }
    }
}
