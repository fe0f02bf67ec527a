using Lornetec.Settings;
using Lornetec.Settings.Policy;

namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>Policies that shape how a template is written.</summary>
    internal static class CreateAuthoringPolicy
    {
        /// <summary>
        /// Every setting here is stored under Create\Authoring, scoped PolicyAndMachine and marked
        /// PolicyClass.Machine. Owner tools are on by default. FourEyes and LockedMacroSource are
        /// off by default, so self-approval is allowed and the template-source controls stay
        /// visible unless one of them is set.
        /// </summary>
        private static readonly SettingsNamespace Settings = new SettingsNamespace("Create\\Authoring");

        /// <summary>
        /// Whether the task pane owns the controls that alter the template itself —
        /// conditions, clauses and lists.
        /// </summary>
        [ManagedPolicy(PolicyName = "OwnerTools", DisplayNameKey = "OwnerTools", ExplainTextKey = "OwnerTools_Explain",
            SupportedOn = "WellaNor_1_1",
            PolicyClass = PolicyClass.Machine)]
        public static readonly BooleanSetting OwnerTools = Settings.Bool(
            "OwnerTools",
            defaultValue: true,
            scope: TierScope.PolicyAndMachine
        );

        /// <summary>Whether owner self-approval is prevented.</summary>
        [ManagedPolicy(PolicyName = "FourEyes", DisplayNameKey = "FourEyes", ExplainTextKey = "FourEyes_Explain",
            SupportedOn = "WellaNor_1_1_7",
            PolicyClass = PolicyClass.Machine)]
        public static readonly BooleanSetting FourEyes = Settings.Bool("FourEyes", defaultValue: false, scope: TierScope.PolicyAndMachine);

        /// <summary>Whether the task pane's template-source controls are hidden.</summary>
        [ManagedPolicy(PolicyName = "LockedMacroSource", DisplayNameKey = "LockedMacroSource", ExplainTextKey = "LockedMacroSource_Explain",
            SupportedOn = "WellaNor_1_1_7",
            PolicyClass = PolicyClass.Machine)]
        public static readonly BooleanSetting LockedMacroSource = Settings.Bool("LockedMacroSource", defaultValue: false, scope: TierScope.PolicyAndMachine);
    }
}
