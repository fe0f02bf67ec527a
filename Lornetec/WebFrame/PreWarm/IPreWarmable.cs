namespace Lornetec.WebFrame.PreWarm;

/// <summary>
/// A web-frame app that can start its host before it is first shown.
/// </summary>
public interface IPreWarmable
{
    string AppName { get; }

    bool ShouldPreWarm { get; }

    PreWarmedHostToken BeginPreWarm();
}
