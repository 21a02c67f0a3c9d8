using System;

namespace NationalInstruments.LabVIEW
{
    /// <summary>
    /// Defines values used in the searching for an assembly.
    /// </summary>
    /// <remarks>
    /// <b>GAC</b>: Search the global cache.
    /// <b>DOWNLOAD</b>: Download the specified assembly if it is not in the system.
    /// <b>ZAP</b>: Search the ngen cache.
    /// </remarks>
    [Flags]
    internal enum AssemblyCacheFlags
    {
        /// <summary>
        /// Values are bit flags and may be combined.
        /// </summary>
        GAC = 0x2,
        DOWNLOAD = 0x4,
        ZAP = 0x1,
    } ;
}
