namespace Lornetec.Dms.Imanage.Config;

/// <summary>The iManage set-up used where the firm's settings name none.</summary>
public sealed class DefaultImanageConfig
{
    /// <summary>The OAuth client id this program is registered under on an iManage Work server.</summary>
    public string ClientId => "lornetec-wellanor";
}
