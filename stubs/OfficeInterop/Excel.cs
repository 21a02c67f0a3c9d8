// Stand-in for the Excel interop (Microsoft.Office.Interop.Excel): only the members that
// WordUtilityClass calls, and a count of Applications not yet quit. Workbooks are exported by
// LibreOffice, not by Excel.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFixedFormatType
    {
        xlTypePDF = 0
    }

    public class Application
    {
        private static int s_running;
        private readonly Workbooks m_workbooks = new Workbooks();

        // Each Application stands for an Excel process, which keeps running until Quit.
        public Application()
        {
            Interlocked.Increment(ref s_running);
        }

        // How many Applications have not been quit yet.
        public static int Running
        {
            get { return s_running; }
        }

        public Workbooks Workbooks
        {
            get { return m_workbooks; }
        }

        public void Quit()
        {
            Interlocked.Decrement(ref s_running);
        }
    }

    public class Workbooks
    {
        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format,
            object Password, object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin,
            object Delimiter, object Editable, object Notify, object Converter, object AddToMru,
            object Local, object CorruptLoad)
        {
            if (!File.Exists(Filename))
            {
                throw new COMException("Sorry, we couldn't find " + Filename);
            }
            return new Workbook(Filename);
        }
    }

    public class Workbook
    {
        private readonly string m_path;

        internal Workbook(string path)
        {
            m_path = path;
        }

        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object Quality,
            object IncludeDocProperties, object IgnorePrintAreas, object From, object To,
            object OpenAfterPublish, object FixedFormatExtClassPtr)
        {
            Interop.LibreOffice.Convert(m_path, (string)Filename, "pdf");
        }

        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
        }
    }
}
