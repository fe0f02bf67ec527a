namespace Lornetec.Dms.SharePoint;

/// <summary>What a SharePoint operation came to.</summary>
public abstract record SharePointResult
{
    public abstract bool Succeeded { get; }
}

/// <summary>Done.</summary>
public sealed record SharePointSuccess : SharePointResult
{
    public override bool Succeeded => true;
}

/// <summary>Refused, with the service's words.</summary>
public sealed record SharePointFailure(string ErrorMessage) : SharePointResult
{
    public override bool Succeeded => false;
}
