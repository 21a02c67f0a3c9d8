/*
 * Exercises CSVWrapper and ClosedXMLWrapper through temporary files. Each ClosedXMLWrapper test
 * builds a workbook on the class's wrapper, then either reads it back through the wrapper or saves
 * it with Saved and reopens the file with ClosedXML, so the checks see what reached disk. xUnit
 * makes a new class instance for each test, so every test gets a fresh wrapper and its own random
 * .xlsx path, which Dispose deletes afterwards.
 */
using System;
using System.IO;
using ClosedXML.Excel;
using Xunit;

public class CSVWrapperTests
{
    [Fact]
    public void ReadCSV_KeepsShortRowsShortAndUsesTheSeparator()
    {
        // GetTempFileName creates the file, so the first ReadCSV reads an existing file; the file
        // is deleted before the second call, which then sees a missing path.
        string path = Path.GetTempFileName();
        // The second row has two fields and the third has one quoted field; the quotes keep "x|y"
        // as one value although it contains the separator.
        File.WriteAllText(path, "a|b|c\n1|2\n\"x|y\"\n");
        string[,] grid = new CSVWrapper().ReadCSV(path, "|");
        // The grid is as wide as the widest row (3 columns), and slots that short rows lack stay
        // null rather than "".
        Assert.Equal(new[,] { { "a", "b", "c" }, { "1", "2", null }, { "x|y", null, null } }, grid);
        File.Delete(path);
        // With the file gone, ReadCSV with its default separator returns null instead of throwing.
        Assert.Null(new CSVWrapper().ReadCSV(path));
    }
}

public class ClosedXMLWrapperTests : IDisposable
{
    readonly string path = Path.Combine(Path.GetTempPath(), "cxw" + Guid.NewGuid().ToString("N") + ".xlsx");
    readonly ClosedXMLWrapper wrapper = new ClosedXMLWrapper();

    /// <summary>
    /// File.Delete does nothing when the file does not exist, so tests that never call Saved are
    /// fine.
    /// </summary>
    public void Dispose() => File.Delete(path);

    /// <summary>
    /// Saves the wrapper's workbook, then reopens the file with ClosedXML so assertions check the
    /// written file, not the wrapper's memory; the caller disposes the result.
    /// </summary>
    XLWorkbook Saved()
    {
        Assert.True(wrapper.SaveAs(path));
        return new XLWorkbook(path);
    }

    [Fact]
    public void WithoutAWorkbook_EveryEditFails()
    {
        // A fresh wrapper has no workbook, so edits return false, the sheet count is 0 and
        // ReadAllCells returns null, all without throwing.
        Assert.False(wrapper.SetSingleCellData("A1", "x"));
        Assert.False(wrapper.AddSheet("S"));
        Assert.Equal(0, wrapper.GetSheetCount());
        Assert.Null(wrapper.ReadAllCells());
    }

