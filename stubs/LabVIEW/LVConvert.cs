// Stand-in for the host's data conversion (LVConvert and IlvTypeDescriptor), which reads and writes
// the host program's own data layouts and is not to be had here. It handles blittable values only:
// it reads a value of the asked type from the data pointer, and writes an object's value back.
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    // The host's type descriptor; this stand-in reads nothing from it.
    [StructLayout(LayoutKind.Sequential)]
    internal struct IlvTypeDescriptor
    {
        public int Code;
    }

    internal sealed class LVConvert
    {
        private int m_appDomain;

        public LVConvert(int appDomain)
        {
            m_appDomain = appDomain;
        }

        // pData points at a value of the given type.
        public unsafe ObjectId ConvertToDNType(void* pData, IlvTypeDescriptor* td, Type type)
        {
            return new ObjectId(Marshal.PtrToStructure((IntPtr)pData, type));
        }

        // pPData points at the pointer to the value: an empty one is allocated first. With freeData
        // set, the object id is released once its value is written.
        public unsafe void ConvertToLVType(ref ObjectId dnData, void* pPData, IlvTypeDescriptor* td, int freeData)
        {
            Object value = dnData.Target;
            IntPtr* slot = (IntPtr*)pPData;
            if (*slot == IntPtr.Zero)
            {
                *slot = Marshal.AllocHGlobal(Marshal.SizeOf(value.GetType()));
            }
            Marshal.StructureToPtr(value, *slot, false);
            if (freeData != 0)
            {
                dnData.Finalize();
            }
        }
    }
}
