// Stand-in for Microsoft Office (the Word and Excel interop): not Office itself. It hands every
// conversion to LibreOffice from Debian's packages, run as `soffice --headless`.
using System;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Office.Interop
{
    internal static class LibreOffice
    {
        // Runs soffice with the given arguments and returns what it printed.
        internal static string Run(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("soffice", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // Converts source into the target's folder, then moves the result to the target name.
        internal static void Convert(string source, string target, string format)
        {
            string fullTarget = Path.GetFullPath(target);
            string outDir = Path.GetDirectoryName(fullTarget);
            Run("--headless --convert-to " + format + " --outdir \"" + outDir + "\" \"" + Path.GetFullPath(source) + "\"");
            string produced = Path.Combine(outDir, Path.GetFileNameWithoutExtension(source) + "." + format);
            if (!File.Exists(produced))
            {
                throw new IOException("LibreOffice could not convert " + source + " to " + format);
            }
            if (produced != fullTarget)
            {
                if (File.Exists(fullTarget))
                {
                    File.Delete(fullTarget);
                }
                File.Move(produced, fullTarget);
            }
        }
    }
}
