/*
 * Drives Microsoft Word and Excel through Office COM interop to turn Word documents into PDF or
 * legacy .doc files, export workbooks to PDF, show a Word print preview and report Word's version.
 * Each working method starts its own Word or Excel instance, opens the source, does one job and
 * normally quits the application before returning; ToWord with bOpen true is the exception and
 * leaves Word running with the saved document. The Word methods log the error, print it to the
 * console and rethrow it, while XLSToPDF logs the error and returns false. All instances share one
 * static verbose flag, and when it is set UpdateLogFile prepends each outcome to a text file on
 * the desktop.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

using MSWord = Microsoft.Office.Interop.Word;
using MSXLS = Microsoft.Office.Interop.Excel;



using WordUtility.Properties;

namespace WordUtility
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients see only the members of
    /// IWordUtilityClassInterface, and the fixed Guid serves as the class identifier.
    /// </summary>
    [Guid("0F242488-41AF-4753-8CB0-91628282111D"), ClassInterface(ClassInterfaceType.None)]
    public class WordUtilityClass : IWordUtilityClassInterface
    {
        /// <summary>
        /// This flag is static, so it is shared by every instance in the process and is false until
        /// EnableVerboseMode(true) is called.
        /// </summary>
        static bool m_bVerbose;

        
        /// <summary>
        /// COM activation needs this public parameterless constructor; no Office application is
        /// started until a method runs.
        /// </summary>
        public WordUtilityClass()
        {
            
        }

        /// <summary>
        /// The log is kept newest-first by reading the whole file, putting the new entry in front
        /// and rewriting the file. For example, an existing "[OK]\t | A\n\r" plus a new ERR entry B
        /// becomes "[ERR]\t | B\n\r[OK]\t | A\n\r". File access errors are not caught here and
        /// reach the caller.
        /// </summary>
        private void UpdateLogFile(string tag, string msg)
        {
            if (m_bVerbose)
            {
                string sDesktopPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                string sLogFile = sDesktopPath + "\\wordutility.txt";
            
                string sOldLogFile = "";
                if (System.IO.File.Exists(sLogFile))
                {
                    sOldLogFile = System.IO.File.ReadAllText(sLogFile);
                }

                // Entries end with "\n\r", a line feed followed by a carriage return, and each new
                // entry is placed before the older text.
                sOldLogFile = "[" + tag + "]\t | " + msg + "\n\r" + sOldLogFile;

                System.IO.File.WriteAllText(sLogFile, sOldLogFile);
            }


        }

        /// <summary>
        /// Enable Verbose mode for the logs
        /// </summary>
        /// <param name="bEnable"></param>        
        public void EnableVerboseMode(bool bEnable)
        {
            // Because the field is static, this call switches logging for every instance, not only
            // this one.
            m_bVerbose = bEnable;
        }



        /// <summary>
        /// This wrapper version 
        /// </summary>
        /// <returns></returns>
        public string GetDLLVersion()
        {
            // This is a fixed wrapper version and is not tied to the installed Word; GetVersion
            // reports Word's own version.
            return "1.3.2";
        }

        /// <summary>
        /// Print DOCX/DOC file,  ... can be clossed with ESC
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <returns></returns>
        public bool Print(string sourceFile)
        {
            // Word is created before the try block so that the catch block can quit this same
            // instance.
            MSWord.Application appWordToPDFConverter = new MSWord.Application();
            Object missingObject = System.Reflection.Missing.Value;

            try
            {
                // Word is made visible here because the print preview is meant to be seen by the
                // user.
                appWordToPDFConverter.Visible = true;
                appWordToPDFConverter.ScreenUpdating = true;

                Object FileToOpen = sourceFile;
                Object readOnlyObject = false;
                Object isVisibleObject = true;

                // The arguments are positional. After the file name come Word's ConfirmConversions
                // and ReadOnly parameters, so readOnlyObject (false) goes to ConfirmConversions
                // and isVisibleObject (true) goes to ReadOnly. The remaining thirteen arguments
                // are Missing.Value, which leaves Word's defaults in place.
                MSWord.Document docWordToPDFConverter = appWordToPDFConverter.Documents.Open(ref FileToOpen,
                            ref readOnlyObject, ref isVisibleObject, ref missingObject,
                            ref missingObject, ref missingObject, ref missingObject,
                            ref missingObject, ref missingObject, ref missingObject,
                            ref missingObject, ref missingObject, ref missingObject,
                            ref missingObject, ref missingObject, ref missingObject);

                // Activation makes this the active document before the preview is opened on it.
                docWordToPDFConverter.Activate();
                docWordToPDFConverter.PrintPreview();

                // Close and Quit Word.
                Object saveChangesObject = MSWord.WdSaveOptions.wdDoNotSaveChanges;
                
                if (docWordToPDFConverter != null)
                {
                    // wdDoNotSaveChanges discards anything that changed during the preview, so the
                    // source file is not written.
                    docWordToPDFConverter.Close(ref saveChangesObject, ref missingObject, ref missingObject);
                }
                docWordToPDFConverter = null;

                UpdateLogFile("OK", "Print --> " + sourceFile);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Print Exception: " + ex.ToString());
                UpdateLogFile("ERR", "Print --> " + sourceFile + " (" + ex.ToString() + ")" );

                //Close and Quit Word.
                if (appWordToPDFConverter != null)
                {
                    // On failure the exception is logged first and Word is quit, so no hidden
                    // instance is left behind before the exception is passed on.
                    appWordToPDFConverter.Quit(ref missingObject, ref missingObject, ref missingObject);
                }
                appWordToPDFConverter = null;
                
                // Callers therefore see either true or an exception, never false.
                throw ex;
            }

            // This is the normal exit, reached only when the try block finished: Word is quit
            // after the document has been closed.
            if (appWordToPDFConverter != null)
            {
                appWordToPDFConverter.Quit(ref missingObject, ref missingObject, ref missingObject);
            }
            appWordToPDFConverter = null;

            return true;

        }

        /// <summary>
        /// DOCX/DOC to DOC file,  ... can be clossed with ESC
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="destDoc"></param>
        /// <param name="bOpen">if true don't close the dest document when the method return</param>
        /// <returns></returns>
        public bool ToWord(string sourceFile, string destDoc, bool bOpen)
        {
            MSWord.Application appWordToPDFConverter = new MSWord.Application();
            Object missingObject = System.Reflection.Missing.Value;
            MSWord.Document docWordToPDFConverter = null;

            try
            {
                // bOpen sets visibility. Word runs hidden for a background conversion and is shown
                // only when the saved document will stay open for the user.
                appWordToPDFConverter.Visible = bOpen;
                appWordToPDFConverter.ScreenUpdating = bOpen;

                Object FileToOpen = sourceFile;
                Object readOnlyObject = false;
                Object isVisibleObject = true;

                docWordToPDFConverter = appWordToPDFConverter.Documents.Open(ref FileToOpen,
                            ref readOnlyObject, ref isVisibleObject, ref missingObject,
                            ref missingObject, ref missingObject, ref missingObject,
                            ref missingObject, ref missingObject, ref missingObject,
                            ref missingObject, ref missingObject, ref missingObject,
                            ref missingObject, ref missingObject, ref missingObject);

                docWordToPDFConverter.Activate();

                // When destDoc is empty, the target name comes from the source. For example,
                // "C:\docs\letter.docx" becomes "C:\docs\letter.doc". Replace changes every
                // occurrence of the extension text, so "C:\a.docx.bak\b.docx" becomes
                // "C:\a.doc.bak\b.doc". A source without an extension gives an empty string to
                // Replace, which throws ArgumentException; that exception is logged and rethrown.
                if (destDoc == "")
                {
                    string sExt = System.IO.Path.GetExtension(sourceFile);
                    destDoc = sourceFile.Replace(sExt, ".doc");
                }


                Object outputFileName = destDoc;
                // wdFormatDocument is Word's binary 97-2003 .doc format.
                object fileFormat = MSWord.WdSaveFormat.wdFormatDocument;

                // An existing target is deleted first, so SaveAs never stops on an overwrite
                // prompt; if SaveAs then fails the old file is already gone. A target that is the
                // source itself (a .doc with an empty destDoc) is kept, as it is the open document.
                if (System.IO.File.Exists(destDoc) &&
                    string.Compare(Path.GetFullPath(destDoc), Path.GetFullPath(sourceFile), true) != 0)
                {
                    System.IO.File.Delete(destDoc);
                }

                // After SaveAs, the open document in Word is the new .doc file, which is what
                // stays open when bOpen is true.
                docWordToPDFConverter.SaveAs(ref outputFileName, ref fileFormat,
                              ref missingObject, ref missingObject,
                              ref missingObject, ref missingObject, ref missingObject,
                              ref missingObject, ref missingObject, ref missingObject,
                              ref missingObject, ref missingObject, ref missingObject,
                              ref missingObject, ref missingObject, ref missingObject);

                // outputFileName is logged rather than destDoc, and it holds the derived path when
                // destDoc was empty.
                UpdateLogFile("OK", "SaveAs --> " + sourceFile + " to " + outputFileName);

            }
            catch (Exception ex)
            {
                // On failure the document is not closed on its own; quitting Word ends it, and the
                // exception is rethrown.
                System.Console.WriteLine("ToWord Exception: " + ex.ToString());
                UpdateLogFile("ERR", "SaveAs --> " + sourceFile + " (" + ex.ToString() + ")");

                //Close and Quit Word.
                if (appWordToPDFConverter != null)
                {
                    appWordToPDFConverter.Quit(ref missingObject, ref missingObject, ref missingObject);
                }
                appWordToPDFConverter = null;
                
                throw ex;
            }

           
            // When bOpen is true, only the local references are dropped. Word keeps running
            // visibly with the document, and closing it is left to the user.
            if ( bOpen == false)
            {
                // Close and Quit Word.
                Object saveChangesObject = MSWord.WdSaveOptions.wdDoNotSaveChanges;

                if (docWordToPDFConverter != null)
                {
                    docWordToPDFConverter.Close(ref saveChangesObject, ref missingObject, ref missingObject);
                }
                docWordToPDFConverter = null;


                if (appWordToPDFConverter != null)
                {
                    appWordToPDFConverter.Quit(ref missingObject, ref missingObject, ref missingObject);
                }
                appWordToPDFConverter = null;


            }

            return true;

        }


        /// <summary>
        /// XLS/XLSX to PDF file
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="destPdf"></param>
        /// <returns></returns>
        public bool XLSToPDF(string sourceFile, string destPdf)
        {
            // xlTypePDF selects PDF rather than XPS as the fixed format.
            MSXLS.XlFixedFormatType targetType = MSXLS.XlFixedFormatType.xlTypePDF;

            // A missing source returns false before Excel is started or any existing destination
            // is touched.
            if (File.Exists(sourceFile) == false)
            {
                return false;
            }

            // These start as null so that the finally block can tell which objects were actually
            // created.
            MSXLS.Application excelApplication = null;
            MSXLS.Workbook workBook = null;
            Object missingObject = System.Reflection.Missing.Value;

            try
            {
                // Deleting the old PDF first means the existence check at the end can only succeed
                // if this export wrote the file.
                if (System.IO.File.Exists(destPdf))
                {
                    System.IO.File.Delete(destPdf);
                }

                // Excel is quit on every path, and every error is logged and turned into a false
                // result rather than thrown.
                excelApplication = new MSXLS.Application();

                // After the file name, the fourteen Missing.Value arguments keep Excel's defaults
                // for every other option of Workbooks.Open.
                workBook = excelApplication.Workbooks.Open(sourceFile,
                   missingObject, missingObject, missingObject, missingObject, missingObject,
                   missingObject, missingObject, missingObject, missingObject, missingObject,
                   missingObject, missingObject, missingObject, missingObject);

                // Only the format type and file name are given, so the whole workbook is exported
                // with Excel's default quality and page range. Unlike ToPDF, no default name is
                // derived when destPdf is empty.
                workBook.ExportAsFixedFormat(targetType, destPdf,
                  missingObject, missingObject, missingObject, missingObject, missingObject,
                  missingObject, missingObject);

                // The workbook is closed without saving and the reference is set to null, so the
                // finally block does not close it a second time.
                workBook.Close(false, missingObject, missingObject);
                workBook = null;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("XLSToPDF Exception: " + ex.ToString());
                UpdateLogFile("ERR", "XLSToPDF --> " + sourceFile + " (" + ex.ToString() + ")");
                // The finally block still runs after this return, so Excel is quit on the error
                // path too.
                return false;
            }
            finally
            {
                // The workbook is still open here only after an error.
                if (workBook != null)
                {
                    workBook.Close(false, missingObject, missingObject);
                }
                if (excelApplication != null)
                {
                    excelApplication.Quit();
                }
            }
            
            // Success is judged by whether the PDF now exists, not by the absence of an exception.
            if (System.IO.File.Exists(destPdf))
            {
                return true;
            }

            return false;
        }

        public bool ToPDF(string sourceFile, string destPdf)
        {
            // Word is created before the try block so that the catch block can quit it.
            MSWord.Application appWordToPDFConverter = new MSWord.Application();
            Object missingObject = System.Reflection.Missing.Value;
            
            try
            {

                // The conversion runs with Word hidden and screen updating off, since no user
                // interaction is needed.
                appWordToPDFConverter.Visible = false;
                appWordToPDFConverter.ScreenUpdating = false;

                Object FileToOpen = sourceFile;
                Object readOnlyObject = false;
                Object isVisibleObject = true;

                MSWord.Document docWordToPDFConverter = appWordToPDFConverter.Documents.Open(ref FileToOpen,
                            ref readOnlyObject, ref isVisibleObject, ref missingObject,
                            ref missingObject, ref missingObject, ref missingObject,
                            ref missingObject, ref missingObject, ref missingObject,
                            ref missingObject, ref missingObject, ref missingObject,
                            ref missingObject, ref missingObject, ref missingObject);

                docWordToPDFConverter.Activate();

                // An empty destPdf is derived in the same way as in ToWord, so
                // "C:\docs\report.docx" becomes "C:\docs\report.pdf". The same Replace rules
                // apply: every occurrence of the extension is replaced, and a name without an
                // extension throws.
                if (destPdf == "")
                {
                    string sExt = System.IO.Path.GetExtension(sourceFile);
                    destPdf = sourceFile.Replace(sExt, ".pdf");
                }


                object outputFileName = destPdf;
                // SaveAs with wdFormatPDF writes a PDF export, while the open document remains a
                // Word document.
                object fileFormat = MSWord.WdSaveFormat.wdFormatPDF;

                // Any existing PDF at the target path is removed before saving.
                if (System.IO.File.Exists(destPdf))
                {
                    System.IO.File.Delete(destPdf);
                }

                docWordToPDFConverter.SaveAs(ref outputFileName, ref fileFormat,
                              ref missingObject, ref missingObject,
                              ref missingObject, ref missingObject, ref missingObject,
                              ref missingObject, ref missingObject, ref missingObject,
                              ref missingObject, ref missingObject, ref missingObject,
                              ref missingObject, ref missingObject, ref missingObject);


                // Close and Quit Word.
                Object saveChangesObject = MSWord.WdSaveOptions.wdDoNotSaveChanges;
                if (docWordToPDFConverter != null)
                {
                    docWordToPDFConverter.Close(ref saveChangesObject, ref missingObject, ref missingObject);
                }
                docWordToPDFConverter = null;

                UpdateLogFile("OK", "ToPDF --> " + sourceFile + " to " + outputFileName);
                
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("ToPDF Exception: " + ex.ToString());
                UpdateLogFile("ERR", "ToPDF --> " + sourceFile + " (" + ex.ToString() +")");

                //Close and Quit Word.
                if (appWordToPDFConverter != null)
                {
                    appWordToPDFConverter.Quit(ref missingObject, ref missingObject, ref missingObject);
                }
                appWordToPDFConverter = null;                
                
                // After logging and quitting Word, the exception is rethrown, so a failed
                // conversion never returns false.
                throw ex;
            }

             if (appWordToPDFConverter != null)
             {
                 appWordToPDFConverter.Quit(ref missingObject, ref missingObject, ref missingObject);
             }
             appWordToPDFConverter = null;

            // The result is true whenever SaveAs did not throw; unlike XLSToPDF, the output file
            // is not checked.
            return true;


        }



        /// <summary>
        /// Check if MSWord Framework is installed, and get Version
        /// </summary>
        /// <returns></returns>
        public bool IsInstalled()
        {
            bool bInstalled = false;

            try
            {

                // Checking the installation starts and quits a Word instance through GetVersion,
                // which catches its own errors and returns an empty string, so this catch only
                // handles what escapes it.
                string sVersion = GetVersion();

                // A non-empty version string is taken as proof that Word could be started.
                if ( sVersion != null && sVersion.Length > 0)
                {
                    bInstalled = true;
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine("IsInstalled Exception: " + ex.ToString());
                bInstalled = false;
            }

            return bInstalled;
        }

        /// <summary>
        /// Get interop version
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            MSWord.Application wordApp = null;
            object oMissing = System.Reflection.Missing.Value;                
            try
            {
                // Being able to create the Word application is itself the test; if Word is not
                // available, this line throws and control goes to the catch block.
                wordApp = new MSWord.ApplicationClass();
                wordApp.Visible = false;
                string sVersion = wordApp.Version.ToString();

                // Word is quit before returning so that the version probe leaves no process
                // running.
                if (wordApp != null)
                {
                    wordApp.Quit(ref oMissing, ref oMissing, ref oMissing);
                }
                wordApp = null;

                return sVersion;
            }
            catch (Exception ex)
            {
                // Errors here go only to the console, not to the log file, even in verbose mode.
                System.Console.WriteLine("GetVersion Exception: " + ex.ToString());

                if (wordApp != null)
                {
                    wordApp.Quit(ref oMissing, ref oMissing, ref oMissing);                 
                }
                    wordApp = null;

             }

            // An empty string signals that Word could not be started or queried, and IsInstalled
            // reads it as not installed.
            return "";
        }

        



    }
}
