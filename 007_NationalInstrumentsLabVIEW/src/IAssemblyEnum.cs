/*
 * Imports the assembly cache enumerator as a COM interface; GlobalAssemblyCache gets one from
 * CreateAssemblyEnum, and its methods hand back HRESULTs rather than throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;

namespace NationalInstruments.LabVIEW
{
    /// <summary>
    /// Contains the interface to the assembly cache enumerator.
    /// </summary>
    [ComImport]
    [Guid("21b8916c-f28e-11d2-a473-00c04f8ef448")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAssemblyEnum
    {
        /// <summary>
        /// Methods must stay in this order to match the native vtable; PreserveSig leaves the int
        /// HRESULT for the caller to check.
        /// </summary>
        [PreserveSig]
        int GetNextAssembly(
            IntPtr pvReserved,
            ref IAssemblyName ppName,
            int flags
            );

        [PreserveSig]
        int Reset();

        [PreserveSig]
        int Clone(ref IAssemblyEnum ppEnum);
    } 


}
