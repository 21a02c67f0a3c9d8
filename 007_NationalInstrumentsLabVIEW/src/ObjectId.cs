using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    //------------------------------------------------------------------------------
    //    ObjectId
    //
    // The handle the host holds for a CLR object. It crosses the native boundary
    // as a plain pointer-sized value: a GCHandle that keeps the object alive until
    // Finalize releases it. A null object is held as an empty id.
    //------------------------------------------------------------------------------
    [StructLayout(LayoutKind.Sequential)]
    public struct ObjectId
    {
        private IntPtr m_handle;

        public ObjectId(Object obj)
        {
            m_handle = (obj == null) ? IntPtr.Zero : GCHandle.ToIntPtr(GCHandle.Alloc(obj));
        }

        public Object Target
        {
            get { return IsNonNull ? GCHandle.FromIntPtr(m_handle).Target : null; }
        }

        public bool IsNonNull
        {
            get { return m_handle != IntPtr.Zero; }
        }

#pragma warning disable 465
        // Releases the handle, so the object can be collected; an empty id is left as it is.
        public void Finalize()
        {
            if (IsNonNull)
            {
                GCHandle.FromIntPtr(m_handle).Free();
                m_handle = IntPtr.Zero;
            }
        }
#pragma warning restore 465
    }
}
