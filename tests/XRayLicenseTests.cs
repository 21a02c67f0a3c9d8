/*
 * Tests the XRayLicense client DLL and the Utility helpers against a licence server run in this
 * process from the LicenseServer assembly's entry point. The fixture starts once for the
 * XRayLicense collection and sets XRAYLICENSE_SERVER_URL. Classes in that collection share it and
 * do not run in parallel. Each XRayLicenseTests instance inits with a unique product id and clears
 * local data when it ends. The server answers ACTIVATE, ACTIVATE_REQUEST_KEY and CHECK_SERVER with
 * a refusal that names the command, so tests check refusals and the error text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Utility;
using XRayLicenseClient;
using XRayLicenseDLL;
using Xunit;

// Runs the licence-server stand-in in this process and points the client's setting at it.
public class LicenseServerFixture
{
    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is read and released for later use.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public LicenseServerFixture()
    {
        string port = FreePort().ToString();
        var main = Assembly.Load("LicenseServer").EntryPoint;
        // The server runs on a background thread so it does not keep the test process alive.
        new Thread(() => main.Invoke(null, new object[] { new[] { port } })) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable("XRAYLICENSE_SERVER_URL", "http://localhost:" + port + "/");
        // Gives the server time to start listening before the first test sends a request.
        Thread.Sleep(500);
    }
}

/// <summary>
/// Ties the fixture to the collection name: every class marked Collection("XRayLicense") shares one
/// fixture instance.
/// </summary>
[CollectionDefinition("XRayLicense")]
public class XRayLicenseCollection : ICollectionFixture<LicenseServerFixture> { }

[Collection("XRayLicense")]
public class XRayLicenseTests : IDisposable
{
    readonly XRayLicenseDLLClass license = new XRayLicenseDLLClass();
    /// <summary>
    /// A unique product id keeps stored licence data of one test from reaching another.
    /// </summary>
    readonly string product = "TEST-" + Guid.NewGuid().ToString("N");

    public XRayLicenseTests()
    {
        license.Init(license.GetDefaultServerUrl(), product, "tester");
        // The version set here is carried inside request keys, which decode back to "2.1".
        license.SetProductVersion("2.1");
    }

    public void Dispose() => license.ClearLocalData();

    [Fact]
    public void RefusedActivation_LeavesNoLocalData()
    {
        // The error text is the command, then "refused", then the command again.
        Assert.Equal(XRayLicense.ACTIVATION_REQUEST.REFUSED, license.TryToActivate("SERIAL-1"));
        Assert.Equal("ACTIVATE: refused: ACTIVATE", license.GetLastError());
        string s = null;
        var mode = XRayLicense.PRODUCT_EXPIRATION_MODE.NONE;
        // One variable serves every string ref, since only the false return (nothing stored)
        // matters.
        Assert.False(license.GetLocalStoredData(ref s, ref s, ref s, ref s, ref s, ref s, ref mode, ref s));
        Assert.Equal("", license.GetCurrentSerialNumber());
        Assert.False(license.IsActivated());
        Assert.Equal(XRayLicense.ACTIVATION_STATE.NOT_ACTIVATED, license.GetActivationState());
        Assert.False(license.IsProductExpired());
    }

    [Fact]
    public void StartSession_WithoutActivation()
    {
        Assert.Equal(XRayLicense.START_SESSION_RESULT.NOT_ACTIVATED, license.StartSession());
        // Without activation the result is the same whichever bool is passed.
        Assert.Equal(XRayLicense.START_SESSION_RESULT.NOT_ACTIVATED, license.StartSession(true));
    }

    [Fact]
    public void RequestKeys_RoundTrip_AndADamagedKeyIsRejected()
    {
        string key = "", serial = "", productId = "", version = "";
        Assert.True(license.GetRequestKey("SERIAL-2", ref key));
        // Verifying decodes the serial, product id and version that were packed into the key.
        Assert.True(license.VerifyRequestKey(key, ref serial, ref productId, ref version));
        Assert.Equal(new[] { "SERIAL-2", product, "2.1" }, new[] { serial, productId, version });
        // true checks the key locally; false (below) sends it to the server.
        Assert.True(license.LoadRequestKey(key, true));
        // Loading it for real asks the server, which refuses.
        Assert.False(license.LoadRequestKey(key, false));
        Assert.Equal("ACTIVATE_REQUEST_KEY: refused: ACTIVATE_REQUEST_KEY", license.GetLastError());

        // Swaps the character at index 20 ('B' if it was 'A', otherwise 'A'), so the key differs
        // in exactly one place.
        string damaged = key.Substring(0, 20) + (key[20] == 'A' ? 'B' : 'A') + key.Substring(21);
        Assert.False(license.VerifyRequestKey(damaged, ref serial, ref productId, ref version));
        // A string that is not a key fails even in check-only mode.
        Assert.False(license.LoadRequestKey("not a key", true));
    }

    [Fact]
    public void Logging_ReachesLogGet_AndLogClearEmptiesIt()
    {
        // Clearing first leaves only these four entries in the log.
        license.LogClear();
        Assert.True(license.LogPrint("first"));
        Assert.True(license.LogWarning("second"));
        Assert.True(license.LogError("third"));
        // LogAssert returns false but still writes an "A|" entry.
        Assert.False(license.LogAssert("fourth"));
        string[] lines = license.LogGet().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("I|", lines[0]);
        // Each line starts with a level letter and ends with "[XRAYLICENSE]:" and the message.
        Assert.EndsWith("[XRAYLICENSE]:first", lines[0]);
        Assert.StartsWith("W|", lines[1]);
        Assert.StartsWith("E|", lines[2]);
        Assert.StartsWith("A|", lines[3]);
        // LogGet(true) returns the text and empties the log, so the next call gives "".
        Assert.NotEqual("", license.LogGet(true));
        Assert.Equal("", license.LogGet());
    }

    [Fact]
    public void ServerAnswers_RefusalsAndFailures()
    {
        Assert.False(license.CheckServer());
        Assert.Equal("CHECK_SERVER: refused: CHECK_SERVER", license.GetLastError());
        // After a refused check, the remaining count is -1 and the server version is "".
        Assert.Equal(-1, license.GetRemainingLicenses());
        Assert.Equal("", license.GetServerVersion());
        // An encrypted request hides its command from the stand-in.
        license.EnableEncryption(true);
        Assert.False(license.CheckServer());
        // With encryption on, the refusal text lacks the trailing command name.
        Assert.Equal("CHECK_SERVER: refused", license.GetLastError());

        var down = new XRayLicenseDLLClass();
        // A free port with nothing listening gives no answer, and the error names the URL.
        string url = "http://localhost:" + LicenseServerFixture.FreePort() + "/";
        down.Init(url, product, "tester");
        Assert.False(down.CheckServer());
        Assert.Equal("CHECK_SERVER: no answer from the licence server " + url, down.GetLastError());
        // No answer maps to SERVER_ERROR, not REFUSED.
        Assert.Equal(XRayLicense.ACTIVATION_REQUEST.SERVER_ERROR, down.TryToActivate("SERIAL-3"));
    }
}

/// <summary>
/// Joins the collection so these tests run one after another with the licence tests.
/// </summary>
[Collection("XRayLicense")]
public class UtilityTests
{
    [Fact]
    public void CryptLib_RoundTripsUnderItsSecret_AndHashes()
    {
        // The secret is static: EnCrypt and DeCrypt use the last one set, so after a change older
        // ciphertext no longer decrypts to the text.
        CryptLib.SetSecretString("first secret");
        string secret = CryptLib.EnCrypt("hello licence");
        Assert.NotEqual("hello licence", secret);
        Assert.Equal("hello licence", CryptLib.DeCrypt(secret));
        CryptLib.SetSecretString("another secret");
        Assert.NotEqual("hello licence", CryptLib.DeCrypt(secret));
        Assert.Equal("5d41402abc4b2a76b9719d911017c592", CryptLib.getMd5Hash("hello"));
        // The string and byte overloads give the same lowercase hex digest for the same ASCII
        // bytes.
        Assert.Equal("5d41402abc4b2a76b9719d911017c592", CryptLib.getMd5Hash(Encoding.ASCII.GetBytes("hello")));
    }

    [Fact]
    public void ModifyRegistry_WritesReadsCountsAndDeletes()
    {
        string key = "SOFTWARE\\XRayLicenseTests\\" + Guid.NewGuid().ToString("N");
        // A GUID subkey under HKCU keeps runs apart.
        var registry = new ModifyRegistry(ModifyRegistry.REGISTRY_TYPE.CURRENTUSER, key);
        Assert.Null(registry.Read("name"));
        Assert.True(registry.Write("name", "value"));
        Assert.True(registry.Write("other", "2"));
        // Value names are matched without regard to case, as the registry does.
        Assert.Equal("value", registry.Read("Name"));
        Assert.Equal(2, registry.ValueCount());
        Assert.True(registry.DeleteKey("OTHER"));
        // DeleteKey removes the value "other"; a second call finds nothing and returns false.
        Assert.False(registry.DeleteKey("OTHER"));
        Assert.Equal(1, registry.ValueCount());
        var parent = new ModifyRegistry(ModifyRegistry.REGISTRY_TYPE.CURRENTUSER, "SOFTWARE\\XRayLicenseTests");
        Assert.True(parent.SubKeyCount() >= 1);
        // Removes the key with its subkeys; afterwards Read returns null and the count is 0.
        Assert.True(registry.DeleteSubKeyTree());
        Assert.Null(registry.Read("name"));
        Assert.Equal(0, registry.ValueCount());
    }

    [Fact]
    public void Log_WritesItsFileAndTheGlobalLog_AndClearsAFileTooBig()
    {
        string file = Path.GetTempFileName();
        // The constructor deletes an existing log file this large (2,048,001 bytes), as the next
        // check shows.
        File.WriteAllBytes(file, new byte[2048001]);
        var log = new Log("TAG", file);
        Assert.False(File.Exists(file));
        Log.LogClear();
        log.Printf("to file");
        // SaveToFile(false) stops file writing, so the following warning reaches only the global
        // log.
        log.SaveToFile(false);
        log.Warning("OTHER", "not to file");
        Assert.EndsWith("[TAG]:to file" + Environment.NewLine, File.ReadAllText(file));
        Assert.Contains("[OTHER]:not to file", Log.LogGet());
        // Assert(false) throws a plain Exception, while Assert(true) writes nothing.
        Assert.Throws<Exception>(() => log.Assert(false, "failed"));
        log.Assert(true, "holds");
        Assert.DoesNotContain("holds", Log.LogGet());
        File.Delete(file);
    }

    [Fact]
    public void Info_FoldersAndLanguage()
    {
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Info.GetApplicationDataFolder());
        Assert.Equal(3, Info.GetISO3Language().Length);
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "inner");
        // Creates nested folders, and returns true again when the folder already exists.
        Assert.True(Info.CreateFolderIfNotExists(folder));
        Assert.True(Directory.Exists(folder));
        Assert.True(Info.CreateFolderIfNotExists(folder));
        string file = Path.GetTempFileName();
        // A folder cannot be created under a file, so the call returns false.
        Assert.False(Info.CreateFolderIfNotExists(Path.Combine(file, "under a file")));
        File.Delete(file);
    }

    [Fact]
    public void MyWebRequest_PostsAndReads_AndDownloadsAFile()
    {
        string url = "http://localhost:" + LicenseServerFixture.FreePort() + "/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // Serves one request, echoing the posted body after a CRLF and spaces that GetResponse
        // trims off.
        var serve = listener.GetContextAsync().ContinueWith(t =>
        {
            string body = new StreamReader(t.Result.Request.InputStream).ReadToEnd();
            byte[] answer = Encoding.UTF8.GetBytes("\r\n  got " + body);
            t.Result.Response.OutputStream.Write(answer, 0, answer.Length);
            t.Result.Response.Close();
        });
        var request = new MyWebRequest(url, false);
        Assert.True(request.Post("a=1&b=two"));
        Assert.Equal("got a=1&b=two", request.GetResponse());
        serve.Wait();
        listener.Stop();

        string source = Path.GetTempFileName(), copy = Path.GetTempFileName();
        File.WriteAllText(source, new string('x', 3000));
        // A file URI works as the source; the return value is the number of bytes copied, 3000.
        Assert.Equal(3000, MyWebRequest.DownloadFile(new Uri(source).AbsoluteUri, copy));
        Assert.Equal(File.ReadAllText(source), File.ReadAllText(copy));
        File.Delete(source);
        File.Delete(copy);
    }
}
