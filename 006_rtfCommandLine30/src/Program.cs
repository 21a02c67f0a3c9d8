/*
 * Converts the RTF file named by the first argument to HTML with RtfPipe, writing it to the path
 * in the second argument.
 */
using System.IO;
using RtfPipe;
using RtfPipe.Tokens;


namespace rtfCommandLine30
{
    class Program
    {
        static void Main(string[] args)
        {
            string filenameInp = args[0];
            string filenameOut = args[1];


            // Deleting first means a missing input leaves no stale output file behind.
            if (File.Exists(filenameOut))
            {
                File.Delete(filenameOut);
            }


            if (File.Exists(filenameInp))
            {
                string strRtf = File.ReadAllText(filenameInp);
                string outputStr = Rtf.ToHtml(strRtf, null);


                File.WriteAllText(filenameOut, outputStr);
            }
        }
    }
}
