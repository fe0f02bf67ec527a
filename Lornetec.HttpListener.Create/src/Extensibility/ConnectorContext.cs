namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// What a connector may look at when asking whether it is active right now: whether someone is
/// signed in to Microsoft 365.
/// </summary>
public sealed record ConnectorContext(bool SignedInToMicrosoft365);
