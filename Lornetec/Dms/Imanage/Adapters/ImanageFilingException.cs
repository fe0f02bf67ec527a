namespace Lornetec.Dms.Imanage.Adapters;

/// <summary>iManage would not take a document being filed.</summary>
public sealed class ImanageFilingException(string message, Exception? inner = null) : Exception(message, inner);
