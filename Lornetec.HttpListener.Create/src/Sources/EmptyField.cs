namespace Lornetec.HttpListener.Create.Sources;

/// <summary>A target field the provider could not resolve in some of the sampled matter examples.</summary>
/// <param name="Target">The target field it was filling.</param>
/// <param name="Empty">How many examples came back empty.</param>
/// <param name="Of">Of how many were sampled.</param>
public sealed record EmptyField(string Target, int Empty, int Of);
