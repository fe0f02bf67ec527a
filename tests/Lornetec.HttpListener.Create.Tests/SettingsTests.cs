using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Tests;

public class SettingsTests
{
    /// <summary>Here no tier holds a value (there is no registry on Linux), so each policy reads its default and nothing is pinned.</summary>
    [Fact]
    public void UnsetPoliciesGiveTheirDefaultsAndAreNotPinned()
    {
        Assert.True(CreateReportingPolicy.SendErrorReports.Value);
        Assert.False(CreateReportingPolicy.SendErrorReports.IsReadOnly);
        Assert.False(CreateAuthoringPolicy.FourEyes.Value);
        Assert.Equal(DocumentAnswersKept.Printed, CreateDocumentsPolicy.Answers.Value);
        Assert.Equal("printed", CreateDocumentsPolicy.Wire(CreateDocumentsPolicy.Answers.Value));
        Assert.Equal("", CreateFilingPolicy.Target.Value);
        Assert.False(CreateLicensingPolicy.ProductKey.IsReadOnly);
    }
}
