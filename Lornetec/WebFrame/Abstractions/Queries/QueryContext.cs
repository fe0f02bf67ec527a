namespace Lornetec.WebFrame.Abstractions.Queries;

/// <summary>What a query handler is told besides the request: the name it was asked by.</summary>
public sealed class QueryContext
{
    public QueryContext(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
