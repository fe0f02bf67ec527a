using Lornetec.Settings;
using Lornetec.Settings.Policy;

namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>Policies that concern the software's licensing and registration.</summary>
    internal static class CreateLicensingPolicy
    {
        /// <summary>
        /// This is the root Create namespace rather than a sub-path, so ProductKey sits beside the
        /// other Create namespaces instead of inside one of them.
        /// </summary>
        private static readonly SettingsNamespace Settings = new SettingsNamespace("Create");

        /// <summary>
        /// The firm's product key. An empty value means "no key provisioned".
        /// </summary>
        [ManagedPolicy(PolicyName = "ProductKey", DisplayNameKey = "ProductKey", ExplainTextKey = "ProductKey_Explain",
            PresentationLabelKey = "ProductKey_Label",
            SupportedOn = "WellaNor_1_1",
            PolicyClass = PolicyClass.Machine,
            MaxLength = 29)]
        public static readonly StringSetting ProductKey = Settings.LoadString(
            "ProductKey",
            defaultValue: "",
            scope: TierScope.PolicyAndMachine,
            periodic: false
        );
    }
}
