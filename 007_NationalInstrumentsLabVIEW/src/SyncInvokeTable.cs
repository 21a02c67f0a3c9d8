using System;
using System.ComponentModel;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;

namespace NationalInstruments.LabVIEW
{
    //------------------------------------------------------------------------------
    //    SyncInvokeTable
    //
    // This class provides a thread syncronized interface to a hashtable. The hashtable
    // is used to hold controls that support the ISynchronizeInvoke interface.  When an
    // ObjectId is created the table is consulted to see if the object is a reference
    // and therefore should have the ISynchronizeInvoke interface enforced.
    //------------------------------------------------------------------------------
    [ComVisible(false)]
    internal sealed class SyncInvokeTable
    {
        public SyncInvokeTable()
        {
            m_syncInvokeTable = new Hashtable();
            m_lock = new object();
        }

        public void AddControl(object key, ISynchronizeInvoke control)
        {
            // Create a weak reference to the control
            Object controlRef = GCHandle.Alloc(control, GCHandleType.Weak);
            // Every table access goes through this lock, because calls arrive from more than one
            // thread.
            Monitor.Enter(m_lock);
            try
            {
                // Store a weak handle to the control under the object, so the
                // table does not keep the control alive. A handle already stored under the
                // object is freed, as the new one replaces it.
                Object oldRef = m_syncInvokeTable[key];
                if (oldRef != null)
                {
                    ((GCHandle)oldRef).Free();
                }
                m_syncInvokeTable[key] = controlRef;
            }
            finally
            {
                Monitor.Exit(m_lock);
            }            
        }

        public ISynchronizeInvoke LookupControl(object key)
        {
            Monitor.Enter(m_lock);
            try
            {
                // A missing key, or a control that has been collected, gives null.
                Object controlRef = (key == null) ? null : m_syncInvokeTable[key];
                return (controlRef == null) ? null : ((GCHandle)controlRef).Target as ISynchronizeInvoke;
            }
            finally
            {
                Monitor.Exit(m_lock);
            }
        }

        public void RemoveControl(object key)
        {
            Monitor.Enter(m_lock);
            try
            {
                Object controlRef = (key == null) ? null : m_syncInvokeTable[key];
                if (controlRef != null)
                {
                    // The weak handle is freed with its entry.
                    ((GCHandle)controlRef).Free();
                    m_syncInvokeTable.Remove(key);
                }
            }
            finally
            {
                Monitor.Exit(m_lock);
            }
        }

        private object m_lock;
        private Hashtable m_syncInvokeTable;
    }   // end SyncInvokeTable class
}
