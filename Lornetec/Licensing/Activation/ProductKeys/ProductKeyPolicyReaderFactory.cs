using Microsoft.Win32;

namespace Lornetec.Licensing.Activation.ProductKeys;

/// <summary>The policy reader for this machine.</summary>
public static class ProductKeyPolicyReaderFactory
{
    public static IProductKeyPolicyReader Current { get; } = new RegistryPolicyReader();

    /// <summary>
    /// Group policy: the ProductKey value under HKLM\SOFTWARE\Policies\Lornetec\&lt;namespace&gt;.
    /// Outside Windows there is no group policy, so no keys.
    /// </summary>
    private sealed class RegistryPolicyReader : IProductKeyPolicyReader
    {
        public IEnumerable<string> ReadPolicyKeys(string policyNamespace)
        {
            if (!OperatingSystem.IsWindows())
            {
                return [];
            }

            using RegistryKey? key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Policies\Lornetec\{policyNamespace}");
            return key?.GetValue("ProductKey") is string value && !string.IsNullOrWhiteSpace(value) ? [value.Trim()] : [];
        }
    }
}
