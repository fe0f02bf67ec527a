namespace Lornetec.HttpListener.Create.Admx;

internal static class CreateAdminTemplates
{
    public const string Category = "Category_WellaNor";

    public const string SupportedOn = "SupportedOn_WellaNor_1_1";

    public const string SupportedOn_1_1_7 = "SupportedOn_WellaNor_1_1_7";

    public const string SupportedOn_1_1_27 = "SupportedOn_WellaNor_1_1_27";

    public const string DocumentAnswers = "DocumentAnswers";

    public const string DocumentAnswers_Explain = "DocumentAnswers_Explain";

    public const string DocumentAnswers_Label = "DocumentAnswers_Label";

    public const string DocumentAnswers_All = "DocumentAnswers_All";

    public const string DocumentAnswers_Printed = "DocumentAnswers_Printed";

    public const string DocumentAnswers_None = "DocumentAnswers_None";

    public const string TemplateLibrary = "TemplateLibrary";

    public const string TemplateLibrary_Explain = "TemplateLibrary_Explain";

    public const string TemplateLibrary_Label = "TemplateLibrary_Label";

    public const string TemplateLibraries = "TemplateLibraries";

    public const string TemplateLibraries_Explain = "TemplateLibraries_Explain";

    public const string TemplateLibraries_Label = "TemplateLibraries_Label";
    public const string MatterListSite = "MatterListSite";

    public const string MatterListSite_Explain = "MatterListSite_Explain";

    public const string MatterListSite_Label = "MatterListSite_Label";

    public const string MatterListName = "MatterListName";

    public const string MatterListName_Explain = "MatterListName_Explain";

    public const string MatterListName_Label = "MatterListName_Label";

    public const string MatterSources = "MatterSources";

    public const string MatterSources_Explain = "MatterSources_Explain";

    public const string MatterSources_Label = "MatterSources_Label";
    public const string FilingTarget = "FilingTarget";

    public const string FilingTarget_Explain = "FilingTarget_Explain";

    public const string FilingTarget_Label = "FilingTarget_Label";

    public const string DirectorySource = "DirectorySource";

    public const string DirectorySource_Explain = "DirectorySource_Explain";

    public const string DirectorySource_Label = "DirectorySource_Label";

    public const string DirectoryServer = "DirectoryServer";

    public const string DirectoryServer_Explain = "DirectoryServer_Explain";

    public const string DirectoryServer_Label = "DirectoryServer_Label";

    public const string DirectorySearchBase = "DirectorySearchBase";

    public const string DirectorySearchBase_Explain = "DirectorySearchBase_Explain";

    public const string DirectorySearchBase_Label = "DirectorySearchBase_Label";

    public const string DirectoryAdmissionAttribute = "DirectoryAdmissionAttribute";

    public const string DirectoryAdmissionAttribute_Explain = "DirectoryAdmissionAttribute_Explain";

    public const string DirectoryAdmissionAttribute_Label = "DirectoryAdmissionAttribute_Label";

    public const string OwnerTools = "OwnerTools";

    public const string OwnerTools_Explain = "OwnerTools_Explain";

    public const string FirmLogFolder = "FirmLogFolder";

    public const string FirmLogFolder_Explain = "FirmLogFolder_Explain";

    public const string FirmLogFolder_Label = "FirmLogFolder_Label";

    public const string FirmLogMatters = "FirmLogMatters";

    public const string FirmLogMatters_Explain = "FirmLogMatters_Explain";

    public const string OneDriveFallback = "OneDriveFallback";

    public const string OneDriveFallback_Explain = "OneDriveFallback_Explain";

    public const string DocId = "DocId";

    public const string DocId_Explain = "DocId_Explain";

    public const string DocIdFormat = "DocIdFormat";

    public const string DocIdFormat_Explain = "DocIdFormat_Explain";

    public const string DocIdFormat_Label = "DocIdFormat_Label";

    public const string DocIdPlacement = "DocIdPlacement";

    public const string DocIdPlacement_Explain = "DocIdPlacement_Explain";

    public const string DocIdPlacement_Label = "DocIdPlacement_Label";

    public const string DocIdStyle = "DocIdStyle";

    public const string DocIdStyle_Explain = "DocIdStyle_Explain";

    public const string DocIdStyle_Label = "DocIdStyle_Label";

    public const string DocIdOldStamps = "DocIdOldStamps";

    public const string DocIdOldStamps_Explain = "DocIdOldStamps_Explain";

    public const string DocIdOldStamps_Label = "DocIdOldStamps_Label";

    public const string DocIdOldStampFields = "DocIdOldStampFields";

    public const string DocIdOldStampFields_Explain = "DocIdOldStampFields_Explain";

    public const string DocIdOldStampFields_Label = "DocIdOldStampFields_Label";

    public const string FourEyes = "FourEyes";

    public const string FourEyes_Explain = "FourEyes_Explain";

    public const string LockedMacroSource = "LockedMacroSource";

    public const string LockedMacroSource_Explain = "LockedMacroSource_Explain";

    public const string AutomaticUpdates = "AutomaticUpdates";

    public const string AutomaticUpdates_Explain = "AutomaticUpdates_Explain";

    public const string StartWithWindows = "StartWithWindows";

    public const string StartWithWindows_Explain = "StartWithWindows_Explain";

    public const string SendErrorReports = "SendErrorReports";

    public const string SendErrorReports_Explain = "SendErrorReports_Explain";

    public const string SendUsageStatistics = "SendUsageStatistics";

    public const string SendUsageStatistics_Explain = "SendUsageStatistics_Explain";

    public const string ProductKey = "ProductKey";

    public const string ProductKey_Explain = "ProductKey_Explain";

    public const string ProductKey_Label = "ProductKey_Label";

    public static System.Resources.ResourceManager ResourceManager { get; } =
        new System.Resources.ResourceManager("Lornetec.HttpListener.Create.Admx.CreateAdminTemplates", typeof(CreateAdminTemplates).Assembly);
}
