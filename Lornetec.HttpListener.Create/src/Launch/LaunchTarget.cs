namespace Lornetec.HttpListener.Create.Launch;

// Where lornetec:// takes a person. The names are the URI hosts; never rename one
// once shipped, because a deep link written from an email weeks ago still carries it.
public enum LaunchTarget
{
    /// <summary>
    /// Add new targets below; every existing name is a live URI host.
    /// </summary>
    Running,
    Settings,
    GetStarted,
    TemplateLibrary,
    NewFromImanage,
}
