/*
 * Checks that StartupStep.Run runs its action. A fatal step, the default, rethrows the very same
 * exception object; with fatal set to false the exception is not rethrown.
 */
using Lornetec.AppHost.Startup;

namespace Lornetec.AppHost.Tests;

public class StartupStepTests
{
    [Fact]
    public void A_fatal_step_rethrows_and_a_non_fatal_one_is_only_logged()
    {
        var ran = false;
        StartupStep.Run("Ok", () => ran = true, metric: false);
        Assert.True(ran);

        var boom = new InvalidOperationException("boom");
        Assert.Same(boom, Assert.Throws<InvalidOperationException>(() => StartupStep.Run("Fatal", () => throw boom)));
        StartupStep.Run("NonFatal", () => throw boom, fatal: false);
    }
}
