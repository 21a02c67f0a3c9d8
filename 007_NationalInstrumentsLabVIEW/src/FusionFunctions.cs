using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace NationalInstruments.LabVIEW
{
    /// <summary>
    /// Contains methods related to the GAC that exist in fusion.dll.
    /// </summary>
    internal sealed class FusionFunctions
    {
        /// <summary>
        /// Returns an HRESULT; a negative value means failure.
        /// </summary>
        [DllImport ( "fusion.dll" )]
        [ MethodImpl ( MethodImplOptions.ForwardRef ) ]
        public static extern int CreateAssemblyEnum(
            ref IAssemblyEnum ppEnum,
            IntPtr pUnkReserved,
            IAssemblyName pName,
            AssemblyCacheFlags flags,
            IntPtr pvReserved
            );
    }
}
