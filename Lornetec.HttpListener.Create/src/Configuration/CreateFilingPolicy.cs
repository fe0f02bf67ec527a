/*
 * Declares the machine-class filing policies under the Create\Filing namespace. They are a filing
 * target string, a OneDrive fallback switch that defaults to true, and a reference-number group.
 * The group is the DocId switch plus five strings for its format, placement and style, for how an
 * earlier stamp is treated, and for which fields count as one. DocId defaults to false and every
 * string defaults to empty. With nothing set, no reference number is asked for and no target is
 * named. The strings are read through LoadString with periodic: false, while the three switches
 * come from Bool.
 */
using Lornetec.Settings;
using Lornetec.Settings.Policy;

namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>Policies that shape OWA and Outlook filing.</summary>
    internal static class CreateFilingPolicy
    {
        /// <summary>
        /// The doubled backslash in the literal is a C# escape, so the namespace name holds a
        /// single backslash between Create and Filing. Static fields initialize in the order they
        /// are written, so this field has to stay above all eight settings below. If it came after
        /// them, each Settings.Bool or Settings.LoadString call would run while Settings is still
        /// null, and the type initializer would throw. Every setting here pairs
        /// TierScope.PolicyAndMachine with PolicyClass.Machine, and a new one placed in this group
        /// would sit most naturally beside them with the same pair.
        /// </summary>
        private static readonly SettingsNamespace Settings = new SettingsNamespace("Create\\Filing");

        /// <summary>Where filing should go.</summary>
        [ManagedPolicy(PolicyName = "FilingTarget", DisplayNameKey = "FilingTarget", ExplainTextKey = "FilingTarget_Explain",
            PresentationLabelKey = "FilingTarget_Label",
            SupportedOn = "WellaNor_1_1",
            PolicyClass = PolicyClass.Machine)]
        public static readonly StringSetting Target = Settings.LoadString(
            "Target",
            defaultValue: "",
            scope: TierScope.PolicyAndMachine,
            periodic: false
        );

        /// <summary>Fall back to OneDrive SharePoint when a folder is not in Outlook or OWA.</summary>
        [ManagedPolicy(PolicyName = "OneDriveFallback", DisplayNameKey = "OneDriveFallback", ExplainTextKey = "OneDriveFallback_Explain",
            SupportedOn = "WellaNor_1_1_7",
            PolicyClass = PolicyClass.Machine)]
        public static readonly BooleanSetting OneDrive = Settings.Bool("OneDrive", defaultValue: true, scope: TierScope.PolicyAndMachine);
        /// <summary>Put a reference number on the filed copy.</summary>
        [ManagedPolicy(PolicyName = "DocId", DisplayNameKey = "DocId", ExplainTextKey = "DocId_Explain",
            SupportedOn = "WellaNor_1_1_27",
            PolicyClass = PolicyClass.Machine)]
        public static readonly BooleanSetting DocId = Settings.Bool("DocId", defaultValue: false, scope: TierScope.PolicyAndMachine);
        /// <summary>The format of the reference number.</summary>
        [ManagedPolicy(PolicyName = "DocIdFormat", DisplayNameKey = "DocIdFormat", ExplainTextKey = "DocIdFormat_Explain",
            PresentationLabelKey = "DocIdFormat_Label",
            SupportedOn = "WellaNor_1_1_27",
            PolicyClass = PolicyClass.Machine)]
        public static readonly StringSetting DocIdFormat = Settings.LoadString("DocIdFormat", defaultValue: "", scope: TierScope.PolicyAndMachine, periodic: false);
        /// <summary>Where the reference number goes.</summary>
        [ManagedPolicy(PolicyName = "DocIdPlacement", DisplayNameKey = "DocIdPlacement", ExplainTextKey = "DocIdPlacement_Explain",
            PresentationLabelKey = "DocIdPlacement_Label",
            SupportedOn = "WellaNor_1_1_27",
            PolicyClass = PolicyClass.Machine)]
        public static readonly StringSetting DocIdPlacement = Settings.LoadString("DocIdPlacement", defaultValue: "", scope: TierScope.PolicyAndMachine, periodic: false);
        /// <summary>How the reference number is written.</summary>
        [ManagedPolicy(PolicyName = "DocIdStyle", DisplayNameKey = "DocIdStyle", ExplainTextKey = "DocIdStyle_Explain",
            PresentationLabelKey = "DocIdStyle_Label",
            SupportedOn = "WellaNor_1_1_27",
            PolicyClass = PolicyClass.Machine)]
        public static readonly StringSetting DocIdStyle = Settings.LoadString("DocIdStyle", defaultValue: "", scope: TierScope.PolicyAndMachine, periodic: false);
        /// <summary>How a reference number that is already there is treated when the document is filed again.</summary>
        [ManagedPolicy(PolicyName = "DocIdOldStamps", DisplayNameKey = "DocIdOldStamps", ExplainTextKey = "DocIdOldStamps_Explain",
            PresentationLabelKey = "DocIdOldStamps_Label",
            SupportedOn = "WellaNor_1_1_27",
            PolicyClass = PolicyClass.Machine)]
        public static readonly StringSetting DocIdOldStamps = Settings.LoadString("DocIdOldStamps", defaultValue: "", scope: TierScope.PolicyAndMachine, periodic: false);
        /// <summary>Which fields count as an earlier stamp.</summary>
        [ManagedPolicy(PolicyName = "DocIdOldStampFields", DisplayNameKey = "DocIdOldStampFields", ExplainTextKey = "DocIdOldStampFields_Explain",
            PresentationLabelKey = "DocIdOldStampFields_Label",
            SupportedOn = "WellaNor_1_1_27",
            PolicyClass = PolicyClass.Machine)]
        public static readonly StringSetting DocIdOldStampFields = Settings.LoadString("DocIdOldStampFields", defaultValue: "", scope: TierScope.PolicyAndMachine, periodic: false);
    }
}
