using System;
using System.Runtime.InteropServices;

namespace WordUtility
{
    /// <summary>
    /// Fixed interface Guid for COM clients; reordering, adding or removing members changes the
    /// vtable layout those clients bind to.
    /// </summary>
    [Guid("9D53CEB2-45F9-4BC1-BE67-CFDFEBDD3AF3")]
    public interface IWordUtilityClassInterface
    {
        /// <summary>
        /// Return current version of this object
        /// </summary>
        /// <returns></returns>
        string GetDLLVersion();

        /// <summary>
        /// enable verbos logging
        /// </summary>
        /// <param name="bEnable"></param>        
        void EnableVerboseMode(bool bEnable);

        /// <summary>
        /// Method to convert DOCX/DOC to PDF file
        /// </summary>
        /// <param name="sourceWord"></param>
        /// <param name="destPdf"></param>
        /// <returns></returns>
        bool ToPDF(string sourceWord, string destPdf);

        /// <summary>
        /// Method to convert DOCX to DOC file
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="destPdf"></param>
        /// <returns></returns>
        bool ToWord(string sourceFile, string destPdf, bool bOpen);

        /// <summary>
        /// Method to convert XLS to PDF file
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="destPdf"></param>
        /// <returns></returns>
        bool XLSToPDF(string sourceFile, string destPdf);

        /// <summary>
        ///  Method to print a DOCX/DOC file with MSWord ... can be close with ESC
        /// </summary>
        /// <param name="sourceWord"></param>
        /// <returns></returns>
        bool Print(string sourceWord);


        /// <summary>
        /// Return current version of MS Word
        /// </summary>
        /// <returns></returns>
        string GetVersion();

        /// <summary>
        ///  Check if version is installed
        /// </summary>
        /// <returns></returns>
        bool IsInstalled();



    }
}
