/*
 * Declares the single switch for whether the tray updates itself, kept under the Create\Updates
 * namespace. It defaults to true, so updating is on unless a value is set.
 */
using Lornetec.Settings;
using Lornetec.Settings.Policy;

namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>Policies for whether the workstation updates itself.</summary>
    internal static class CreateUpdatesPolicy
    {
        /// <summary>
        /// Placed above AutomaticUpdates because static fields initialize top to bottom, and
        /// Settings.Bool needs this field to exist already.
        /// </summary>
        private static readonly SettingsNamespace Settings = new SettingsNamespace("Create\\Updates");

        /// <summary>Whether the tray updates itself.</summary>
        [ManagedPolicy(PolicyName = "AutomaticUpdates", DisplayNameKey = "AutomaticUpdates", ExplainTextKey = "AutomaticUpdates_Explain",
            SupportedOn = "WellaNor_1_1",
            PolicyClass = PolicyClass.Machine)]
        public static readonly BooleanSetting AutomaticUpdates = Settings.Bool(
            "AutomaticUpdates",
            defaultValue: true,
            scope: TierScope.PolicyAndMachine
        );
    }
}