    [Fact]
    public void Workbook_PropertiesAndSheets_SurviveSaveAndOpen()
    {
        // With no name given, the first sheet is created as "Foglio 1", as the check after saving
        // shows.
        Assert.True(wrapper.NewWorkbook());
        Assert.True(wrapper.SetWorkbookTitle("Report"));
        Assert.True(wrapper.SetWorkbookOwner("Ada"));
        Assert.True(wrapper.AddSheet("Second"));
        // The rename lands on "Second", so AddSheet makes the new sheet the one later sheet calls
        // act on.
        Assert.True(wrapper.SetSheetName("Renamed"));
        // The index is 1-based: the save finds sheet 1 active, and the A1 write that follows lands
        // on sheet 1 (read back below).
        Assert.True(wrapper.SetActiveSheet(1));
        wrapper.SetSingleCellData("A1", "on first");
        Assert.Equal(2, wrapper.GetSheetCount());
        using (var wb = Saved())
        {
            Assert.Equal("Report", wb.Properties.Title);
            Assert.Equal("Ada", wb.Properties.Author);
            Assert.Equal(new[] { "Foglio 1", "Renamed" }, new[] { wb.Worksheet(1).Name, wb.Worksheet(2).Name });
            Assert.True(wb.Worksheet(1).TabActive);
        }

        // Read-only opening shares the file with a writer that still holds it.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            var reader = new ClosedXMLWrapper();
            // Passing true opens read-only, which succeeds while the FileStream above still holds
            // the file with ReadWrite sharing.
            Assert.True(reader.OpenWorkbook(path, true));
            Assert.Equal("on first", reader.ReadSingleCellAsString("A1"));
            // The second argument picks sheet 2, whose A1 is empty and reads as "" rather than
            // null.
            Assert.Equal("", reader.ReadSingleCellAsString("A1", 2));
        }
        var opened = new ClosedXMLWrapper();
        Assert.True(opened.OpenWorkbook(path));
        Assert.Equal(2, opened.GetSheetCount());
    }

    [Fact]
    public void Numbers_TakeItalianAndDottedSeparators_AndABadNumberStaysText()
    {
        wrapper.NewWorkbook("N");
        // Row 1, column 1 is A1; "1.234,5" is read with the dot as thousands and the comma as
        // decimal mark, giving 1234.5, and the format string is applied.
        Assert.True(wrapper.SetSingleCellData(1, 1, "1.234,5", XLDataType.Number, "#,##0.00"));
        // Spaces are trimmed before parsing, and a dot with no comma is read as the decimal point:
        // 3.5.
        Assert.True(wrapper.SetSingleCellData("A2", " 3.5 ", XLDataType.Number));
        // A lone comma is the decimal mark: "1,5" becomes 1.5.
        Assert.True(wrapper.SetSingleCellData("A3", "1,5", XLDataType.Number));
        // A failed parse returns false, but the cell still keeps "12abc" as text and the requested
        // format is not applied.
        Assert.False(wrapper.SetSingleCellData("A4", "12abc", XLDataType.Number, "0.00"));
        // Text type keeps the leading zeros that a number would drop.
        Assert.True(wrapper.SetSingleCellData("A5", "007", XLDataType.Text));
        using (var wb = Saved())
        {
            var ws = wb.Worksheet(1);
            Assert.Equal(1234.5, ws.Cell("A1").GetDouble());
            Assert.Equal("#,##0.00", ws.Cell("A1").Style.NumberFormat.Format);
            Assert.Equal(3.5, ws.Cell("A2").GetDouble());
            Assert.Equal(1.5, ws.Cell("A3").GetDouble());
            Assert.Equal(XLDataType.Text, ws.Cell("A4").DataType);
            Assert.Equal("12abc", ws.Cell("A4").GetString());
            Assert.NotEqual("0.00", ws.Cell("A4").Style.NumberFormat.Format);
            Assert.Equal("007", ws.Cell("A5").GetString());
        }
    }

    [Fact]
    public void RowData_FillsEachCell()
    {
        wrapper.NewWorkbook("R");
        // Parallel arrays give one row, column, value, type and format per cell: (2,1) is A2 and
        // (2,2) is B2, where "2,5" is stored as 2.5.
        Assert.True(wrapper.SetSingleRowData(new[] { 2, 2 }, new[] { 1, 2 }, new[] { "name", "2,5" },
            new[] { XLDataType.Text, XLDataType.Number }, new[] { "", "" }));
        // "x" cannot be parsed as a number, yet the row call still returns true and the cell keeps
        // "x".
        Assert.True(wrapper.SetSingleRowData(new[] { "A3", "B3" }, new[] { "bad", "x" },
            new[] { XLDataType.Text, XLDataType.Number }, new[] { "", "" }));
        // ReadAllCells starts at the first used cell (A2), returns strings, and renders the stored
        // number with a dot as "2.5".
        Assert.Equal(new[,] { { "name", "2.5" }, { "bad", "x" } }, wrapper.ReadAllCells());
    }

    [Fact]
    public void Styles_AreAppliedOnlyWithAFontAndSize()
    {
        wrapper.NewWorkbook("S");
        // Colours are 0xRRGGBB ints. The three flags after the border colour set underline, italic
        // and wrap text, in that order, as the checks on A1 and A2 show.
        Assert.True(wrapper.SetCellStyle(1, 1, "Arial", 14, true, 0xFF0000, 0x0000FF, XLBorderStyleValues.Thin, 0x00FF00,
            true, false, true, XLAlignmentHorizontalValues.Center, XLAlignmentVerticalValues.Top));
        // With an empty font name the call still returns true but applies nothing: B1 stays not
        // bold and has no border.
        Assert.True(wrapper.SetCellStyle("B1", "", 14, true, 0xFF0000, 0, XLBorderStyleValues.Thick, 0, false, false, false,
            XLAlignmentHorizontalValues.Left, XLAlignmentVerticalValues.Top));
        Assert.True(wrapper.SetRowStyle(new[] { "A2" }, new[] { "Courier New" }, new[] { 9f }, new[] { false },
            new[] { 0 }, new[] { 0 }, new[] { XLBorderStyleValues.Dotted }, new[] { 0 }, new[] { false }, new[] { true },
            new[] { false }, new[] { XLAlignmentHorizontalValues.Right }, new[] { XLAlignmentVerticalValues.Bottom }));
        // Row 3, column 1 is A3.
        Assert.True(wrapper.SetRowStyle(new[] { 3 }, new[] { 1 }, new[] { "Arial" }, new[] { 8f }, new[] { true },
            new[] { 0 }, new[] { 0 }, new[] { XLBorderStyleValues.None }, new[] { 0 }, new[] { false }, new[] { false },
            new[] { false }, new[] { XLAlignmentHorizontalValues.Left }, new[] { XLAlignmentVerticalValues.Top }));
        using (var wb = Saved())
        {
            var a1 = wb.Worksheet(1).Cell("A1").Style;
            Assert.Equal("Arial", a1.Font.FontName);
            Assert.Equal(14, a1.Font.FontSize);
            Assert.True(a1.Font.Bold);
            Assert.Equal(XLFontUnderlineValues.Single, a1.Font.Underline);
            Assert.Equal(XLColor.FromArgb(0xFF0000), a1.Fill.BackgroundColor);
            Assert.Equal(XLColor.FromArgb(0x0000FF), a1.Font.FontColor);
            // The border style and colour go on every side, so checking the left style and the top
            // colour covers both.
            Assert.Equal(XLBorderStyleValues.Thin, a1.Border.LeftBorder);
            Assert.Equal(XLColor.FromArgb(0x00FF00), a1.Border.TopBorderColor);
            Assert.Equal(XLAlignmentHorizontalValues.Center, a1.Alignment.Horizontal);
            Assert.True(a1.Alignment.WrapText);
            Assert.False(wb.Worksheet(1).Cell("B1").Style.Font.Bold);
            Assert.Equal(XLBorderStyleValues.None, wb.Worksheet(1).Cell("B1").Style.Border.LeftBorder);
            var a2 = wb.Worksheet(1).Cell("A2").Style;
            Assert.Equal("Courier New", a2.Font.FontName);
            Assert.True(a2.Font.Italic);
            Assert.Equal(XLBorderStyleValues.Dotted, a2.Border.BottomBorder);
            Assert.True(wb.Worksheet(1).Cell("A3").Style.Font.Bold);
        }
    }

    [Fact]
    public void ColumnSizes_FixedAndFittedWithinBounds_OnOneSheetOrAll()
    {
        wrapper.NewWorkbook("One");
        // 200 wide characters need more than 40 units, while "i" needs less than 5, so both bounds
        // are exercised.
        wrapper.SetSingleCellData("A1", new string('W', 200));
        wrapper.SetSingleCellData("B1", "i");
        Assert.True(wrapper.SetColumnSize(3, 30));
        // Fits used columns between 5 and 40: A clamps down to 40 and B up to 5, while the fixed
        // width of column C stays 30.
        Assert.True(wrapper.AutosizeColumnsWidth(-1, 5, 40));
        wrapper.AddSheet("Two");
        wrapper.SetSingleCellData("A1", new string('W', 200));
        using (var wb = Saved())
        {
            Assert.Equal(40, wb.Worksheet(1).Column(1).Width);
            Assert.Equal(5, wb.Worksheet(1).Column(2).Width);
            Assert.Equal(30, wb.Worksheet(1).Column(3).Width);
        }
        // Unbounded fitting makes the long column wider than any bound here.
        Assert.True(wrapper.AutosizeColumnsWidth(2));
        using (var wb = Saved())
        {
            Assert.True(wb.Worksheet(2).Column(1).Width > 40);
        }
        // Fits every sheet with a maximum of 20, clamping column A on both sheets.
        Assert.True(wrapper.AutosizeAllSheets(-1, 20));
        using (var wb = Saved())
        {
            Assert.Equal(20, wb.Worksheet(1).Column(1).Width);
            Assert.Equal(20, wb.Worksheet(2).Column(1).Width);
        }
    }

    [Fact]
    public void InsertEmptyRows_GoBelowTheRow_AndReadAllCellsStartsAtTheFirstUsedCell()
    {
        wrapper.NewWorkbook("I");
        wrapper.SetSingleCellData("B2", "top");
        wrapper.SetSingleCellData("C3", "below");
        // Two rows are inserted below row 2, so C3 moves down to C5 while B2 stays.
        Assert.True(wrapper.InsertEmptyRows("B2", 2));
        // Row 0 is not a valid address, so the call returns false.
        Assert.False(wrapper.InsertEmptyRows("B0"));
        Assert.Equal("below", wrapper.ReadSingleCellAsString("C5"));
        string[,] all = wrapper.ReadAllCells();
        // The grid spans B2 to C5, which is 4 rows by 2 columns, with empty cells as "".
        Assert.Equal(new[,] { { "top", "" }, { "", "" }, { "", "" }, { "", "below" } }, all);
    }
}
