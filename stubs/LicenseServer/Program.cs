// Stand-in for the licence server: not the real server, and it grants nothing. It listens on this
// machine at the port given on its command line and refuses every request in the client's answer
// format (a first line ERROR, then the refusal), naming the refused command when it can read it:
// an encrypted request hides its command.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LicenseServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string prefix = "http://localhost:" + int.Parse(args[0]) + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Licence server stand-in at " + prefix + ": every request is refused.");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string form;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.GetEncoding(28591)))
                {
                    form = reader.ReadToEnd();
                }
                string command = null;
                foreach (string pair in form.Split('&'))
                {
                    if (pair.StartsWith("cmd="))
                        command = Uri.UnescapeDataString(pair.Substring(4));
                }
                byte[] answer = Encoding.UTF8.GetBytes("ERROR\n" + (command != null ? "refused: " + command : "refused"));
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
