/*
 * Loads assemblies for the host and describes CLR types to it through LVTypeInfo. FillTypeInfo
 * allocates two ANSI strings in unmanaged memory on every call, and FreeTypeInfo frees them and
 * zeroes the pointers. So each fill must be matched by one free of the same structure. A repeated
 * free only passes IntPtr.Zero to FreeHGlobal, which does nothing.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    //------------------------------------------------------------------------------
    //    LVTypeInfo
    //
    // The native structure describing a CLR type for the host: its names as
    // native (ANSI) strings and what kind of type it is.
    //------------------------------------------------------------------------------
    [StructLayout(LayoutKind.Sequential)]
    internal struct LVTypeInfo
    {
        public IntPtr FullName;
        public IntPtr AssemblyName;
        /// <summary>
        /// Holds an LVTypeKind value as an int.
        /// </summary>
        public int Kind;
    }

    /// <summary>
    /// The values run 0 to 4 in declaration order, so reordering the members changes what Kind
    /// carries.
    /// </summary>
    internal enum LVTypeKind
    {
        Class,
        ValueType,
        Enum,
        Interface,
        Array
    }

    [ComVisible(false)]
    internal static class DNObjUtils
    {
        // A path, when given, wins over the name.
        public static Assembly LoadAnAssembly(String assemblyName, String assemblyPath)
        {
            if (!String.IsNullOrEmpty(assemblyPath))
            {
                return Assembly.LoadFrom(assemblyPath);
            }
            // With neither a path nor a name, the result is null rather than an exception.
            return String.IsNullOrEmpty(assemblyName) ? null : Assembly.Load(assemblyName);
        }

        public static unsafe void FillTypeInfo(Type type, LVTypeInfo* pType)
        {
            pType->FullName = Marshal.StringToHGlobalAnsi(type.FullName);
            pType->AssemblyName = Marshal.StringToHGlobalAnsi(type.Assembly.FullName);
            // The order of the checks matters. An enum is also a value type, so Enum must be
            // tested before ValueType: DayOfWeek gives Enum. Anything that matches no check,
            // including a delegate, falls through to Class.
            if (type.IsArray)
                pType->Kind = (int)LVTypeKind.Array;
            else if (type.IsEnum)
                pType->Kind = (int)LVTypeKind.Enum;
            else if (type.IsValueType)
                pType->Kind = (int)LVTypeKind.ValueType;
            else if (type.IsInterface)
                pType->Kind = (int)LVTypeKind.Interface;
            else
                pType->Kind = (int)LVTypeKind.Class;
        }

        public static unsafe void FreeTypeInfo(LVTypeInfo* pType)
        {
            Marshal.FreeHGlobal(pType->FullName);
            Marshal.FreeHGlobal(pType->AssemblyName);
            pType->FullName = IntPtr.Zero;
            pType->AssemblyName = IntPtr.Zero;
        }
    }
}
