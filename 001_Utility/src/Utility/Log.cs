/*
 * Formats log lines with a one-letter level, a local timestamp and a tag. Each line goes to the
 * console, to a process-wide text buffer and, unless turned off for that instance, to a text file.
 * All instances share the static buffer, which LogGet and LogClear read and reset, while the file
 * path, tag and file switch belong to each instance. The constructor picks the file path and
 * deletes an oversized file before any message is written.
 */
using System;
using System.IO;

namespace Utility
{
    public class Log
    {
        /// <summary>
        /// The size is checked only when an instance is constructed; a file over it is deleted
        /// whole, not trimmed, and a long-lived instance can still grow it past this size.
        /// </summary>
        const long MAX_LOG_SIZE_BYTE = 2048000;
        
        enum LOG_TYPE
        {
            DEBUG,
            WARNING,
            ERROR,
            ASSERT
        };

        /// <summary>
        /// Every message from every instance is appended here; it grows until LogGet(true) or
        /// LogClear empties it.
        /// </summary>
        static private string globalLog = "";

        public Log(string i_tag, string i_logFile = "")
        {
            // An empty path selects a default file in a fixed subfolder of the user's Personal
            // folder and creates that folder if needed; a path given by the caller gets no folder
            // creation.
            if (i_logFile == "")
            {
                string appFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "/XRayLicense";
                if (!Directory.Exists(appFolder))
                    Directory.CreateDirectory(appFolder);
                i_logFile = appFolder+"/XRayLicenseLog.txt";
            }
            m_logFile = i_logFile;
            m_tag = i_tag;
            // Runs after m_logFile is assigned because it reads that field.
            ClearLogFileIfTooBig();
        }

        private void ClearLogFileIfTooBig()
        {
            try
            {
                if (File.Exists(m_logFile))
                {
                    FileInfo fi = new FileInfo(m_logFile);
                    if (fi.Length > MAX_LOG_SIZE_BYTE)
                        File.Delete(m_logFile);
                }
            }
            catch(Exception e)
            {
                // A failed delete is only reported on the console, so construction does not throw
                // here.
                Console.WriteLine("Cannot clear log file: " + m_logFile + ". Error: " + e.ToString());
            }
        }

        public void SaveToFile(bool bSave)
        {
            m_saveToFile = bSave;
        }

        static public string LogGet(bool bClear = false)
        {
            string ret = globalLog;
            if (bClear)
                globalLog = "";
            return ret;
        }

        static public void LogClear()
        {
            globalLog = "";
        }

        string m_tag = "";
        string m_logFile = "";
        /// <summary>
        /// Defaults to true; SaveToFile(false) stops only file output, while the console and the
        /// shared buffer still get every message.
        /// </summary>
        bool m_saveToFile = true;

        public void Printf(string logText)
        {
            Printf(m_tag, logText);
        }

        public void Printf(string tag, string logText)
        {
            string msg = formatText(Log.LOG_TYPE.DEBUG, tag, logText);
            Console.WriteLine(msg);
            globalLog += msg + Environment.NewLine;
            WriteToLogFile(msg);
        }

        public void Warning(string logText)
        {
            Warning(m_tag, logText);
        }

        public void Warning(string tag, string logText)
        {
            string msg = formatText(Log.LOG_TYPE.WARNING, tag, logText);
            Console.WriteLine(msg);
            globalLog += msg + Environment.NewLine;
            WriteToLogFile(msg);
        }

        public void Assert(string tag, string logText)
        {
            string msg = formatText(Log.LOG_TYPE.ASSERT, tag, logText);
            Console.WriteLine(msg);
            globalLog += msg + Environment.NewLine;
            WriteToLogFile(msg);
            // Throws only after the line is logged, using the raw logText as the exception message
            // rather than the formatted line.
            throw new Exception(logText);
        }

        public void Assert(string logText)
        {
            Assert(m_tag, logText);
        }

        public void Assert(bool bCondition, string tag, string logText)
        {
            // The overloads that take a condition log and throw only when it is false.
            if (!bCondition)
                Assert(tag, logText);
        }

        public void Assert(bool bCondition, string logText)
        {
            if (!bCondition)
                Assert(m_tag, logText);
        }

        public void Error(string logText)
        {
            Error(m_tag, logText);
        }

        public void Error(string tag, string logText)
        {
            string msg = formatText(Log.LOG_TYPE.ERROR, tag, logText);
            Console.WriteLine(msg);
            globalLog += msg + Environment.NewLine;
            WriteToLogFile(msg);
        }

        private string formatText(Log.LOG_TYPE type, string tag, string logText)
        {
            // Uses the current culture's default date-time format, so the timestamp text depends
            // on machine settings.
            string sDateTime = DateTime.Now.ToString();

            string sType = "";
            switch (type)
            {
                case Log.LOG_TYPE.DEBUG:
                    sType = "I";
                    break;
                case Log.LOG_TYPE.WARNING:
                    sType = "W";
                    break;
                case Log.LOG_TYPE.ERROR:
                    sType = "E";
                    break;
                case Log.LOG_TYPE.ASSERT:
                    sType = "A";
                    break;
                default:
                    sType = "?";
                    break;
            }
            // For example, ERROR with tag CRYPT and text "boom" gives "E| <timestamp>
            // [CRYPT]:boom", with no space after the colon; DEBUG is written as I.
            return sType + "| " + sDateTime + " [" + tag + "]:" + logText;
        }

        private void WriteToLogFile(string i_text)
        {
            if (m_saveToFile)
            {
                try
                {
                    if (m_logFile != "")
                        System.IO.File.AppendAllText(m_logFile, i_text + Environment.NewLine);
                }
                catch (Exception e)
                {
                    // Write failures are only printed to the console, so a logging call never
                    // fails because of the file.
                    Console.WriteLine("Cannot write to log file: " + m_logFile + ". Error: " + e.ToString());
                }
            }
        }
    }//Log
}
