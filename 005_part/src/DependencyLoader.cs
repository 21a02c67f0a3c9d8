/*
 * Registers, once through the static constructor, an AssemblyResolve handler that looks for a
 * missing assembly as "<name>.dll" in the application base folder and then in its "data"
 * subfolder. Init is empty; calling it only makes the static constructor run.
 */
using System;
using System.IO;
using System.Reflection;

public static class DependencyLoader
{
    static DependencyLoader()
    {
        AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
        {
            string folderPath = AppDomain.CurrentDomain.BaseDirectory;
            // Only the simple name is used, so version and culture in the request are dropped.
            string assemblyName = new AssemblyName(args.Name).Name + ".dll";
            string assemblyPath = Path.Combine(folderPath, assemblyName);

            // Cerca anche in una sottocartella, se serve
            if (!File.Exists(assemblyPath))
            {
                assemblyPath = Path.Combine(Path.Combine(folderPath, "data"), assemblyName);
            }

            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFrom(assemblyPath);
            }

            return null; // lascia che l’errore originale venga gestito
        };
    }

    // To trigger
    public static void Init()
    {
    }
}
