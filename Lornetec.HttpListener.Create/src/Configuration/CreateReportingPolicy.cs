/*
 * Declares two machine-class switches under the Create\Reporting namespace: one allows error
 * reports and the other allows usage statistics. Both default to true, so when no value is set,
 * both kinds of telemetry are allowed.
 */
using Lornetec.Settings;
using Lornetec.Settings.Policy;

namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>Policies that shape what the desktop service sends as telemetry.</summary>
    internal static class CreateReportingPolicy
    {
        /// <summary>
        /// Must stay above the two settings below. Static fields initialize in textual order, and
        /// each Settings.Bool call needs this instance already built.
        /// </summary>
        private static readonly SettingsNamespace Settings = new SettingsNamespace("Create\\Reporting");

        /// <summary>Allow error reports to be sent.</summary>
        [ManagedPolicy(PolicyName = "SendErrorReports", DisplayNameKey = "SendErrorReports", ExplainTextKey = "SendErrorReports_Explain",
            SupportedOn = "WellaNor_1_1",
            PolicyClass = PolicyClass.Machine)]
        public static readonly BooleanSetting SendErrorReports = Settings.Bool(
            "SendErrorReports",
            defaultValue: true,
            scope: TierScope.PolicyAndMachine
        );

        /// <summary>Allow usage statistics to be sent.</summary>
        [ManagedPolicy(PolicyName = "SendUsageStatistics", DisplayNameKey = "SendUsageStatistics", ExplainTextKey = "SendUsageStatistics_Explain",
            SupportedOn = "WellaNor_1_1",
            PolicyClass = PolicyClass.Machine)]
        public static readonly BooleanSetting SendUsageStatistics = Settings.Bool(
            "SendUsageStatistics",
            defaultValue: true,
            scope: TierScope.PolicyAndMachine
        );
    }
}
