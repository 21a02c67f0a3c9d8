using System;
using System.Reflection;
using System.IO;

/// <summary>
/// Resolves missing assemblies from the application folder, then its "data" subfolder; the first
/// existing file wins.
/// </summary>
public static class DependencyLoader
{
    // Static constructor to ensure the event subscription happens exactly ONCE.
    static DependencyLoader()
    {
        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler((object sender, ResolveEventArgs args) =>
        {
            var folderPath = AppDomain.CurrentDomain.BaseDirectory;
            // Version, culture and public key token are dropped, so any file with the matching
            // simple name is loaded.
            var assemblyName = new AssemblyName(args.Name).Name + ".dll";
            // 1. Check in the base directory
            var assemblyPath = Path.Combine(folderPath, assemblyName);
            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFrom(assemblyPath);
            }
            // 2. Check in the "data" subfolder
            assemblyPath = Path.Combine(Path.Combine(folderPath, "data"), assemblyName);
            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFrom(assemblyPath);
            }
            // Returning null lets other AssemblyResolve handlers try, or the original load failure
            // stand.
            return null;
        });
    }

    // This method is empty. Calling it just forces the runtime to initialize this class (the static constructor)
    public static void Init()
    {
        // Intentionally left blank
    }
}
