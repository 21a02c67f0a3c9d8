/*
 * An immutable name paired with an int flag, which orders and compares by name only, so the flag
 * has no part in sorting or equality.
 */
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    [ComVisible(false)]
    internal sealed class MyClassInfo : IComparable
    {
        private String m_name;
        private int m_flags;

        public String Name 
        { 
            get { return m_name; } 
        }

        
        public int Flags 
        { 
            get { return m_flags; }
        }


        public MyClassInfo(String name, int flag)
        {
            m_name = name;
            m_flags = flag;
        }

        /// <summary>
        /// Uses string.CompareTo, a culture-sensitive compare; any argument that is not a
        /// MyClassInfo, null included, throws ArgumentException, and a null name on this instance
        /// throws NullReferenceException.
        /// </summary>
        public int CompareTo(Object obj)
        {
            MyClassInfo other = obj as MyClassInfo; 
            if (other != null)
            {
                return m_name.CompareTo(other.m_name);
            }
            else
            {
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// Unlike CompareTo, a null or foreign argument gives false instead of throwing.
        /// </summary>
        public sealed override bool Equals(Object obj)
        {
            MyClassInfo other = obj as MyClassInfo;
            if (other != null)
            {
                 // Equality is a culture-based name compare, matching CompareTo.
                 return (m_name.CompareTo(other.m_name) == 0);
            }
                return false;
        }

    }   // MyClassInfo class
}
