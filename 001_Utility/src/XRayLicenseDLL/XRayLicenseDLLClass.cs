/*
 * Exposes a license client to COM callers through IXRayLicenseDLLInterface, passing nearly every
 * call unchanged to one XRayLicenseClient.XRayLicense instance kept in m_client. Init must run
 * first: it sets the TLS version for the process, opens a log and builds m_client, and any
 * instance method that touches m_client throws NullReferenceException before that. A few members
 * skip m_client and call static members of the client class, Log or MyWebRequest instead, so they
 * also work without Init. Results, ref outputs and default values come straight from the client;
 * the wrappers add no checks of their own.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Utility;

namespace XRayLicenseDLL
{
    /// <summary>
    /// The fixed Guid is the COM class identifier that registered clients use to create the object,
    /// so changing it breaks existing registrations; ClassInterfaceType.None means COM sees only
    /// the members of the implemented interface, with no generated class interface.
    /// </summary>
    [Guid("46561B34-4EB6-459F-BCBC-E62EF571015C")]
    [ClassInterface(ClassInterfaceType.None)]
    public class XRayLicenseDLLClass : IXRayLicenseDLLInterface
    {
        Log m_log = null;
        /// <summary>
        /// Null until Init runs; a second Init replaces it with a new client instead of reusing the
        /// old one.
        /// </summary>
        XRayLicenseClient.XRayLicense m_client;

        /// <summary>
        /// COM activation needs a public parameterless constructor; all setup waits for Init.
        /// </summary>
        public XRayLicenseDLLClass()
        {
        }

        public bool Init(string url, string productId, string user = "DEFAULT_USER")
        {
            // This is a process-wide setting: it replaces any protocol flags set before and
            // applies to every later WebRequest-based call in the process, including those made by
            // MyWebRequest.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // Building a Log with an empty path creates the default log folder if it is missing
            // and deletes the default log file if it is over the size limit.
            m_log = new Log("MAIN", "");
            m_client = new XRayLicenseClient.XRayLicense(url, productId, user);
            // Always returns true; a failure in the client constructor shows up as an exception
            // instead.
            return true;
        }

        /// <summary>
        /// The four Log* methods pass the message to the client and return its result unchanged.
        /// </summary>
        public bool LogPrint(string message)
        {
            return m_client.LogPrint(message);
        }

        public bool LogWarning(string message)
        {
            return m_client.LogWarning(message);
        }

        public bool LogError(string message)
        {
            return m_client.LogError(message);
        }

        public bool LogAssert(string message)
        {
            return m_client.LogAssert(message);
        }

        /// <summary>
        /// counter is 0 when the caller leaves it out; both values go to the client as given.
        /// </summary>
        public void SetCheckActivationMode(XRayLicenseClient.XRayLicense.ACTIVATION_CHECK_MODE mode, int counter = 0)
        {
            m_client.SetCheckActivationMode(mode, counter);
        }

        /// <summary>
        /// Static call on the client class, so it works before Init, as does GetMD5Hash below.
        /// </summary>
        public string GetClientVersion()
        {
            return XRayLicenseClient.XRayLicense.GetClientVersion();
        }

        public string GetMD5Hash()
        {
            return XRayLicenseClient.XRayLicense.GetMD5Hash();
        }

        /// <summary>
        /// Both Paypal test methods pass every argument in order, with no validation here.
        /// </summary>
        public bool TestPaypalEmail(string itemName, string serial, string txt_id, string receiver_email, string payment_amount)
        {
            return m_client.TestPaypalEmail(itemName, serial, txt_id, receiver_email, payment_amount);
        }

        public bool TestPaypal(string paypalUrl, string itemName, string itemNumber, string txt_id, string payerEmail, string receiverEmail, string price, int quantity, string payerName)
        {
            return m_client.TestPaypal(paypalUrl, itemName, itemNumber, txt_id, payerEmail, receiverEmail, price, quantity, payerName);
        }

        public void EnableCompression(bool i_bEnable)
        {
            m_client.EnableEncryption(i_bEnable);
        }

        public void EnableEncryption(bool i_bEnable)
        {
            m_client.EnableEncryption(i_bEnable);
        }

        /// <summary>
        /// None of these settings is kept in this wrapper; each one goes straight to the current
        /// m_client.
        /// </summary>
        public void EnableAnalytics(bool i_bEnable)
        {
            m_client.EnableAnalytics(i_bEnable);
        }

        public void SetSecretString(string secretCode)
        {
            m_client.SetSecretString(secretCode);
        }

        public void SetCurrentProductId(string productId)
        {
            m_client.SetCurrentProductId(productId);
        }

        public void SetHWKeyMode(int mode)
        {
            m_client.SetHWKeyMode(mode);
        }
        
        /// <summary>
        /// bSkipServerCheck defaults to false, and the result enum comes straight from the client.
        /// </summary>
        public XRayLicenseClient.XRayLicense.START_SESSION_RESULT StartSession(bool bSkipServerCheck = false)
        {
            return m_client.StartSession(bSkipServerCheck);
        }

        public void CloseSession()
        {
            m_client.CloseSession();
        }

        public void Destroy()
        {
            m_client.Destroy();
        }
        
        public XRayLicenseClient.XRayLicense.ACTIVATION_REQUEST TestActivation(string i_serial)
        {
            return m_client.TestActivation(i_serial);
        }

        public int GetPurchasedLicenses()
        {
            return m_client.GetPurchasedLicenses();
        }
        
        /// <summary>
        /// Returns the same value as GetPurchasedLicenses through the same client call.
        /// </summary>
        public int GetPuchasedLicenses()
        {
            return m_client.GetPurchasedLicenses();
        }

        public int GetRemainingLicenses()
        {
            return m_client.GetRemainingLicenses();
        }

        public bool CheckServer()
        {
            return m_client.CheckServer();
        }

        /// <summary>
        /// With the defaults, a plain call stores activation data and updates the license, with
        /// empty custom info.
        /// </summary>
        public XRayLicenseClient.XRayLicense.ACTIVATION_REQUEST TryToActivate(string i_serial, bool bStoreActivationData = true, bool bUpdateLicense = true, string customInfo = "")
        {
            return m_client.TryToActivate(i_serial, bStoreActivationData, bUpdateLicense, customInfo);
        }

        /// <summary>
        /// bAsync defaults to false.
        /// </summary>
        public XRayLicenseClient.XRayLicense.ACTIVATION_STATE GetActivationState(bool bAsync = false)
        {
            return m_client.GetActivationState(bAsync);
        }

        public bool IsActivated()
        {
            return m_client.IsActivated();
        }

        /// <summary>
        /// An empty serial or product id is passed on as an empty string; the client decides what
        /// it means.
        /// </summary>
        public bool IsFloatingLicense(string i_serial = "", string i_productId = "")
        {
            return m_client.IsFloatingLicense(i_serial, i_productId);
        }

        public int GetRemainingDeactivations(string i_serial = "", string i_productId = "")
        {
            return m_client.GetRemainingDeactivations(i_serial, i_productId);
        }

        public bool CanDeactivate(string i_serial = "", string i_productId = "")
        {
            return m_client.CanDeactivate(i_serial, i_productId);
        }

        /// <summary>
        /// With the defaults, licenses are updated and the custom info is empty.
        /// </summary>
        public bool Deactivate(bool bUpdateLicenses = true, string customInfo = "")
        {
            return m_client.Deactivate(bUpdateLicenses, customInfo);
        }

        public string GetServerInfo()
        {
            return m_client.GetServerInfo();
        }

        public string GetServerVersion()
        {
            return m_client.GetServerVersion();
        }

        public bool IsSoftwarePurchased()
        {
            return m_client.IsSoftwarePurchased();
        }

        public string GetBuyerEmail()
        {
            return m_client.GetBuyerEmail();
        }

        public string GetBuyerName()
        {
            return m_client.GetBuyerName();
        }

        public string GetStoredExpirationDate()
        {
            return m_client.GetStoredExpirationDate();
        }

        public string GetCurrentSerialNumber()
        {
            return m_client.GetCurrentSerialNumber();
        }

        public string[] ReadProductList()
        {
            return m_client.ReadProductList();
        }

        /// <summary>
        /// Reads the static buffer shared by every Log instance in the process, so it also holds
        /// messages from MyWebRequest and CryptLib; it works without Init, and bClear set to true
        /// empties the buffer after reading.
        /// </summary>
        public string LogGet(bool bClear = false)
        {
            return Log.LogGet(bClear);
        }

        public void LogClear()
        {
            // Empties that same shared buffer for every Log user; the log files are left as they
            // are.
            Log.LogClear();
        }

        public bool AddNewBug(string programId, string serial, string version, string title, string description)
        {
            return m_client.AddNewBug(programId, serial, version, title, description);
        }

        /// <summary>
        /// Optional arguments go through with their defaults: no version, no expiration date, zero
        /// expiration days, and empty extra info and product type.
        /// </summary>
        public bool AddLicense(string programId, string serial, int nLicense, string version = "", string expirationDate = "", int expirationDays = 0, string addInfo = "", string productType="")
        {
            return m_client.AddLicense(programId, serial, nLicense, version, expirationDate, expirationDays, addInfo, productType);
        }

        /// <summary>
        /// The search wrappers default the limit to 1000 and the date bounds to empty strings and
        /// pass them on unchanged.
        /// </summary>
        public string SearchOrders(string searchStr, int limit = 1000, string fromDate = "", string toDate = "")
        {
            return m_client.SearchOrders(searchStr, limit, fromDate, toDate);
        }

        public string SearchLicenses(string serial, int limit = 1000, string fromDate = "", string toDate = "", string softwareId = "")
        {
            return m_client.SearchLicenses(serial, limit, fromDate, toDate, softwareId);
        }

        /// <summary>
        /// The query text is passed to the client as it is.
        /// </summary>
        public string ExecQuery(string query)
        {
            return m_client.ExecQuery(query);
        }

        /// <summary>
        /// IsThereInternetConnection, IsDemo, SetDemoMode, GetDefaultServerUrl and GetCPUID call
        /// static members of the client class and need no Init.
        /// </summary>
        public bool IsThereInternetConnection()
        {
            return XRayLicenseClient.XRayLicense.IsThereInternetConnection();
        }

        public bool IsDemo()
        {
            return XRayLicenseClient.XRayLicense.IsDemo();
        }
        
        public bool SendProductsConfigFile(string filename)
        {
            return m_client.SendProductsConfigFile(filename);
        }

        public bool UpdateProductVersion(string product, string version)
        {
            return m_client.UpdateProductVersion(product, version);
        }

        public bool SendServerConfigFile(string filename)
        {
            return m_client.SendServerConfigFile(filename);
        }

        public string GetProductsConfigFile()
        {
            return m_client.GetProductsConfigFile();
        }

        public string GetServerConfigFile()
        {
            return m_client.GetServerConfigFile();
        }

        public bool SendPurchaseEmail(string buyerName, string buyerEmail, string serialNumber, string itemId, string amount, string quantity)
        {
            return m_client.SendPurchaseEmail(buyerName, buyerEmail, serialNumber, itemId, amount, quantity);
        }

        public bool SendEmail(string from, string to, string subject, string message)
        {
            return m_client.SendEmail(from, to, subject, message);
        }

        public void SetProductVersion(string version)
        {
            m_client.SetProductVersion(version);
        }

        public void EnableVersionCheck(bool bEnable)
        {
            m_client.EnableVersionCheck(bEnable);
        }

        /// <summary>
        /// Every ref argument is passed straight through, so the values the client writes reach the
        /// COM caller.
        /// </summary>
        public bool GetLocalStoredData(ref string hdSerial, ref string cpuSerial, ref string macAddress, ref string program, ref string serial, ref string version, ref XRayLicenseClient.XRayLicense.PRODUCT_EXPIRATION_MODE expMode, ref string expDate)
        {
            return m_client.GetLocalStoredData(ref hdSerial, ref cpuSerial, ref macAddress, ref program, ref serial, ref version, ref expMode, ref expDate);
        }

        public bool GetLicenseExpirationDate(string i_serial, ref string expDate, ref int expDays)
        {
            return m_client.GetLicenseExpirationDate(i_serial, ref expDate, ref expDays);
        }

        public bool ClearLocalData()
        {
            return m_client.ClearLocalData();
        }

        public bool IsThereAnUpdate()
        {
            return m_client.IsThereAnUpdate();
        }

        public string GetUpdateWebPage()
        {
            return m_client.GetUpdateWebPage();
        }

        public string GetUpdateFile()
        {
            return m_client.GetUpdateFile();
        }

        public string GetUpdateVersion()
        {
            return m_client.GetUpdateVersion();
        }

        public string SearchProducts(string productId, int limit = 1000)
        {
            return m_client.SearchProducts(productId, limit);
        }

        /// <summary>
        /// filter defaults to 0, and limit to 1000 as in the other search wrappers.
        /// </summary>
        public string ReadEmailTable(string searchStr, int limit = 1000, string fromDate = "", string toDate = "", int filter=0)
        {
            return m_client.ReadEmailTable(searchStr, limit, fromDate, toDate, filter);
        }

        public string SearchActivation(string searchStr, int limit = 1000, string fromDate = "", string toDate = "", string softwareId = "")
        {
            return m_client.SearchActivation(searchStr, limit, fromDate, toDate, softwareId);
        }

        public string SearchLog(string searchStr, int limit = 1000, string fromDate = "", string toDate = "")
        {
            return m_client.SearchLog(searchStr, limit, fromDate, toDate);
        }

        public bool DropTable(string table)
        {
            return m_client.DropTable(table);
        }

        public string GetFiles(string searchTxt)
        {
            return m_client.GetFiles(searchTxt);
        }

        public string GetText(string productId, string category)
        {
            return m_client.GetText(productId, category);
        }

        public string SearchText(string searchStr, int limit = 1000)
        {
            return m_client.SearchText(searchStr, limit);
        }

        /// <summary>
        /// Returns the client's last error text; the wrappers set none themselves.
        /// </summary>
        public string GetLastError()
        {
            return m_client.GetLastError();
        }

        public void SetDemoMode(bool bDemo)
        {
            XRayLicenseClient.XRayLicense.SetDemoMode(bDemo);
        }

        public void EnableProxy(bool bEnable)
        {
            m_client.EnableProxy(bEnable);
        }

        public string ProxyAutoDetect()
        {
            return m_client.ProxyAutoDetect();
        }

        public void SetProxy(string proxyString)
        {
            m_client.SetProxy(proxyString);
        }

        public bool CheckIfUserExists(string user)
        {
            return m_client.CheckIfUserExists(user);
        }

        public bool CreateUser(string user, string password = "", string email = "")
        {
            return m_client.CreateUser(user, password, email);
        }

        /// <summary>
        /// version defaults to an empty string.
        /// </summary>
        public string GetProductExpirationDate(string productId, string version = "")
        {
            return m_client.GetProductExpirationDate(productId, version);
        }

        public string GetDefaultServerUrl()
        {
            return XRayLicenseClient.XRayLicense.GetDefaultServerUrl();
        }

        public string GetCurrentProductId()
        {
            return m_client.GetCurrentProductId();
        }

        public void EnableOfflineActivation(bool bEnable)
        {
            m_client.EnableOfflineActivation(bEnable);
        }

        public string GenerateOfflineActivationKey(string product, string cpuId)
        {
            return m_client.GenerateOfflineActivationKey(product, cpuId);
        }

        public string GetCPUID()
        {
            return XRayLicenseClient.XRayLicense.GetCPUID();
        }

        public bool IsProductExpired()
        {
            return m_client.IsProductExpired();
        }

        public void SetMasterActivationKey(string key)
        {
            m_client.SetMasterActivationKey(key);
        }

        /// <summary>
        /// Sets a static flag on MyWebRequest, so it turns verbose request and response logging on
        /// or off for every MyWebRequest in the process, whether or not Init has run.
        /// </summary>
        public void EnableVerboseLog(bool bEnable)
        {
            MyWebRequest.m_enableVerboseLog = bEnable;
        }

        /// <summary>
        /// With the defaults there is no password, one license and an empty product id.
        /// </summary>
        public bool RequestNewSerialByEmail(string emailAddress, string password = "", int nLicenses = 1, string productId="")
        {
            return m_client.RequestNewSerialByEmail(emailAddress, password, nLicenses, productId);
        }

        public void ConsolePrint(string text)
        {
            m_client.ConsolePrint(text);
        }

        public void ConsoleWarning(string text)
        {
            m_client.ConsoleWarning(text);
        }

        public void ConsoleError(string text)
        {
            m_client.ConsoleError(text);
        }

        public void SetConnectionPassword(string password)
        {
            m_client.SetConnectionPassword(password);
        }

        /// <summary>
        /// Always returns false and shows nothing.
        /// </summary>
        public bool UI_ShowSerialNumberForm()
        {
            return false;
        }

        public void UI_ShowMessageBox(string text, string caption)
        {
            // Static UI call that does not use m_client, so it works without Init.
            XRayLicenseClient.XRayLicenseUI.ShowMessageBox(text, caption);
        }

        public bool IsComponentEnabled(string componentGuid)
        {
            return m_client.IsComponentEnabled(componentGuid);
        }

        public bool ComponentActivate(string componentGuid, string serial, bool bActivate)
        {
            return m_client.ComponentActivate(componentGuid, serial, bActivate);
        }

        public string GetProductType(string serial="")
        {
            return m_client.GetProductType(serial);
        }

        /// <summary>
        /// o_requestKey is a ref argument and receives whatever the client writes to it.
        /// </summary>
        public bool GetRequestKey(string i_serial, ref string o_requestKey)
        {
            return m_client.GetRequestKey(i_serial, ref o_requestKey);
        }

        public bool LoadRequestKey(string i_requestKey, bool bTestOnly)
        {
            return m_client.LoadRequestKey(i_requestKey, bTestOnly);
        }

        public bool VerifyRequestKey(string i_requestKey, ref string o_serial, ref string o_productId, ref string o_version)
        {
            return m_client.VerifyRequestKey(i_requestKey, ref o_serial, ref o_productId, ref o_version);
        }

        public bool File_IsThereAnUpdate(string i_fileId, string i_currVer)
        {
            return m_client.File_IsThereAnUpdate(i_fileId, i_currVer);
        }

        public bool File_GetInfo(string i_fileId, ref string i_name, ref string i_path, ref string i_ver, ref string i_descr, ref int file_size)
        {
            return m_client.File_GetInfo(i_fileId, ref i_name, ref i_path, ref i_ver, ref i_descr, ref file_size);
        }
        /// <summary>
        /// contents and size come back from the client through ref.
        /// </summary>
        public bool File_GetContent(string i_fileId, ref string contents, ref int size)
        {
            return m_client.File_GetContent(i_fileId, ref contents, ref size);
        }

        public bool File_Exists(string i_fileId)
        {
            return m_client.File_Exists(i_fileId);
        }

        /// <summary>
        /// destPath is passed by reference the whole way, so a path set by the client reaches the
        /// caller.
        /// </summary>
        public bool DownloadUpdate(ref string destPath)
        {
            return m_client.DownloadUpdate(ref destPath);
        }

        /// <summary>
        /// destPath is a by-value parameter here, so although the client takes it by reference, any
        /// change it makes is lost when this method returns and the caller keeps its own path.
        /// </summary>
        public bool File_Download(string i_fileId, string destPath)
        {
            return m_client.File_Download(i_fileId, ref destPath);
        }

        public bool File_GetVersion(string i_fileId, ref string ver)
        {
            return m_client.File_GetVersion(i_fileId, ref ver);
        }

        public bool File_GetDownloadUrl(string i_fileId, ref string url)
        {
            return m_client.File_GetDownloadUrl(i_fileId, ref url);
        }

        public int File_GetContentSize(string i_fileId)
        {
            return m_client.File_GetContentSize(i_fileId);
        }

        /// <summary>
        /// The mode enum is defined on the client class and passed on unchanged.
        /// </summary>
        public void SetCryptMode(XRayLicenseClient.XRayLicense.CRYPTMODE mode)
        {
            m_client.SetCryptMode(mode);
        }

        /// <summary>
        /// Calls the client instance, not the static MyWebRequest.DownloadFile, and returns the
        /// client's count.
        /// </summary>
        public int DownloadFile(string remoteFilename, string localFilename)
        {
            return m_client.DownloadFile(remoteFilename, localFilename);
        }


    }//XRayLicense
}
