using Lornetec.Settings;

namespace Lornetec.Licensing.Activation.ProductKeys;

/// <summary>The policy reader for this machine.</summary>
public static class ProductKeyPolicyReaderFactory
{
    public static IProductKeyPolicyReader Current { get; } = new SettingsPolicyReader();

    /// <summary>The ProductKey setting of the namespace, as the firm's policy or the machine sets it.</summary>
    private sealed class SettingsPolicyReader : IProductKeyPolicyReader
    {
        public IEnumerable<string> ReadPolicyKeys(string policyNamespace)
        {
            string value = new SettingsNamespace(policyNamespace)
                .LoadString("ProductKey", "", TierScope.PolicyAndMachine, false).Value;
            return string.IsNullOrWhiteSpace(value) ? [] : [value.Trim()];
        }
    }
}
