namespace Lornetec.Dms.Imanage.Adapters;

/// <summary>The most a document read from iManage may hold; a larger download is refused rather than held in memory.</summary>
public static class ImanageReadCap
{
    public const long Bytes = 200L * 1024 * 1024;
}
