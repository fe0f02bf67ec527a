using System.Reflection;
using System.Runtime.InteropServices;

namespace Lornetec.Utilities.NetCore;

/// <summary>
/// Points an assembly's native imports at the copies shipped beside it: first the assembly's own folder, then
/// <c>runtimes/&lt;rid&gt;/native</c> under it, before the system's search path.
/// </summary>
public sealed class NativeLibraryLoader
{
    private static readonly HashSet<Assembly> Done = [];

    /// <summary>Sets the resolver for <paramref name="assembly"/>; a second call for the same assembly does nothing.</summary>
    public void Initialize(Assembly assembly)
    {
        lock (Done)
        {
            if (!Done.Add(assembly))
            {
                return;
            }
        }
        NativeLibrary.SetDllImportResolver(assembly, Resolve);
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        var folder = Path.GetDirectoryName(assembly.Location) ?? AppContext.BaseDirectory;
        var file = name.Contains('.') ? name : name + (OperatingSystem.IsWindows() ? ".dll" : OperatingSystem.IsMacOS() ? ".dylib" : ".so");
        foreach (var candidate in new[] { Path.Combine(folder, file), Path.Combine(folder, "runtimes", RuntimeInformation.RuntimeIdentifier, "native", file) })
        {
            if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out var handle))
            {
                return handle;
            }
        }
        return IntPtr.Zero;
    }
}
