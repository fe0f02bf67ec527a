/*
 * Describes the WellaNor ADMX in one static PolicyDefinition: its namespace, prefix and output
 * file name, one category, three supported-on levels and eleven registry types. Each category and
 * supported-on entry pairs an ADMX id with the name of a string in CreateAdminTemplates'
 * resources, so the display text is held in resources while the ids stay fixed here.
 */
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Properties;
using Lornetec.Settings.Policy;

namespace Lornetec.HttpListener.Create.Admx;

/// <summary>What the Create ADMX renders, described once: its category, the supported-on levels and the policy
/// types written under each registry key.</summary>
internal static class CreateAdmxDefinition
{
    /// <summary>
    /// The ADMX id of the 1.1 level; its text is the resource named by
    /// CreateAdminTemplates.SupportedOn, whose key adds a SupportedOn_ prefix to this id.
    /// </summary>
    public const string SupportedOn_1_1 = "WellaNor_1_1";

    public const string SupportedOn_1_1_7 = "WellaNor_1_1_7";

    public const string SupportedOn_1_1_27 = "WellaNor_1_1_27";

    /// <summary>
    /// Registry paths are relative; CreateLicensingPolicy sits at Create itself and each of the
    /// other ten policy types under its own Create subkey.
    /// </summary>
    public static readonly PolicyDefinition Definition = new()
    {
        TargetNamespace = "Lornetec.Policies.WellaNor",
        TargetPrefix = "wellanor",
        OutputBaseName = "WellaNor",
        Categories = { new PolicyCategory("WellaNor", CreateAdminTemplates.Category) },
        SupportedOn =
        {
            new PolicySupportedOn(SupportedOn_1_1, CreateAdminTemplates.SupportedOn),
            new PolicySupportedOn(SupportedOn_1_1_7, CreateAdminTemplates.SupportedOn_1_1_7),
            new PolicySupportedOn(SupportedOn_1_1_27, CreateAdminTemplates.SupportedOn_1_1_27),
        },
        RegistryTypes =
        {
            new PolicyRegistryType("Create", typeof(CreateLicensingPolicy)),
            new PolicyRegistryType(@"Create\Library", typeof(CreateLibraryPolicy)),
            new PolicyRegistryType(@"Create\Matters", typeof(CreateMattersPolicy)),
            new PolicyRegistryType(@"Create\Filing", typeof(CreateFilingPolicy)),
            new PolicyRegistryType(@"Create\Directory", typeof(CreateDirectoryPolicy)),
            new PolicyRegistryType(@"Create\Log", typeof(CreateLogPolicy)),
            new PolicyRegistryType(@"Create\Authoring", typeof(CreateAuthoringPolicy)),
            new PolicyRegistryType(@"Create\Updates", typeof(CreateUpdatesPolicy)),
            new PolicyRegistryType(@"Create\Startup", typeof(CreateStartupPolicy)),
            new PolicyRegistryType(@"Create\Reporting", typeof(CreateReportingPolicy)),
            new PolicyRegistryType(@"Create\Documents", typeof(CreateDocumentsPolicy))
        }
    };
}
