namespace Lornetec.Licensing.Activation.Server;

/// <summary>Identifies this machine to the licence server, so a licence is bound to one machine.</summary>
public interface ISystemFingerprintProvider
{
    string GetFingerprint();
}
