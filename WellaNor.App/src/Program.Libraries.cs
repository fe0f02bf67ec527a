using Lornetec.HttpListener.Create.Launch;

namespace WellaNor.App;

internal static partial class Program
{
    /// <summary>Claims this computer's first run; on it, Create starts with Windows where policy says nothing and the registration asks for it.</summary>
    static bool ClaimFirstRun(CreateDataFolder folders)
    {
        // Whatever this returns goes to LaunchRequest.AtStart unchanged.
        var claimed = folders.ClaimFirstRun(TimeProvider.System);
        if (claimed)
        {
            // Policy's own value was already applied at startup. This only fills in where policy
            // is silent.
            if (!Policy.StartWithWindows.HasValue && UserRegistrations.Current.StartsAtFirstRun)
            {
                UserRegistrations.Current.SetStartWithWindows(true);
            }
        }

        return claimed;
    }
}
