namespace Lornetec.Licensing.Activation.ProductKeys;

/// <summary>Where an activated product key came from.</summary>
public enum ProductKeyOrigin
{
    /// <summary>Typed into the application.</summary>
    Application,

    /// <summary>Handed over as a string by the program that manages the licence for the person.</summary>
    ManagedString,

    /// <summary>Given on the command line.</summary>
    Cli,

    /// <summary>Provisioned by the firm's policy.</summary>
    Policy,
}
