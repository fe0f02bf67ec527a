namespace Lornetec.HttpListener.Common;

/// <summary>What a listener answers on <c>/ping</c>: which engine hosts it and which product it is.</summary>
public sealed record PingResponse(string Engine, string Product);
