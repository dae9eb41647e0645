namespace sistemaStock.Helpers;

/// <summary>
/// Si esta versión del programa puede trabajar con la base compartida: al día, o desactualizada
/// frente a la versión que exige el piso de MySQL o el mínimo de la Nube.
/// </summary>
public sealed class ClientCompatibilityStatus
{
    private ClientCompatibilityStatus(
        bool requiresUpdate,
        Version currentAppVersion,
        Version latestKnownVersion,
        string? latestDeviceName,
        string? userMessage,
        CompatibilityRestrictionSource source)
    {
        RequiresUpdate = requiresUpdate;
        CurrentAppVersion = currentAppVersion;
        LatestKnownVersion = latestKnownVersion;
        LatestDeviceName = latestDeviceName;
        UserMessage = userMessage;
        Source = source;
    }

    public bool RequiresUpdate { get; }
    public Version CurrentAppVersion { get; }

    /// <summary>La versión más nueva que exige la restricción (igual a la actual si está al día).</summary>
    public Version LatestKnownVersion { get; }

    /// <summary>El equipo que subió el piso de versión, si se conoce.</summary>
    public string? LatestDeviceName { get; }

    public string? UserMessage { get; }
    public CompatibilityRestrictionSource Source { get; }

    public static ClientCompatibilityStatus UpToDate(Version currentVersion)
        => new(false, currentVersion, currentVersion, null, null, CompatibilityRestrictionSource.None);

    public static ClientCompatibilityStatus Outdated(
        Version currentVersion,
        Version requiredVersion,
        string? deviceName,
        string userMessage,
        CompatibilityRestrictionSource source)
        => new(true, currentVersion, requiredVersion, deviceName, userMessage, source);
}
