/*
 * Declares the operations a licensing component exposes to its callers: session setup and
 * teardown, activation and deactivation, license and expiration queries, update and file lookups,
 * logging, administrative searches and queries, and user, email and payment helpers. The interface
 * holds no state of its own. Results come back as plain values, as enum values nested in
 * XRayLicense, or through ref parameters. Many parameters carry defaults, so callers can omit
 * them.
 */
using System;
using System.Runtime.InteropServices;
using XRayLicenseClient;

namespace XRayLicenseDLL
{
    /// <summary>
    /// The Guid attribute fixes the interface identifier used by COM interop, so changing it breaks
    /// any COM client already bound to this value.
    /// </summary>
    [Guid("649f368b-70f0-4407-8387-38bd3c4c6349")]
    public interface IXRayLicenseDLLInterface
    {
        bool Init(string url, string productId, string user);
        
        /// <summary>
        /// C# compiles optional-parameter defaults into each call site, so callers that omit the
        /// argument pass false, and changing the default only affects callers built afterwards.
        /// </summary>
        XRayLicense.START_SESSION_RESULT StartSession(bool bSkipServerCheck = false);
        
        void CloseSession();
        
        void Destroy();
        
        XRayLicense.ACTIVATION_REQUEST TestActivation(string i_serial);
        
        /// <summary>
        /// Declared alongside GetPurchasedLicenses with the same signature, so every implementation
        /// must supply both members.
        /// </summary>
        int GetPuchasedLicenses();
        
        int GetPurchasedLicenses();
        
        /// <summary>
        /// When counter is omitted it is passed as 0.
        /// </summary>
        void SetCheckActivationMode(XRayLicense.ACTIVATION_CHECK_MODE mode, int counter=0);
        
        void EnableVersionCheck(bool bEnable);
        
        void SetSecretString(string secretCode);
        
        void SetProductVersion(string version);
        
        void SetConnectionPassword(string password);
        
        void SetCurrentProductId(string productId);
        
        string GetCurrentProductId();

        void SetHWKeyMode(int mode);
        
        string GetLastError();
        
        string GetClientVersion();
        
        string GetDefaultServerUrl();
        
        void EnableEncryption(bool i_bEnable);
        
        void EnableCompression(bool i_bEnable);
        
        void EnableAnalytics(bool i_bEnable);
        
        int GetRemainingLicenses();
        
        string GetServerInfo();
        
        string GetServerVersion();
        
        bool CheckServer();
        
        /// <summary>
        /// Callers that pass only a serial get true for both flags and an empty customInfo string.
        /// </summary>
        XRayLicense.ACTIVATION_REQUEST TryToActivate(string i_serial, bool bStoreActivationData = true, bool bUpdateLicense = true, string customInfo = "");
        
        bool IsProductExpired();
        
        bool IsActivated();
        
        XRayLicense.ACTIVATION_STATE GetActivationState(bool bAsync = false);
        
        /// <summary>
        /// Both arguments default to empty strings, so callers can call this with no arguments; the
        /// same defaults apply to GetRemainingDeactivations and CanDeactivate below.
        /// </summary>
        bool IsFloatingLicense(string i_serial="", string i_productId="");
        
        int GetRemainingDeactivations(string i_serial="", string i_productId="");
        
        bool CanDeactivate(string i_serial="", string i_productId="");
        
        /// <summary>
        /// When called with no arguments, bUpdateLicenses is true and customInfo is empty.
        /// </summary>
        bool Deactivate(bool bUpdateLicenses=true, string customInfo="");
        
        bool IsSoftwarePurchased();
        
        string GetBuyerEmail();
        
        string GetBuyerName();
        
        bool IsDemo();
        
        bool IsThereAnUpdate();
        
        string GetUpdateWebPage();
        
        string GetUpdateFile();
        
        string GetUpdateVersion();
        
        void EnableProxy(bool bEnable);
        
        void EnableOfflineActivation(bool bEnable);
        
        void SetMasterActivationKey(string key);
        
        string GetProductExpirationDate(string productId, string version="");
        bool ClearLocalData();
        string GetCurrentSerialNumber();

        string GetStoredExpirationDate();
        
        bool AddNewBug(string programId, string serial, string version, string title, string description);
        
        void EnableVerboseLog(bool bEnable);
        
        bool IsComponentEnabled(string componentGuid);
        
        bool ComponentActivate(string componentGuid, string serial, bool bActivate);
        
        string GetProductType(string serial="");
        /// <summary>
        /// Returns success as a bool and hands the key back through the ref parameter, so the
        /// caller must pass an initialized string variable.
        /// </summary>
        bool GetRequestKey(string i_serial, ref string o_requestKey);

