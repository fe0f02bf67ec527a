namespace Lornetec.Settings;

/// <summary>
/// The tiers a setting is read from. A value is taken from the first tier in the scope that holds one,
/// in this order: the firm's policy (which also makes the setting read-only), the machine, the user;
/// failing all, the setting's default.
/// </summary>
[Flags]
public enum TierScope
{
    Policy = 1,
    Machine = 2,
    User = 4,
    PolicyAndMachine = Policy | Machine,
    Local = Policy | Machine | User,
}
