using System;
using System.Security;
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    /// <summary>
    /// Provides access to the assemblies in the global assembly cache.
    /// </summary>
    public sealed class GlobalAssemblyCache
    {
        /// <summary>
        /// Provides an enumeration of assemblies loaded in the global assembly cache.
        /// </summary>
        /// <returns>
        /// An interface that contains an enumeration of the assemblies loaded in the global assembly cache.
        /// </returns>
        public static IAssemblyEnum GetAssemblyEnumerator()
        {
            int hr;
            IAssemblyEnum p = null;

            // A null name means every assembly in the cache is enumerated.
            hr = FusionFunctions.CreateAssemblyEnum(ref p, IntPtr.Zero, null, AssemblyCacheFlags.GAC, IntPtr.Zero);
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
            return p;
        }
    }
}
