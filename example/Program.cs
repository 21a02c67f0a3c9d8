using System;
using System.Net;
using System.Text;

// Does what a caller of each library part does: one case a part, named by the first argument.
static class Program
{
    static int Main(string[] args)
    {
        switch (args.Length > 0 ? args[0] : "")
        {
            case "word": return Word(args[1], args[2], args.Length > 3 ? args[3] : "");
            case "tls": return Tls();
            case "marc": return Marc(args[1]);
            case "excel": return Excel(args[1], args[2]);
            default:
                Console.Error.WriteLine("usage: example word|tls|marc|excel ... (see README)");
                return 2;
        }
    }

    // 002: word topdf|toword|xlstopdf SOURCE [TARGET]
    static int Word(string option, string source, string target)
    {
        var word = new WordUtility.WordUtilityClass();
        Console.WriteLine("GetVersion: " + word.GetVersion());
        Console.WriteLine("IsInstalled: " + word.IsInstalled());
        bool ok = option == "toword" ? word.ToWord(source, target, false)
                : option == "xlstopdf" ? word.XLSToPDF(source, target)
                : word.ToPDF(source, target);
        Console.WriteLine(option + ": " + ok);
        return ok ? 0 : 1;
    }

    // 003: tls
    static int Tls()
    {
        new EnableTLS12.TLSHelper().EnableTLS12();
        Console.WriteLine("SecurityProtocol: " + ServicePointManager.SecurityProtocol);
        return 0;
    }

    // 004: marc TEXT (the text's UTF-8 bytes are decoded)
    static int Marc(string text)
    {
        byte[] utf8 = Encoding.UTF8.GetBytes(text);
        Console.WriteLine("DecodeToUTF8: " + Encoding.UTF8.GetString(Alnobex.MARC21Unicode.DecodeToUTF8(utf8)));
        Console.WriteLine("DecodeToWindows1252: " + BitConverter.ToString(Alnobex.MARC21Unicode.DecodeToWindows1252(utf8)));
        return 0;
    }

    // 005: excel INPUT.csv OUTPUT.xlsx (the CSV, separated by ';', becomes a workbook)
    static int Excel(string csvFile, string xlsxFile)
    {
        string[,] grid = new CSVWrapper().ReadCSV(csvFile);
        if (grid == null)
        {
            Console.WriteLine("ReadCSV: cannot read " + csvFile);
            return 1;
        }
        var excel = new ClosedXMLWrapper();
        excel.NewWorkbook("CSV");
        for (int r = 0; r < grid.GetLength(0); r++)
            for (int c = 0; c < grid.GetLength(1); c++)
                if (grid[r, c] != null)
                    excel.SetSingleCellData(r + 1, c + 1, grid[r, c]);
        excel.AutosizeColumnsWidth();
        excel.SaveAs(xlsxFile);
        var saved = new ClosedXMLWrapper();
        saved.OpenWorkbook(xlsxFile, true);
        string[,] cells = saved.ReadAllCells();
        for (int r = 0; r < cells.GetLength(0); r++)
        {
            var row = new string[cells.GetLength(1)];
            for (int c = 0; c < row.Length; c++) row[c] = cells[r, c];
            Console.WriteLine(string.Join("\t", row));
        }
        return 0;
    }
}
