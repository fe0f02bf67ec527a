using Lornetec.Ioc;

namespace Lornetec.Licensing.Validation;

/// <summary>The offline validator and the signature check it relies on.</summary>
public sealed class LicenseValidationModule : BaseIocModule
{
    public override void Register(IocContainer container)
    {
        container.RegisterSingleton<IOfflineLicenseValidator, OfflineLicenseValidator>();
        container.RegisterSingleton<IEncryptionWrapper, MakerSignatureVerifier>();
    }
}