        bool LoadRequestKey(string i_requestKey, bool bTestOnly);
        /// <summary>
        /// Besides the bool result, this hands back three values through its ref parameters: the
        /// serial, the product id and the version.
        /// </summary>
        bool VerifyRequestKey(string i_requestKey, ref string o_serial, ref string o_productId, ref string o_version);

        bool TestPaypalEmail(string itemName, string serial, string txt_id, string receiver_email, string payment_amount);

        bool TestPaypal(string paypalUrl, string itemName, string itemNumber, string txt_id, string payerEmail, string receiverEmail, string price, int quantity, string payerName);

        bool LogPrint(string message);

        bool LogWarning(string message);

        bool LogError(string message);

        bool LogAssert(string message);
        string LogGet(bool bClear = false);
        void LogClear();

        /// <summary>
        /// Only programId, serial and nLicense are required; the string arguments default to empty
        /// and expirationDays defaults to 0.
        /// </summary>
        bool AddLicense(string programId, string serial, int nLicense, string version = "", string expirationDate = "", int expirationDays = 0, string addInfo = "", string productType = "");

        bool IsThereInternetConnection();

        bool SendProductsConfigFile(string filename);

        bool SendServerConfigFile(string filename);

        bool UpdateProductVersion(string product, string version);

        string GetProductsConfigFile();

        string GetServerConfigFile();

        bool SendPurchaseEmail(string buyerName, string buyerEmail, string serialNumber, string itemId, string amount, string quantity);

        bool SendEmail(string from, string to, string subject, string message);

        /// <summary>
        /// Reports eight stored values through ref parameters, one of them an
        /// XRayLicense.PRODUCT_EXPIRATION_MODE, and a bool result; every argument must be an
        /// assignable variable.
        /// </summary>
        bool GetLocalStoredData(
            ref string hdSerial,
            ref string cpuSerial,
            ref string macAddress,
            ref string program,
            ref string serial,
            ref string version,
            ref XRayLicense.PRODUCT_EXPIRATION_MODE expMode,
            ref string expDate);

        /// <summary>
        /// Each search method below returns its results as a single string and caps them with
        /// limit, which defaults to 1000 when omitted.
        /// </summary>
        string SearchProducts(string productId, int limit = 1000);

        /// <summary>
        /// fromDate and toDate are passed as strings and default to empty when the caller gives no
        /// date range.
        /// </summary>
        string SearchActivation(
            string searchStr, 
            int limit = 1000, 
            string fromDate = "", 
            string toDate = "",
            string softwareId = "");

        /// <summary>
        /// filter is an int that defaults to 0.
        /// </summary>
        string ReadEmailTable(
            string searchStr, 
            int limit = 1000, 
            string fromDate = "", 
            string toDate = "",
            int filter = 0);

        string SearchLog(
            string searchStr, 
            int limit = 1000, 
            string fromDate = "", 
            string toDate = "");

        string SearchOrders(
            string searchStr, 
            int limit = 1000, 
            string fromDate = "", 
            string toDate = "");

        string SearchLicenses(
            string serial, 
            int limit = 1000, 
            string fromDate = "", 
            string toDate = "",
            string softwareId = "");

        string ExecQuery(string query);

        bool DropTable(string table);

        string GetText(string productId, string category);

        string GetFiles(string searchTxt);

        string SearchText(string searchStr, int limit = 1000);

        string GetMD5Hash();

        void SetDemoMode(bool bDemo);

        bool CheckIfUserExists(string user);

        bool CreateUser(string user, string password = "", string email = "");

        string GenerateOfflineActivationKey(string product, string cpuId);

        string GetCPUID();

        bool RequestNewSerialByEmail(string emailAddress, string password = "", int nLicenses = 1, string productId = "");

        bool UI_ShowSerialNumberForm();

        void UI_ShowMessageBox(string text, string caption);

        void ConsolePrint(string text);

        void ConsoleWarning(string text);

        void ConsoleError(string text);

        bool File_IsThereAnUpdate(string i_fileId, string i_currVer);

        /// <summary>
        /// All five arguments after the file id are passed by ref, so the implementation can write
        /// to them.
        /// </summary>
        bool File_GetInfo(string i_fileId, ref string i_name, ref string i_path, ref string i_ver, ref string i_descr, ref int file_size);

        /// <summary>
        /// Hands back the contents and the size through ref parameters, next to the bool result.
        /// </summary>
        bool File_GetContent(string i_fileId, ref string contents, ref int size);

        bool File_Exists(string i_fileId);

        bool File_GetVersion(string i_fileId, ref string ver);

        /// <summary>
        /// Returns the size directly as an int rather than through a ref parameter.
        /// </summary>
        int File_GetContentSize(string i_fileId);
    }
}
