// Stand-in for the Word interop (Microsoft.Office.Interop.Word): only the members that
// WordUtilityClass calls. Documents are converted by LibreOffice, not by Word.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    public enum WdSaveFormat
    {
        wdFormatDocument = 0,
        wdFormatPDF = 17
    }

    public enum WdSaveOptions
    {
        wdDoNotSaveChanges = 0
    }

    public class Application
    {
        private readonly Documents m_documents = new Documents();

        /// <summary>
        /// Setting Visible or ScreenUpdating changes nothing here, whereas in Word they show the
        /// window and turn redrawing on or off.
        /// </summary>
        public bool Visible { get; set; }

        public bool ScreenUpdating { get; set; }

        public Documents Documents
        {
            get { return m_documents; }
        }

        // The installed LibreOffice's version, as `soffice --version` prints it.
        public string Version
        {
            get { return Interop.LibreOffice.Run("--version").Trim(); }
        }

        // Each conversion runs LibreOffice to its end, so there is nothing left to quit.
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
        }
    }

    public class ApplicationClass : Application
    {
    }

    public class Documents
    {
        /// <summary>
        /// Every argument except FileName is ignored here. Word honours ReadOnly, Format and the
        /// rest.
        /// </summary>
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly,
            ref object AddToRecentFiles, ref object PasswordDocument, ref object PasswordTemplate,
            ref object Revert, ref object WritePasswordDocument, ref object WritePasswordTemplate,
            ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            string path = (string)FileName;
            if (!File.Exists(path))
            {
                throw new COMException("Sorry, we couldn't find your file: " + path);
            }
            return new Document(path);
        }
    }

    public class Document
    {
        private readonly string m_path;

        internal Document(string path)
        {
            m_path = path;
        }

        public void Activate()
        {
        }

        // No printer or screen here: the preview shows nothing.
        public void PrintPreview()
        {
        }

        public void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments,
            ref object Password, ref object AddToRecentFiles, ref object WritePassword,
            ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts, ref object SaveNativePictureFormat,
            ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
            ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding,
            ref object AddBiDiMarks)
        {
            // Any format other than wdFormatPDF is written as .doc here, while Word writes the
            // format asked for.
            string format = ((WdSaveFormat)FileFormat == WdSaveFormat.wdFormatPDF) ? "pdf" : "doc";
            Interop.LibreOffice.Convert(m_path, (string)FileName, format);
        }

        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
        }
    }
}
