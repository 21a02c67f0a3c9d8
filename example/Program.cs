/*
 * Exercises one library per run, picked by the first argument, and prints what its calls return.
 * The exit code is 0 on success, 1 when a conversion or a CSV read fails, and 2 for a missing or
 * unknown case. The labview case plays the host. It passes every value as an ObjectId through one
 * DNRuntime, registers a native function pointer for a timer event, and releases the timer's id at
 * the end.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NationalInstruments.LabVIEW;

// Does what a caller of each library part does: one case a part, named by the first argument.
static class Program
{
    static int Main(string[] args)
    {
        // With no arguments the empty string selects the usage message.
        switch (args.Length > 0 ? args[0] : "")
        {
            case "license": return License(args[1], args[2]);
            case "word": return Word(args[1], args[2], args.Length > 3 ? args[3] : "");
            case "tls": return Tls();
            case "marc": return Marc(args[1]);
            case "excel": return Excel(args[1], args[2]);
            case "labview": return LabVIEW(args[1], args[2]);
            default:
                Console.Error.WriteLine("usage: example license|word|tls|marc|excel|labview ... (see README)");
                return 2;
        }
    }

    // 001: license SERVER-URL SERIAL
    static int License(string url, string serial)
    {
        var license = new XRayLicenseDLL.XRayLicenseDLLClass();
        // Init comes first because every later call works against the server URL and product given
        // here.
        license.Init(url, "EXAMPLE-PRODUCT", "example");
        license.SetProductVersion("1.0");
        Console.WriteLine("StartSession: " + license.StartSession());
        Console.WriteLine("TryToActivate: " + license.TryToActivate(serial));
        Console.WriteLine("GetLastError: " + license.GetLastError());
        Console.WriteLine("IsActivated: " + license.IsActivated());
        string key = "", keySerial = "", keyProduct = "", keyVersion = "";
        // The key comes back through ref and is passed straight to VerifyRequestKey. That call
        // fills the serial, product and version it finds in the key.
        Console.WriteLine("GetRequestKey: " + license.GetRequestKey(serial, ref key) + " " + key);
        Console.WriteLine("VerifyRequestKey: " + license.VerifyRequestKey(key, ref keySerial, ref keyProduct, ref keyVersion)
            + " " + keySerial + " " + keyProduct + " " + keyVersion);
        return 0;
    }

    // 002: word topdf|toword|xlstopdf SOURCE [TARGET]
    static int Word(string option, string source, string target)
    {
        var word = new WordUtility.WordUtilityClass();
        Console.WriteLine("GetVersion: " + word.GetVersion());
        Console.WriteLine("IsInstalled: " + word.IsInstalled());
        // Any option other than toword or xlstopdf, including a misspelt one, converts to PDF.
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
        // SecurityProtocol is process-wide, so this shows the flags the helper left set.
        Console.WriteLine("SecurityProtocol: " + ServicePointManager.SecurityProtocol);
        return 0;
    }

    // 004: marc TEXT (the text's UTF-8 bytes are decoded)
    static int Marc(string text)
    {
        byte[] utf8 = Encoding.UTF8.GetBytes(text);
        Console.WriteLine("DecodeToUTF8: " + Encoding.UTF8.GetString(Alnobex.MARC21Unicode.DecodeToUTF8(utf8)));
        // The bytes print as dash-separated hex pairs, for example 54-68 for "Th".
        Console.WriteLine("DecodeToWindows1252: " + BitConverter.ToString(Alnobex.MARC21Unicode.DecodeToWindows1252(utf8)));
        return 0;
    }

    // 005: excel INPUT.csv OUTPUT.xlsx (the CSV, separated by ';', becomes a workbook)
    static int Excel(string csvFile, string xlsxFile)
    {
        string[,] grid = new CSVWrapper().ReadCSV(csvFile);
        // A null grid means the CSV could not be read. Null cells inside a grid are skipped below.
        if (grid == null)
        {
            Console.WriteLine("ReadCSV: cannot read " + csvFile);
            return 1;
        }
        var excel = new ClosedXMLWrapper();
        excel.NewWorkbook("CSV");
        // The grid is 0-based and the workbook 1-based, so grid[0,0] goes to row 1, column 1.
        for (int r = 0; r < grid.GetLength(0); r++)
            for (int c = 0; c < grid.GetLength(1); c++)
                if (grid[r, c] != null)
                    excel.SetSingleCellData(r + 1, c + 1, grid[r, c]);
        excel.AutosizeColumnsWidth();
        excel.SaveAs(xlsxFile);
        // A fresh wrapper reads the saved file back, so the printout shows what was written.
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

    // 007: labview ASCII-TEXT NUMBER (the host's part: everything goes through DNRuntime)
    static int LabVIEW(string text, string number)
    {
        var runtime = new DNRuntime(0);

        // Slot 0 of ids receives the return value and the later slots hold the arguments. The
        // leading 1 with an empty ObjectId makes this a static call.
        ObjectId[] ids = { new ObjectId(), new ObjectId(text) };
        runtime.InvokeMethod(1, typeof(Alnobex.MARC21Unicode), new ObjectId(), "DecodeAsciiEntities",
            new[] { typeof(string), typeof(string) }, new[] { 0, 0 }, ref ids);
        Console.WriteLine("MARC21Unicode.DecodeAsciiEntities: " + ids[0].Target);

        ids = new[] { new ObjectId(), new ObjectId(number), new ObjectId(0) };
        // The 2 marks the by-ref slot, so ids[2] gets the parsed number back. The text "abc"
        // prints False, out 0.
        runtime.InvokeMethod(1, typeof(int), new ObjectId(), "TryParse",
            new[] { typeof(bool), typeof(string), typeof(int).MakeByRefType() }, new[] { 0, 0, 2 }, ref ids);
        Console.WriteLine("Int32.TryParse: " + ids[0].Target + ", out " + ids[2].Target);

        var timer = new ObjectId(new System.Timers.Timer());
        var interval = new ObjectId(50.0);
        // The false flag writes the property, setting a 50 ms interval.
        runtime.InvokeProperty(0, typeof(System.Timers.Timer), timer, "Interval", typeof(double), false, ref interval);
        var fired = new ManualResetEvent(false);
        LVEventCallback host = (ref CallbackInfo info, ObjectId args) =>
        {
            // The event's arguments arrive as an object[]: the sender at 0 and the
            // ElapsedEventArgs at 1.
            var e = (System.Timers.ElapsedEventArgs)((object[])args.Target)[1];
            Console.WriteLine("Elapsed at " + e.SignalTime.ToString("HH:mm:ss.fff") + ", cookie " + info.Cookie);
            fired.Set();
            return new ObjectId();
        };
        // The pointer is only valid while the delegate lives, which GC.KeepAlive at the end
        // guarantees.
        IntPtr callback = Marshal.GetFunctionPointerForDelegate(host);
        // The cookie 1 given here comes back to the callback as info.Cookie.
        runtime.RegisterEvent(true, typeof(System.Timers.Timer), timer, 0, 0, "Elapsed", callback, new IntPtr(1), IntPtr.Zero);
        ObjectId[] none = { new ObjectId() };
        runtime.InvokeMethod(0, typeof(System.Timers.Timer), timer, "Start", new[] { typeof(void) }, new[] { 0 }, ref none);
        // Waits at most 5000 ms and prints False if the event never fired.
        Console.WriteLine("Fired: " + fired.WaitOne(5000));
        // The event is unregistered with the same arguments before the timer stops, so no late
        // Elapsed reaches the callback.
        runtime.RegisterEvent(false, typeof(System.Timers.Timer), timer, 0, 0, "Elapsed", callback, new IntPtr(1), IntPtr.Zero);
        runtime.InvokeMethod(0, typeof(System.Timers.Timer), timer, "Stop", new[] { typeof(void) }, new[] { 0 }, ref none);
        runtime.FreeInstance(timer, 1);
        GC.KeepAlive(host);
        return 0;
    }
}
