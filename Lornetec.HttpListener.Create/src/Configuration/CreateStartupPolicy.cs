/*
 * Declares the single switch for launching the tray at every sign-in, kept under the
 * Create\Startup namespace. It defaults to false.
 */
using Lornetec.Settings;
using Lornetec.Settings.Policy;

namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>Policies that shape the tray service's startup behaviour.</summary>
    internal static class CreateStartupPolicy
    {
        /// <summary>
        /// Declared before StartWithWindows because static initializers run in textual order, and
        /// Settings.Bool needs this field to be non-null.
        /// </summary>
        private static readonly SettingsNamespace Settings = new SettingsNamespace("Create\\Startup");

        /// <summary>Launch the tray at every sign-in.</summary>
        [ManagedPolicy(PolicyName = "StartWithWindows", DisplayNameKey = "StartWithWindows", ExplainTextKey = "StartWithWindows_Explain",
            SupportedOn = "WellaNor_1_1",
            PolicyClass = PolicyClass.User)]
        public static readonly BooleanSetting StartWithWindows = Settings.Bool("StartWithWindows", defaultValue: false, scope: TierScope.PolicyAndMachine);
    }
}
