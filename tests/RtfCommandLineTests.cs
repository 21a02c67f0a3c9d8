/*
 * Runs the rtfCommandLine30 program in process with input and output paths, checking that a bold
 * RTF run becomes a strong element. A missing input leaves no HTML file, even though the first run
 * wrote one at that path.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

public class RtfCommandLineTests
{
    /// <summary>
    /// Loads the assembly by name and passes args as the entry point's single string array
    /// parameter.
    /// </summary>
    static void Run(params string[] args) => Assembly.Load("rtfCommandLine30").EntryPoint.Invoke(null, new object[] { args });

    [Fact]
    public void ConvertsRtfToHtml_AndAMissingInputLeavesNoOutput()
    {
        string dir = Path.GetTempPath();
        string rtf = Path.Combine(dir, "rtfcl-in.rtf"), html = Path.Combine(dir, "rtfcl-out.html");
        File.WriteAllText(rtf, @"{\rtf1\ansi{\fonttbl\f0\fswiss Helvetica;}\f0 Hello {\b bold} world.\par}");
        Run(rtf, html);
        string output = File.ReadAllText(html);
        Assert.Contains("<strong>bold</strong>", output);
        Assert.Contains("Hello", output);

        Run(Path.Combine(dir, "rtfcl-none.rtf"), html);
        Assert.False(File.Exists(html));
    }
}
