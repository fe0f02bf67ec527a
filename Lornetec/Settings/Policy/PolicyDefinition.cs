namespace Lornetec.Settings.Policy;

/// <summary>What an administrative template (ADMX, with its ADML strings) is rendered from.</summary>
public sealed class PolicyDefinition
{
    public string TargetNamespace { get; init; } = string.Empty;

    public string TargetPrefix { get; init; } = string.Empty;

    /// <summary>The file name, without extension, of the rendered ADMX and ADML.</summary>
    public string OutputBaseName { get; init; } = string.Empty;

    public List<PolicyCategory> Categories { get; } = new();

    public List<PolicySupportedOn> SupportedOn { get; } = new();

    /// <summary>Each type whose <see cref="ManagedPolicyAttribute"/> settings are written under its registry key.</summary>
    public List<PolicyRegistryType> RegistryTypes { get; } = new();
}

/// <summary>A category policies are shown under, with the key of its display name.</summary>
public sealed record PolicyCategory(string Name, string DisplayNameKey);

/// <summary>A supported-on level, with the key of its display text.</summary>
public sealed record PolicySupportedOn(string Id, string DisplayNameKey);

/// <summary>A type holding managed-policy settings, and the registry key they are written under.</summary>
public sealed record PolicyRegistryType(string RegistryKey, Type Type);
