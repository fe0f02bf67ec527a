namespace Lornetec.Settings.Policy;

/// <summary>Where a managed policy applies: to the computer or to the user.</summary>
public enum PolicyClass
{
    Machine,
    User,
}
