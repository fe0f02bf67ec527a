/*
 * Reads every policy with no tier holding a value and checks its default and that nothing is
 * pinned. Then writes user-tier licence activation settings through one
 * CreateLicenseActivationSettings and reads them back through a fresh instance.
 */
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.Licensing.Activation.ProductKeys;

namespace Lornetec.HttpListener.Create.Tests;

public class SettingsTests
{
    /// <summary>Here no tier holds a value (there is no registry on Linux), so each policy reads its default and nothing is pinned.</summary>
    [Fact]
    public void UnsetPoliciesGiveTheirDefaultsAndAreNotPinned()
    {
        // Defaults: error reports on, four-eyes off, answers kept as Printed, filing target empty.
        Assert.True(CreateReportingPolicy.SendErrorReports.Value);
        Assert.False(CreateReportingPolicy.SendErrorReports.IsReadOnly);
        Assert.False(CreateAuthoringPolicy.FourEyes.Value);
        Assert.Equal(DocumentAnswersKept.Printed, CreateDocumentsPolicy.Answers.Value);
        // Wire gives the string form of the Printed value.
        Assert.Equal("printed", CreateDocumentsPolicy.Wire(CreateDocumentsPolicy.Answers.Value));
        Assert.Equal("", CreateFilingPolicy.Target.Value);
        Assert.False(CreateLicensingPolicy.ProductKey.IsReadOnly);
        // Pinned returns null for a key no policy sets.
        ICreatePolicy policy = new RegistryCreatePolicy();
        Assert.Null(policy.Pinned(CreateSettingKeys.ErrorReports));
        Assert.Null(policy.Pinned(CreateSettingKeys.DocumentAnswers));
    }

    /// <summary>User-tier settings read empty until written, then keep what was written for the running process.</summary>
    [Fact]
    public void UserTierSettingsReadTheirDefaultUntilWrittenThenWhatWasWritten()
    {
        var settings = new CreateLicenseActivationSettings();
        // An unset trial reads as an empty string, not null. The origin defaults to Application,
        // and the last validation is null.
        Assert.Equal("", settings.GetTrialSettingForProductId("settings-tests"));
        Assert.Equal(ProductKeyOrigin.Application, settings.GetActivationKeyOrigin());
        Assert.Null(settings.GetLastLicenseValidation());

        var at = new DateTime(2026, 3, 1, 9, 30, 0, DateTimeKind.Utc);
        settings.SetTrialSettingForProductId("settings-tests", "used");
        settings.SaveActivationKeyOrigin(ProductKeyOrigin.ManagedString);
        settings.SetLastLicenseValidation(at);

        // A second instance reads the written values, so they outlive the instance that wrote
        // them. Another product id still reads empty.
        var again = new CreateLicenseActivationSettings();
        Assert.Equal("used", again.GetTrialSettingForProductId("settings-tests"));
        Assert.Equal("", again.GetTrialSettingForProductId("settings-tests-other"));
        Assert.Equal(ProductKeyOrigin.ManagedString, again.GetActivationKeyOrigin());
        // Assert.Equal on DateTime compares ticks, so the Kind isn't checked here.
        Assert.Equal(at, again.GetLastLicenseValidation());
    }
}
