using Lornetec.Settings;
using Lornetec.Settings.Policy;

namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>Policies that send every filing and edit somewhere other than the service log.</summary>
    internal static class CreateLogPolicy
    {
        /// <summary>
        /// These are stored under Create\Log. Folder defaults to an empty string and Matters
        /// defaults to off, so per-matter grouping needs an explicit setting. Both are
        /// PolicyAndMachine and Machine-class.
        /// </summary>
        private static readonly SettingsNamespace Settings = new SettingsNamespace("Create\\Log");

        /// <summary>The folder the filing and edit records are written to.</summary>
        [ManagedPolicy(PolicyName = "FirmLogFolder", DisplayNameKey = "FirmLogFolder", ExplainTextKey = "FirmLogFolder_Explain",
            PresentationLabelKey = "FirmLogFolder_Label",
            SupportedOn = "WellaNor_1_1_7",
            PolicyClass = PolicyClass.Machine)]
        public static readonly StringSetting Folder = Settings.LoadString("Folder", defaultValue: "", scope: TierScope.PolicyAndMachine, periodic: false);

        /// <summary>Group the records into a folder per matter.</summary>
        [ManagedPolicy(PolicyName = "FirmLogMatters", DisplayNameKey = "FirmLogMatters", ExplainTextKey = "FirmLogMatters_Explain",
            SupportedOn = "WellaNor_1_1_7",
            PolicyClass = PolicyClass.Machine)]
        public static readonly BooleanSetting Matters = Settings.Bool("Matters", defaultValue: false, scope: TierScope.PolicyAndMachine);
    }
}
