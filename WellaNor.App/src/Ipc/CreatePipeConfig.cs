using Lornetec.Ipc.NamedPipe;

namespace WellaNor.App.Ipc;

/// <summary>The pipe a second copy forwards its launch link on, and the event the first sets once it listens.</summary>
public sealed class CreatePipeConfig : INamedPipeConfig
{
    public static CreatePipeConfig Instance { get; } = new();

    public string PipeName => "WellaNor.Launch";

    public string ServerReadyEventName => @"Local\WellaNor.LaunchPipeReady";
}
