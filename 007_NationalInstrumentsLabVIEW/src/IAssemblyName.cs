using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    /// <summary>
    /// The fusion assembly name interface; no member of it is called here.
    /// </summary>
    [ComImport]
    [Guid("CD193BC0-B4BC-11d2-9833-00C04FC31D2E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAssemblyName
    {
    }
}
