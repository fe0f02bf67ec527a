namespace Lornetec.WebFrame.PreWarm;

/// <summary>
/// Stands for a web-frame host that a provider has begun to warm up.
/// </summary>
public sealed class PreWarmedHostToken
{
}
