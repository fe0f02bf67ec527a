/*
 * Runs CliActivationRunner.Run against a container holding nothing but a scripted activator, and
 * checks the exit code and the standard-error text for each way activation can end. The Run helper
 * swaps Console.Error for a StringWriter for the length of the call and puts the old writer back
 * in finally, so a failed assertion still restores the console. Every case also confirms that the
 * key reached the activator marked with the Cli origin.
 */
using Lornetec.AppHost.Cli;
using Lornetec.Ioc;
using Lornetec.Licensing.Activation.Activator;
using Lornetec.Licensing.Activation.ProductKeys;

namespace Lornetec.AppHost.Tests;

public class CliActivationTests
{
    /// <summary>
    /// Records the origin it was given and returns whatever the answer delegate produces. Because
    /// answer() runs before Task.FromResult, a throwing delegate makes Activate throw
    /// synchronously; this is how the crash case reaches the runner.
    /// </summary>
    private sealed class RefusingActivator(Func<ActivationResponse?> answer) : ILicenseActivator
    {
        public ProductKeyOrigin? Origin { get; private set; }

        public Task<ActivationResponse?> Activate(string productKey, ProductKeyOrigin origin)
        {
            Origin = origin;
            return Task.FromResult(answer());
        }
    }

    private sealed class ActivatorModule(ILicenseActivator activator) : BaseIocModule
    {
        public override void Register(IocContainer container) =>
            container.RegisterSingleton(() => activator);
    }

    /// <summary>
    /// Each call builds and starts its own container, so no activator state carries over between
    /// the theory's rows.
    /// </summary>
    private static (int Exit, string Error) Run(Func<ActivationResponse?> answer)
    {
        var activator = new RefusingActivator(answer);
        using var container = new IocContainer();
        container.Load(new ActivatorModule(activator));
        container.Start();

        var error = new StringWriter();
        TextWriter before = Console.Error;
        Console.SetError(error);
        try
        {
            // The runner takes the started container and the key, and returns the process exit
            // code as an int.
            int exit = CliActivationRunner.Run(container, "KEY-1");
            Assert.Equal(ProductKeyOrigin.Cli, activator.Origin);
            return (exit, error.ToString());
        }
        finally
        {
            Console.SetError(before);
        }
    }

    /// <summary>
    /// Exit codes 2 to 7 map one to one onto the refusal types, and each type writes its own
    /// error_code tag. The server's message is copied into the error text unchanged.
    /// </summary>
    [Theory]
    [InlineData(ActivationErrorType.LicenseKeyRecordNotFound, 2, "NOT_FOUND")]
    [InlineData(ActivationErrorType.LicenseKeyUnauthorisedForProduct, 3, "PRODUCT_MISMATCH")]
    [InlineData(ActivationErrorType.LicenseExpired, 4, "EXPIRED")]
    [InlineData(ActivationErrorType.TooMuchConnectionAttempts, 5, "TOO_MANY")]
    [InlineData(ActivationErrorType.CouldNotConnect, 6, "COULD_NOT_CONNECT")]
    [InlineData(ActivationErrorType.Other, 7, "OTHER")]
    public void Each_refusal_has_its_own_exit_code_and_error_code(ActivationErrorType type, int exit, string code)
    {
        var (actual, error) = Run(() => ActivationResponse.Failed(type, "Refused by the server."));

        Assert.Equal(exit, actual);
        Assert.Contains("error_code: " + code, error);
        Assert.Contains("Refused by the server.", error);
    }

    [Fact]
    public void No_answer_or_a_crash_exits_7()
    {
        // A null response is reported exactly like an Other refusal (exit 7, OTHER). An exception
        // also exits 7 but is tagged UNEXPECTED and includes the exception's message.
        var (none, noneError) = Run(() => null);
        Assert.Equal(7, none);
        Assert.Contains("error_code: OTHER", noneError);

        var (crash, crashError) = Run(() => throw new InvalidOperationException("boom"));
        Assert.Equal(7, crash);
        Assert.Contains("error_code: UNEXPECTED", crashError);
        Assert.Contains("boom", crashError);
    }
}
