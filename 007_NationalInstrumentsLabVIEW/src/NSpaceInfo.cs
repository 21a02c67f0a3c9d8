/*
 * Groups MyClassInfo entries under one namespace string. The constructor seeds the list with a
 * first entry and Append adds more, keeping insertion order and allowing duplicates. Instances
 * sort and compare by namespace alone, so a sorted collection of groups is ordered by namespace
 * while each group's own list stays in insertion order.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;

namespace NationalInstruments.LabVIEW
{
    //--------------------------------------------------------------------------
    // NSpaceInfo
    //
    // Holds a list of class information that all share the same namespace.
    //--------------------------------------------------------------------------
    [ComVisible(false)]
    internal sealed class NSpaceInfo : IComparable
    {
        private String m_namespace;
        private ArrayList m_classInformationList;

        public String NameSpace 
        { 
            get { return m_namespace; } 
        }


        /// <summary>
        /// The live list is returned, so callers can change it directly.
        /// </summary>
        public ArrayList ClassInformationList 
        { 
            get { return m_classInformationList; } 
        }

        /// <summary>
        /// The list never starts empty; a null classInfo is stored as given.
        /// </summary>
        public NSpaceInfo(String namespaceString, MyClassInfo classInfo)
        {
            m_namespace = namespaceString;
            m_classInformationList = new ArrayList();
            m_classInformationList.Add(classInfo);
        }

        public void Append(MyClassInfo classInfo)
        {
            m_classInformationList.Add(classInfo);
        }


        /// <summary>
        /// Culture-sensitive namespace compare; an argument that is not an NSpaceInfo, null
        /// included, throws ArgumentException.
        /// </summary>
        public int CompareTo(Object obj)
        {
            NSpaceInfo other = obj as NSpaceInfo; 
            if (other != null)
            {
                return m_namespace.CompareTo(other.m_namespace);
            }
            else
            {
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// Groups with the same namespace are equal whatever their lists hold; a foreign or null
        /// argument gives false.
        /// </summary>
        public sealed override bool Equals(Object obj)
        {
            NSpaceInfo other = obj as NSpaceInfo;
            if (other != null)
            {
                 return (m_namespace.CompareTo(other.m_namespace) == 0);
            }
    
            return false;
        }


    }   // NSpaceInfo class
}
