/*
 * Drives WordUtilityClass conversions on small .docx files built with the Open XML SDK in a
 * per-test temporary folder, and checks results by their leading file bytes rather than their
 * content. The collection attribute keeps these tests from running side by side. Dispose turns
 * verbose logging off and removes the folder with everything converted into it. The workbook test
 * builds its .xlsx with ClosedXMLWrapper and compares Excel's Application.Running before and after
 * XLSToPDF.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WordUtility;
using Xunit;

// LibreOffice keeps one profile, so these conversions run one at a time.
[Collection("LibreOffice")]
public class WordUtilityTests : IDisposable
{
    /// <summary>
    /// A GUID in the folder name keeps test instances apart; CreateDirectory returns the
    /// DirectoryInfo whose full path is kept.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wu" + Guid.NewGuid().ToString("N"))).FullName;
    readonly WordUtilityClass word = new WordUtilityClass();

    public void Dispose()
    {
        // Undoes verbose mode, which the logging test switches on, before the folder is deleted
        // recursively.
        word.EnableVerboseMode(false);
        Directory.Delete(dir, true);
    }

    string MakeDocx(string name)
    {
        string path = Path.Combine(dir, name);
        // The package is written when the using block disposes it, so the file is complete before
        // the path is returned.
        using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Hello word")))));
        }
        return path;
    }

    /// <summary>
    /// Compares the first five bytes with a fixed signature, so a plain text file such as "old"
    /// fails.
    /// </summary>
    static bool IsPdf(string path) => File.ReadAllBytes(path).Take(5).SequenceEqual(new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D });

    [Fact]
    public void ToPDF_WithEmptyTarget_WritesBesideTheSource()
    {
        string src = MakeDocx("letter.docx");
        // An empty target puts the output beside the source with the .pdf extension.
        Assert.True(word.ToPDF(src, ""));
        Assert.True(IsPdf(Path.Combine(dir, "letter.pdf")));
    }

    [Fact]
    public void ToPDF_ReplacesAnExistingTarget()
    {
        string src = MakeDocx("a.docx");
        string dest = Path.Combine(dir, "out.pdf");
        File.WriteAllText(dest, "old");
        Assert.True(word.ToPDF(src, dest));
        Assert.True(IsPdf(dest));
        // An explicit target means no file is also made beside the source.
        Assert.False(File.Exists(Path.Combine(dir, "a.pdf")));
    }

    [Fact]
    public void ToWord_MakesADoc()
    {
        string src = MakeDocx("b.docx");
        Assert.True(word.ToWord(src, "", false));
        // A .doc is an OLE compound file.
        Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, File.ReadAllBytes(Path.Combine(dir, "b.doc")).Take(4));
    }

    [Fact]
    public void XLSToPDF_ConvertsAWorkbookAndRefusesAMissingOne_QuittingExcelEachTime()
    {
        string src = Path.Combine(dir, "sheet.xlsx");
        var wb = new ClosedXMLWrapper();
        wb.NewWorkbook("S");
        wb.SetSingleCellData("A1", "42");
        wb.SaveAs(src);
        // Equality with this snapshot at the end shows that no call, including the two failures,
        // leaves an extra Excel running.
        int running = Microsoft.Office.Interop.Excel.Application.Running;
        string dest = Path.Combine(dir, "sheet-out.pdf");
        Assert.True(word.XLSToPDF(src, dest));
        Assert.True(IsPdf(dest));
        // A missing source returns false rather than throwing.
        Assert.False(word.XLSToPDF(Path.Combine(dir, "none.xlsx"), dest));
        // The target is a folder, so the export fails.
        Assert.False(word.XLSToPDF(src, Directory.CreateDirectory(Path.Combine(dir, "q-dir.pdf")).FullName));
        Assert.Equal(running, Microsoft.Office.Interop.Excel.Application.Running);
    }

    [Fact]
    public void Print_PreviewsAndCloses()
    {
        Assert.True(word.Print(MakeDocx("p.docx")));
    }

    [Fact]
    public void Versions()
    {
        // GetVersion reports the LibreOffice product string, while GetDLLVersion reports this
        // library's own fixed version.
        Assert.StartsWith("LibreOffice", word.GetVersion());
        Assert.True(word.IsInstalled());
        Assert.Equal("1.3.2", word.GetDLLVersion());
    }

    [Fact]
    public void VerboseMode_LogsNewestFirstOnTheDesktop_AndAMissingSourceIsRethrown()
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        Directory.CreateDirectory(desktop);
        string log = Path.Combine(desktop, "wordutility.txt");
        // Deleting first means the log holds only this test's entries.
        File.Delete(log);
        word.EnableVerboseMode(true);
        string src = MakeDocx("v.docx");
        word.ToPDF(src, "");
        string missing = Path.Combine(dir, "missing.docx");
        // In verbose mode a missing source is logged as [ERR] and the exception still leaves
        // ToPDF.
        Assert.ThrowsAny<Exception>(() => word.ToPDF(missing, ""));
        // Entries are separated by "\n\r". The error, written after the success, is at index 0, so
        // new entries go on top.
        string[] lines = File.ReadAllText(log).Split(new[] { "\n\r" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("[ERR]\t | ToPDF --> " + missing, lines[0]);
        Assert.StartsWith("[OK]\t | ToPDF --> " + src, lines[1]);
    }
}
