/*
 * Declares the one machine-class policy that decides what is kept of a sent working document's
 * answers, stored under the Create\Documents namespace and defaulting to Printed. Wire turns a
 * DocumentAnswersKept value into the lowercase word for it.
 */
using Lornetec.Settings;
using Lornetec.Settings.Policy;

namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>Policies for the working copy a user produces from a template.</summary>
    internal static class CreateDocumentsPolicy
    {
        /// <summary>
        /// Any value outside the three named members, such as (DocumentAnswersKept)7, gives
        /// "printed". That matches the setting's default, so a caller always gets one of the three
        /// words.
        /// </summary>
        public static string Wire(DocumentAnswersKept kept) => kept switch
        {
            DocumentAnswersKept.Printed => "printed",
            DocumentAnswersKept.None => "none",
            DocumentAnswersKept.All => "all",
            _ => "printed"
        };

        /// <summary>
        /// Static fields initialize in the order they are written, so this must stay above Answers.
        /// If it were moved below, Settings would still be null when Answers is built.
        /// </summary>
        private static readonly SettingsNamespace Settings = new SettingsNamespace("Create\\Documents");

        /// <summary>What is kept of a working document's answers once it has been sent.</summary>
        [ManagedPolicy(PolicyName = "DocumentAnswers", DisplayNameKey = "DocumentAnswers", ExplainTextKey = "DocumentAnswers_Explain",
            PresentationLabelKey = "DocumentAnswers_Label",
            SupportedOn = "WellaNor_1_1_7",
            PolicyClass = PolicyClass.Machine,
            EnumItemKeys = new[] { "DocumentAnswers_All", "DocumentAnswers_Printed", "DocumentAnswers_None" })]
        public static readonly EnumSetting<DocumentAnswersKept> Answers = Settings.Enum(
            "Answers",
            DocumentAnswersKept.Printed,
            scope: TierScope.PolicyAndMachine
        );
    }
}
