/*
 * Wraps a ClosedXML workbook plus one current worksheet that most methods act on. NewWorkbook or
 * OpenWorkbook must run first; until then the other methods return false, 0 or null. AddSheet and
 * SetActiveSheet change the current sheet, while the read and autosize methods take an optional
 * 1-based sheet position, with -1 for the current one. Cell writes go through SetCellDataMacro,
 * which parses numbers with Italian separators, and styling goes through SetStyleCore; the row
 * variants apply them to parallel arrays. SaveAs writes the file without recomputing formulas.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;

using ClosedXML;
using ClosedXML.Excel;
using ClosedXML.Utils;

public class ClosedXMLWrapper
{
    /// <summary>
    /// Set by NewWorkbook or OpenWorkbook and replaced, not disposed, on each later call; null
    /// until then.
    /// </summary>
    private ClosedXML.Excel.XLWorkbook workbook = null;
    /// <summary>
    /// The current sheet, used by cell writes, styling, SetColumnSize and the -1 sheet default.
    /// </summary>
    private ClosedXML.Excel.IXLWorksheet worksheet = null;

    /// <summary>
    /// Runs DependencyLoader's static constructor, so its assembly resolve handler is registered
    /// before the first instance is used.
    /// </summary>
    static ClosedXMLWrapper()
    {
        DependencyLoader.Init();
    }

    ~ClosedXMLWrapper()
    {
    }

    /// <summary>
    /// Creates and saves a one-cell workbook, leaving it and its sheet as the current ones.
    /// </summary>
    public void TEST(string filePath)
    {
        // Crea un nuovo documento Excel vuoto
        workbook = new ClosedXML.Excel.XLWorkbook();

        // Aggiungi un foglio
        worksheet = workbook.Worksheets.Add("Sample Sheet");

        // Inserisci un valore in A1
        worksheet.Cell("A1").Value = "Hello World!";

        // Salva il file
        workbook.SaveAs(filePath);
    }

    /// <summary>
    /// An empty sheetName gives a sheet named "Foglio 1".
    /// </summary>
    public bool NewWorkbook(string sheetName = "")
    {
        // Crea un nuovo documento Excel vuoto
        workbook = new ClosedXML.Excel.XLWorkbook();
        if (workbook == null)
            return false;

        // Aggiungi un foglio
        worksheet = workbook.Worksheets.Add(sheetName != "" ? sheetName : "Foglio 1");

        return worksheet != null;
    }

    public bool OpenWorkbook(string filename, bool bReadOnly = false)
    {
        if (bReadOnly)
        {
            // The shared read mode lets the file be opened while another program still has it open
            // for writing. The workbook is read from a copy in memory, so the file is closed at
            // once and a later SaveAs still finds its source.
            MemoryStream memoryStream = new MemoryStream();
            using (FileStream fileStream = new FileStream(filename,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fileStream.CopyTo(memoryStream);
            }
            workbook = new XLWorkbook(memoryStream);
        }
        else
        {
            workbook = new XLWorkbook(filename);
        }

        if (workbook == null)
            return false;

        // Apri il primo foglio
        worksheet = workbook.Worksheets.First();

        return worksheet != null;
    }

    public bool SetWorkbookTitle(string title)
    {
        if (workbook == null)
            return false;

        workbook.Properties.Title = title;

        return true;
    }

    public bool SetWorkbookOwner(string owner)
    {
        if (workbook == null)
            return false;

        workbook.Properties.Author = owner;

        return true;
    }

    public bool AddSheet(string sheetName)
    {
        if (workbook == null)
            return false;

        // Aggiungi un foglio
        worksheet = workbook.Worksheets.Add(sheetName);

        return worksheet != null;
    }

    public bool SetSheetName(string sheetName)
    {
        if (worksheet == null)
            return false;

        worksheet.Name = sheetName;

        return true;
    }

    /// <summary>
    /// idx goes to Worksheet(int), which is 1-based, so the first sheet is 1; the sheet also
    /// becomes the tab shown when the file is opened.
    /// </summary>
    public bool SetActiveSheet(int idx)
    {
        if (workbook == null)
            return false;

        worksheet = workbook.Worksheet(idx).SetTabActive();

        return true;
    }

    public int GetSheetCount()
    {
        if (workbook == null)
            return 0;

        return workbook.Worksheets.Count;
    }

    public bool SaveAs(string filePath)
    {
        if (workbook == null)
            return false;

        SaveOptions saveOpt = new ClosedXML.Excel.SaveOptions();
        // Formulas are stored as written and their values are not recomputed while saving.
        saveOpt.EvaluateFormulasBeforeSaving = false;
        workbook.SaveAs(filePath, saveOpt);
        return true;
    }

    /// <summary>
    /// cellPos is an address such as "B3"; the value comes back as displayed, with the cell's
    /// number format applied.
    /// </summary>
    public string ReadSingleCellAsString(string cellPos, int sheet = -1)
    {
        if (workbook == null)
            return null;

        // -1 selects the current sheet; any other value is a 1-based sheet position.
        IXLWorksheet ws = (sheet == -1) ? worksheet : workbook.Worksheet(sheet);
        if (ws == null)
            return null;

        IXLCell cell = ws.Cell(cellPos);
        if (cell == null)
            return null;

        return cell.GetFormattedString();
    }

    /// <summary>
    /// Copies the used range, not the sheet from A1: if data starts at C2, result[0,0] holds C2.
    /// Values come from GetString, without number formatting, unlike ReadSingleCellAsString, and a
    /// sheet with no used cells returns null.
    /// </summary>
    public string[,] ReadAllCells(int sheet = -1)
    {
        if (workbook == null)
            return null;

        IXLWorksheet ws = (sheet == -1) ? worksheet : workbook.Worksheet(sheet);
        if (ws == null)
            return null;

        IXLRange range = ws.RangeUsed();
        if (range == null)
            return null;
        int rows = range.RowCount();
        int cols = range.ColumnCount();
        if (rows == 0 || cols == 0)
            return null;

        string[,] result = new string[rows, cols];

        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                // Range cells are 1-based while the array is 0-based.
                result[i, j] = range.Cell(i + 1, j + 1).GetString();
            }
        }

        return result;
    }

    /// <summary>
    /// Clears only the contents, sets the data type and writes value according to it, keeping the
    /// cell's style; a non-empty cellFormat replaces the number format. Returns false only when a
    /// Number value cannot be parsed.
    /// </summary>
    private bool SetCellDataMacro(IXLCell cell, ClosedXML.Excel.XLDataType dataType, string value, string cellFormat)
    {
        cell.Clear(ClosedXML.Excel.XLClearOptions.Contents);
        cell.SetDataType(dataType);

        switch (dataType)
        {
            case ClosedXML.Excel.XLDataType.Text:
                {
                    cell.SetValue<string>(value);
                } break;
            case ClosedXML.Excel.XLDataType.Number:
                {
                    try
                    {
                        // When both separators appear, dots are taken as thousands separators and
                        // removed: "1.234,5" becomes "1234,5".
                        if (!String.IsNullOrEmpty(value) && value.Contains(".") && value.Contains(","))
                            value = value.Replace(".", "");

                        // Remaining dots become the it-IT decimal comma, so "3.5" and "3,5" both
                        // give 3.5 and "1.234,5" gives 1234.5, while a lone dot as in "1.234"
                        // gives 1.234. Null or unparsable input throws and goes to the catch.
                        double res = Convert.ToDouble(value.Trim().Replace('.', ','), CultureInfo.GetCultureInfo("it-IT"));
                        cell.Value = res;
                    }
                    catch
                    {
                        // The cell turns back to text and holds value as it stands after the dot
                        // removal above.
                        cell.SetDataType(ClosedXML.Excel.XLDataType.Text);
                        cell.Value = value;
                        return false;
                    }
                }
                break;
            // Any other data type stores the value as text.
            default: cell.SetValue<String>(value); break;
        }

        if (cellFormat != "")
        {
            cell.Style.NumberFormat.Format = cellFormat;
        }

        return true;
    }

    /// <summary>
    /// row and col are 1-based; the result is SetCellDataMacro's, false when a number could not be
    /// parsed.
    /// </summary>
    public bool SetSingleCellData(int row, int col, string value, ClosedXML.Excel.XLDataType dataType = ClosedXML.Excel.XLDataType.Text, string cellFormat = "")
    {
        if (workbook == null || worksheet == null)
            return false;

        IXLCell cell = worksheet.Cell(row, col);
        if (cell == null)
            return false;

        return SetCellDataMacro(cell, dataType, value, cellFormat);
    }

    public bool SetSingleCellData(string cellPos, string value, ClosedXML.Excel.XLDataType dataType = ClosedXML.Excel.XLDataType.Text, string cellFormat = "")
    {
        if (workbook == null || worksheet == null)
            return false;

        IXLCell cell = worksheet.Cell(cellPos);
        if (cell == null)
            return false;

        return SetCellDataMacro(cell, dataType, value, cellFormat);
    }

    /// <summary>
    /// Parallel arrays: entry i of each array describes one cell, so all of them must be at least
    /// as long as row. Unlike the single-cell versions, a failed number parse does not change the
    /// result, which is true once the loop ends.
    /// </summary>
    public bool SetSingleRowData(int[] row, int[] col, string[] value, ClosedXML.Excel.XLDataType[] dataType, string[] cellFormat)
    {
        if (workbook == null || worksheet == null)
            return false;

        for (int i = 0; i < row.Length; i++)
        {
            IXLCell cell = worksheet.Cell(row[i], col[i]);
            if (cell == null)
                return false;

            SetCellDataMacro(cell, dataType[i], value[i], cellFormat[i]);
        }

        return true;
    }

    /// <summary>
    /// Same as the overload above, with cell addresses such as "C4" in place of row and column
    /// pairs.
    /// </summary>
    public bool SetSingleRowData(string[] cellPos, string[] value, ClosedXML.Excel.XLDataType[] dataType, string[] cellFormat)
    {
        if (workbook == null || worksheet == null)
            return false;

        for (int i = 0; i < cellPos.Length; i++)
        {
            IXLCell cell = worksheet.Cell(cellPos[i]);
            if (cell == null)
                return false;

            SetCellDataMacro(cell, dataType[i], value[i], cellFormat[i]);
        }

        return true;
    }

    /// <summary>
    /// colIdx is 1-based, and size is in Excel column-width units.
    /// </summary>
    public bool SetColumnSize(int colIdx, float size)
    {
        if (workbook == null || worksheet == null)
            return false;

        worksheet.Column(colIdx).Width = size;

        return true;
    }

    /// <summary>
    /// With both limits negative, the sheet's Columns() are fitted with no bounds. Otherwise a
    /// non-positive limit falls back to 1 or 9999 and only columns with content are fitted between
    /// the limits, e.g. min 0 and max 40 fits used columns between widths 1 and 40.
    /// </summary>
    public bool AutosizeColumnsWidth(int sheet = -1, int minColWidth = -1, int maxColWidth = -1)
    {
        if (workbook == null)
            return false;

        IXLWorksheet ws = (sheet == -1) ? worksheet : workbook.Worksheet(sheet);
        if (ws == null)
            return false;

        if (minColWidth < 0 && maxColWidth < 0)
        {
            ws.Columns().AdjustToContents();
        }
        else
        {
            if (minColWidth <= 0)
            {
                minColWidth = 1;
            }

            if (maxColWidth <= 0)
            {
                maxColWidth = 9999;
            }

            foreach (var col in ws.ColumnsUsed(ClosedXML.Excel.XLCellsUsedOptions.AllContents))
            {
                col.AdjustToContents((double)minColWidth, (double)maxColWidth);
            }
        }

        return true;
    }

    public bool AutosizeAllSheets(int minColWidth = -1, int maxColWidth = -1)
    {
        if (workbook == null)
            return false;

        // Applies the AutosizeColumnsWidth rules to each sheet by 1-based position; limits
        // replaced on the first sheet stay replaced for the rest.
        for (int i = 0; i < workbook.Worksheets.Count; i++ )
        {
            var ws = workbook.Worksheet(i + 1);
            if (ws != null)
            {
                if (minColWidth < 0 && maxColWidth < 0)
                {
                    ws.Columns().AdjustToContents();
                }
                else
                {
                    if (minColWidth <= 0)
                    {
                        minColWidth = 1;
                    }

                    if (maxColWidth <= 0)
                    {
                        maxColWidth = 9999;
                    }

                    foreach (var col in ws.ColumnsUsed(ClosedXML.Excel.XLCellsUsedOptions.AllContents))
                    {
                        col.AdjustToContents((double)minColWidth, (double)maxColWidth);
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Sets the data type of a cell on the current sheet without writing a new value.
    /// </summary>
    public bool SetCellDataType(string cellPos, XLDataType dataType)
    {
        if (workbook == null || worksheet == null)
            return false;

        var cell = worksheet.Cell(cellPos);
        if (cell == null)
            return false;

        cell.SetDataType(dataType);

        return true;
    }

    /// <summary>
    /// Does nothing unless a font name and a positive size are given, so a call must supply both to
    /// apply any part of the style. Colors are ARGB integers passed to XLColor.FromArgb, and the
    /// border style and color apply to all four outside edges.
    /// </summary>
    private void SetStyleCore(IXLCell cell, string textFont, float textSize,
        bool bold, int bgCol, int textCol, XLBorderStyleValues borderStyle, int borderCol, bool underline, bool italic, bool bWrapText,
        XLAlignmentHorizontalValues horizontalAlignment, XLAlignmentVerticalValues verticalAlignment)
    {
        if (textFont == "" || textFont == null || textSize <= 0)
            return;

        cell.Style.Font.SetFontName(textFont);
        cell.Style.Font.SetFontSize(textSize);
        cell.Style.Font.SetBold(bold);
        cell.Style.Font.SetUnderline(underline ? XLFontUnderlineValues.Single : XLFontUnderlineValues.None);
        cell.Style.Font.SetItalic(italic);

        cell.Style.Alignment.SetWrapText(bWrapText);
        cell.Style.Alignment.SetHorizontal(horizontalAlignment);
        cell.Style.Alignment.SetVertical(verticalAlignment);

        XLColor col;
        
        // Colore del testo
        col = XLColor.FromArgb(textCol);
        cell.Style.Font.SetFontColor(col);

        // Colore di sfondo
        col = XLColor.FromArgb(bgCol);
        cell.Style.Fill.SetBackgroundColor(col);

        // Stile del contorno
        cell.Style.Border.OutsideBorder = borderStyle;

        // Colore del contorno
        col = XLColor.FromArgb(borderCol);
        cell.Style.Border.OutsideBorderColor = col;
    }

    /// <summary>
    /// Returns true even when SetStyleCore skipped the cell for a missing font or size.
    /// </summary>
    public bool SetCellStyle(int row, int col, string textFont, float textSize,
        bool bold, int bgCol, int textCol, XLBorderStyleValues borderStyle, int borderCol, bool underline, bool italic, bool bWrapText,
        XLAlignmentHorizontalValues horizontalAlignment, XLAlignmentVerticalValues verticalAlignment)
    {
        if (workbook == null || worksheet == null)
            return false;

        IXLCell cell = worksheet.Cell(row, col);
        if (cell == null)
            return false;

        SetStyleCore(cell, textFont, textSize, bold, bgCol, textCol, borderStyle, borderCol, underline, italic, bWrapText, horizontalAlignment, verticalAlignment);

        return true;
    }

    public bool SetCellStyle(string cellPos, string textFont, float textSize,
        bool bold, int bgCol, int textCol, XLBorderStyleValues borderStyle, int borderCol, bool underline, bool italic, bool bWrapText,
        XLAlignmentHorizontalValues horizontalAlignment, XLAlignmentVerticalValues verticalAlignment)
    {
        if (workbook == null || worksheet == null)
            return false;

        IXLCell cell = worksheet.Cell(cellPos);
        if (cell == null)
            return false;

        SetStyleCore(cell, textFont, textSize, bold, bgCol, textCol, borderStyle, borderCol, underline, italic, bWrapText, horizontalAlignment, verticalAlignment);

        return true;
    }

    /// <summary>
    /// Parallel arrays indexed like SetSingleRowData; every array must be at least as long as row.
    /// </summary>
    public bool SetRowStyle(int[] row, int[] col, string[] textFont, float[] textSize,
        bool[] bold, int[] bgCol, int[] textCol, XLBorderStyleValues[] borderStyle, int[] borderCol, bool[] underline, bool[] italic, bool[] bWrapText,
        XLAlignmentHorizontalValues[] horizontalAlignment, XLAlignmentVerticalValues[] verticalAlignment)
    {
        if (workbook == null || worksheet == null)
            return false;

        for (int i = 0; i < row.Length; i++)
        {
            IXLCell cell = worksheet.Cell(row[i], col[i]);
            if (cell == null)
                return false;

        SetStyleCore(cell, textFont[i], textSize[i], bold[i], bgCol[i], textCol[i], borderStyle[i], borderCol[i], underline[i], italic[i], bWrapText[i],
            horizontalAlignment[i], verticalAlignment[i]);
        }

        return true;
    }

    public bool SetRowStyle(string[] cellPos, string[] textFont, float[] textSize,
        bool[] bold, int[] bgCol, int[] textCol, XLBorderStyleValues[] borderStyle, int[] borderCol, bool[] underline, bool[] italic, bool[] bWrapText,
        XLAlignmentHorizontalValues[] horizontalAlignment, XLAlignmentVerticalValues[] verticalAlignment)
    {
        if (workbook == null || worksheet == null)
            return false;

        for (int i = 0; i < cellPos.Length; i++)
        {
            IXLCell cell = worksheet.Cell(cellPos[i]);
            if (cell == null)
                return false;

            SetStyleCore(cell, textFont[i], textSize[i], bold[i], bgCol[i], textCol[i], borderStyle[i], borderCol[i], underline[i], italic[i], bWrapText[i],
                horizontalAlignment[i], verticalAlignment[i]);
        }

        return true;
    }

    /// <summary>
    /// Only the digits of cellPos are kept, so "B12" gives row 12 and the column letters are
    /// ignored; "A3" with nRows 2 makes new empty rows 4 and 5. An address with no digits makes
    /// int.Parse throw.
    /// </summary>
    public bool InsertEmptyRows(string cellPos, int nRows = 1)
    {
        if (workbook == null || worksheet == null)
            return false;

        // Estrai eventuale colonna e riga
        string startCellRow = new string(cellPos.Where(char.IsDigit).ToArray());
        int row = int.Parse(startCellRow);
        if (row <= 0)
            return false;

        worksheet.Row(row).InsertRowsBelow(nRows);

        return true;
    }
}
