namespace Lornetec.Settings.Policy;

/// <summary>
/// Marks a setting as one an administrator can pin through a managed (group) policy, and names the
/// policy and its display strings for the administrative template.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ManagedPolicyAttribute : Attribute
{
    public string PolicyName { get; set; } = string.Empty;

    public string DisplayNameKey { get; set; } = string.Empty;

    public string ExplainTextKey { get; set; } = string.Empty;

    /// <summary>The label of the value's box, for a text or enum policy.</summary>
    public string? PresentationLabelKey { get; set; }

    /// <summary>The id of the supported-on level the policy first applies to.</summary>
    public string SupportedOn { get; set; } = string.Empty;

    public PolicyClass PolicyClass { get; set; }

    /// <summary>The display keys of an enum policy's items, in the enum's order.</summary>
    public string[]? EnumItemKeys { get; set; }

    /// <summary>The longest text a text policy takes; 0 for no limit.</summary>
    public int MaxLength { get; set; }

    /// <summary>Whether a text policy is edited in a multi-line box.</summary>
    public bool IsLargeText { get; set; }
}
