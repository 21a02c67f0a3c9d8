/*
 * Wraps a licence server's text protocol for one product and user: nearly every public method
 * names a command with its own key and value pairs and hands it to Request, which adds the
 * client's common values, optionally encrypts the form, posts it and splits the answer into status
 * and payload. The Ask helpers turn a payload into a bool, number or text, and Field reads values
 * out of key=value payloads. Activation data lives in the current user's registry key for the
 * product: StoreActivation writes it after an accepted activation, LocalState and StartSession
 * read it, and IsServerCheckDue keeps a session counter there. Settings must be made before the
 * requests they should affect, since each request reads the fields when it is sent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Utility;

namespace XRayLicenseClient
{
    /// <summary>
    /// The licence client. Every question about a licence goes to the licence server through Request;
    /// only an activation that the server accepts writes activation data under
    /// HKEY_CURRENT_USER\SOFTWARE\XRayLicense\[product id].
    /// </summary>
    /// <remarks>
    /// A request is a form post: cmd, the client's values (product, user, version, hwkey, client and
    /// the settings made with the setters) and the command's own values; with encryption on, the
    /// whole form travels as data=EnCrypt(form). The answer's first line is OK or ERROR; the rest is
    /// the payload (encrypted when encryption is on) or the refusal's text. A payload of several
    /// values holds one key=value a line.
    /// </remarks>
    public class XRayLicense
    {
        /// <summary>
        /// Outcome of StartSession: NOT_ACTIVATED and EXPIRED come from the local data before any
        /// request, REFUSED and SERVER_ERROR from a due server check that got a non-OK status or no
        /// answer at all.
        /// </summary>
        public enum START_SESSION_RESULT { OK, NOT_ACTIVATED, EXPIRED, REFUSED, SERVER_ERROR };

        /// <summary>
        /// ActivationResult maps a payload to ACTIVATED, a non-OK status to REFUSED and a missing
        /// answer to SERVER_ERROR.
        /// </summary>
        public enum ACTIVATION_REQUEST { ACTIVATED, REFUSED, SERVER_ERROR };

        /// <summary>
        /// LocalState can yield all three values; ServerState only ACTIVATED or NOT_ACTIVATED, so a
        /// server check never reports EXPIRED.
        /// </summary>
        public enum ACTIVATION_STATE { NOT_ACTIVATED, ACTIVATED, EXPIRED };

        /// <summary>
        /// How often StartSession asks the server: every time, never, or once every counter sessions.
        /// </summary>
        public enum ACTIVATION_CHECK_MODE { ALWAYS, NEVER, EVERY_N_SESSIONS };

        /// <summary>
        /// Stored by name in the EXPMODE value; DAYS is turned into a fixed date when the
        /// activation is stored, so IsProductExpired compares only a date for any mode other than
        /// NONE.
        /// </summary>
        public enum PRODUCT_EXPIRATION_MODE { NONE, DATE, DAYS };

        public enum CRYPTMODE { NONE, AES };

        /// <summary>
        /// Format of every stored and compared expiry date, parsed with the invariant culture; a
        /// stored date in any other form fails to parse and the product then counts as not expired.
        /// </summary>
        const string DATE_FORMAT = "yyyy-MM-dd";

        /// <summary>
        /// Static, so demo mode is shared by every instance in the process; it is sent with each
        /// request and passed to each web request.
        /// </summary>
        static bool s_bDemo = false;

        Log m_log;
        string m_url;
        string m_productId;
        string m_user;
        string m_version = "";
        string m_password = "";
        string m_masterKey = "";
        string m_proxy = "";
        bool m_bProxy = false;
        bool m_bOfflineActivation = false;
        bool m_bAnalytics = false;
        bool m_bVersionCheck = false;
        /// <summary>
        /// Chooses how HardwareIds reads the machine ids; SetHWKeyMode also drops the cached ids so
        /// that the next use reads them again.
        /// </summary>
        int m_hwKeyMode = 0;
        /// <summary>
        /// Filled on first use by HardwareIds; index 0 is the disk serial, 1 the processor id and 2
        /// the MAC address, the order LocalState and StoreActivation rely on.
        /// </summary>
        string[] m_hardwareIds = null;
        CRYPTMODE m_cryptMode = CRYPTMODE.NONE;
        ACTIVATION_CHECK_MODE m_checkMode = ACTIVATION_CHECK_MODE.ALWAYS;
        /// <summary>
        /// Read only in EVERY_N_SESSIONS mode as the number of sessions after which StartSession
        /// asks the server; the running count itself is kept in the registry, not here.
        /// </summary>
        int m_checkCounter = 0;
        /// <summary>
        /// Set by a successful StartSession and cleared by CloseSession, so CLOSE_SESSION is sent
        /// at most once per opened session.
        /// </summary>
        bool m_bSessionOpen = false;
        /// <summary>
        /// Written by each Request and by the local checks in the request-key and file methods; an
        /// accepted request resets it to empty.
        /// </summary>
        string m_lastError = "";
        /// <summary>
        /// True only when the last Request got an answer whose status was not OK, which lets
        /// callers tell a refusal from an unreachable server after a null result.
        /// </summary>
        bool m_bRefused = false;
        /// <summary>
        /// Boxed ACTIVATION_STATE written by a worker in GetActivationState and taken, and cleared,
        /// by the next call.
        /// </summary>
        object m_asyncState = null;

        public XRayLicense(string url, string productId, string user)
        {
            // Only stores its arguments; nothing is sent, and no hardware id is read, until the
            // first request or local check.
            m_log = new Log("XRAYLICENSE", "");
            m_url = url;
            m_productId = productId;
            m_user = user;
        }

        #region -------------------- Server --------------------

        /// <summary>
        /// Posts one command and returns the answer's payload, or null when the server refused it or
        /// could not be reached; GetLastError then tells which.
        /// </summary>
        private string Request(string command, params string[] keysAndValues)
        {
            // The command comes first so the server can dispatch on it; values are escaped, but
            // keys are appended as given, so keys must stay plain form-safe text.
            StringBuilder form = new StringBuilder("cmd=" + Uri.EscapeDataString(command));
            // These go with every command in this order; reading the hardware key here means the
            // first request of an instance triggers the hardware id lookup.
            string[] common = { "product", m_productId, "user", m_user, "version", m_version, "hwkey", GetHardwareKey(),
                                "client", GetClientVersion(), "password", m_password, "master", m_masterKey,
                                "offline", m_bOfflineActivation ? "1" : "0", "analytics", m_bAnalytics ? "1" : "0",
                                "versioncheck", m_bVersionCheck ? "1" : "0", "demo", s_bDemo ? "1" : "0" };
            // Common values first, then the command's own; a command key equal to a common one
            // appears twice in the form.
            foreach (string[] pairs in new[] { common, keysAndValues })
            {
                // Pairs are taken two at a time, an odd trailing key without value is dropped and
                // a null value is sent empty: {"serial","A1","info",null} adds &serial=A1&info=.
                for (int i = 0; i + 1 < pairs.Length; i += 2)
                {
                    form.Append("&" + pairs[i] + "=" + Uri.EscapeDataString(pairs[i + 1] ?? ""));
                }
            }
            string data = form.ToString();
            // With AES the whole escaped form becomes one encrypted field, so only crypt and data
            // travel in clear.
            if (m_cryptMode == CRYPTMODE.AES)
            {
                data = "crypt=1&data=" + Uri.EscapeDataString(CryptLib.EnCrypt(data));
            }

            // Reset before posting so that a failed post is never read as a refusal by
            // ActivationResult or StartSession.
            m_bRefused = false;
            MyWebRequest request = new MyWebRequest(m_url, s_bDemo);
            request.m_bEnableProxy = m_bProxy;
            request.m_ProxyString = m_proxy;
            // A failed post and an empty response are both treated as no answer.
            string answer = request.Post(data) ? request.GetResponse() : "";
            if (answer == "")
            {
                m_lastError = command + ": no answer from the licence server " + m_url;
                m_log.Error(m_lastError);
                return null;
            }

            // The status is the first line, trimmed, so a CRLF ending still reads OK; an answer
            // without a newline is all status, so "OK" alone returns an empty payload, not null.
            int endOfStatus = answer.IndexOf('\n');
            string status = (endOfStatus < 0 ? answer : answer.Substring(0, endOfStatus)).Trim();
            string payload = endOfStatus < 0 ? "" : answer.Substring(endOfStatus + 1);
            // Anything but exactly OK counts as a refusal, and the payload then carries the
            // server's reason into m_lastError.
            if (status != "OK")
            {
                m_bRefused = true;
                m_lastError = command + ": " + (payload.Trim() != "" ? payload.Trim() : "refused by the licence server");
                m_log.Warning(m_lastError);
                return null;
            }

            m_lastError = "";
            // An encrypted payload is trimmed before decrypting; a plain one is returned as
            // received, trailing newline included, which is why the Ask helpers trim.
            return (m_cryptMode == CRYPTMODE.AES && payload.Trim() != "") ? CryptLib.DeCrypt(payload.Trim()) : payload;
        }

        private bool Ask(string command, params string[] keysAndValues)
        {
            // Success means only that the server answered OK; the payload is ignored.
            return Request(command, keysAndValues) != null;
        }

        // A yes/no answer: "1" is yes.
        private bool AskYes(string command, params string[] keysAndValues)
        {
            string answer = Request(command, keysAndValues);
            // A refusal and a missing answer both read as no, so a caller can tell them apart from
            // a real no only through GetLastError.
            return answer != null && answer.Trim() == "1";
        }

        // A number; -1 when there is none.
        private int AskInt(string command, params string[] keysAndValues)
        {
            int value;
            string answer = Request(command, keysAndValues);
            // -1 covers refusal, no answer and non-numeric text alike.
            return (answer != null && int.TryParse(answer.Trim(), out value)) ? value : -1;
        }

        // A text; "" when there is none.
        private string AskText(string command, params string[] keysAndValues)
        {
            return Request(command, keysAndValues) ?? "";
        }

        // The value of key in a payload of key=value lines; "" when it is missing.
        private static string Field(string payload, string key)
        {
            // Lines are split on \n only and a trailing \r is cut from the value; the first line
            // with the key wins and later duplicates are ignored.
            foreach (string line in (payload ?? "").Split('\n'))
            {
                int eq = line.IndexOf('=');
                // eq > 0 skips lines without = and lines starting with it; the key is trimmed but
                // the value keeps leading spaces, so "expdays = 30" gives " 30".
                if (eq > 0 && line.Substring(0, eq).Trim() == key)
                    return line.Substring(eq + 1).TrimEnd('\r');
            }
            return "";
        }

        #endregion

        #region -------------------- Local data --------------------

        private ModifyRegistry LocalStore()
        {
            // A new registry wrapper on each call, keyed by the current product id, so
            // SetCurrentProductId also switches to another product's stored data.
            return new ModifyRegistry(ModifyRegistry.REGISTRY_TYPE.CURRENTUSER, "SOFTWARE\\XRayLicense\\" + m_productId);
        }

        /// <summary>
        /// This machine's disk serial, processor id and MAC address, read once for the hardware key
        /// mode (mode 1 reads them as the C++ client does).
        /// </summary>
        private string[] HardwareIds()
        {
            if (m_hardwareIds == null)
            {
                // Mode 1 selects the alternative way of reading the ids; any other value uses the
                // default.
                bool cpp = m_hwKeyMode == 1;
                m_hardwareIds = new[] { Info.GetHDSerialNumber(cpp), Info.GetCPUId(cpp), Info.GetMacAddress(cpp) };
            }
            return m_hardwareIds;
        }

        private string GetHardwareKey()
        {
            // The three ids are joined without a separator before hashing, so the key changes
            // whenever any one of them changes.
            return CryptLib.getMd5Hash(string.Concat(HardwareIds()));
        }

        // Activated here: a stored serial whose hardware ids are this machine's, and not expired.
        private ACTIVATION_STATE LocalState()
        {
            ModifyRegistry store = LocalStore();
            string[] ids = HardwareIds();
            string serial = store.Read("SERIAL");
            // Each id is compared with its stored copy, so a changed disk, processor or network
            // adapter makes a stored activation count as not activated.
            if (string.IsNullOrEmpty(serial) ||
                store.Read("HDSERIAL") != ids[0] ||
                store.Read("CPUSERIAL") != ids[1] ||
                store.Read("MACADDRESS") != ids[2])
            {
                return ACTIVATION_STATE.NOT_ACTIVATED;
            }
            // Expiry is checked only once the serial and machine match.
            return IsProductExpired() ? ACTIVATION_STATE.EXPIRED : ACTIVATION_STATE.ACTIVATED;
        }

        private void StoreActivation(string serial, string answer)
        {
            string[] ids = HardwareIds();
            PRODUCT_EXPIRATION_MODE mode;
            // expmode is parsed ignoring case; missing or unknown text falls back to NONE.
            if (!Enum.TryParse(Field(answer, "expmode"), true, out mode))
                mode = PRODUCT_EXPIRATION_MODE.NONE;
            string expDate = Field(answer, "expdate");
            int days;
            // DAYS counts from the day of activation: expdays=30 stores today plus 30 days in
            // yyyy-MM-dd; if expdays does not parse, the server's expdate is kept.
            if (mode == PRODUCT_EXPIRATION_MODE.DAYS && int.TryParse(Field(answer, "expdays"), out days))
                expDate = DateTime.Today.AddDays(days).ToString(DATE_FORMAT, CultureInfo.InvariantCulture);

            ModifyRegistry store = LocalStore();
            // The ids written are the ones read now, which binds the activation to this machine;
            // the session counter is left as it was.
            store.Write("PROGRAM", m_productId);
            store.Write("SERIAL", serial);
            store.Write("VERSION", m_version);
            store.Write("HDSERIAL", ids[0]);
            store.Write("CPUSERIAL", ids[1]);
            store.Write("MACADDRESS", ids[2]);
            store.Write("EXPMODE", mode.ToString());
            store.Write("EXPDATE", expDate);
        }

        public bool GetLocalStoredData(ref string hdSerial, ref string cpuSerial, ref string macAddress, ref string program,
            ref string serial, ref string version, ref PRODUCT_EXPIRATION_MODE expMode, ref string expDate)
        {
            ModifyRegistry store = LocalStore();
            // Without a stored serial nothing is filled in and the ref arguments keep their
            // values.
            if (string.IsNullOrEmpty(store.Read("SERIAL")))
                return false;
            hdSerial = store.Read("HDSERIAL");
            cpuSerial = store.Read("CPUSERIAL");
            macAddress = store.Read("MACADDRESS");
            program = store.Read("PROGRAM");
            serial = store.Read("SERIAL");
            version = store.Read("VERSION");
            // Parsed case-sensitively; an unparsable value sets expMode to the enum's default,
            // NONE.
            Enum.TryParse(store.Read("EXPMODE"), out expMode);
            expDate = store.Read("EXPDATE");
            return true;
        }

        public string GetCurrentSerialNumber()
        {
            // Empty when nothing is stored; the server commands that carry the stored serial then
            // send that empty value.
            return LocalStore().Read("SERIAL") ?? "";
        }

        public string GetStoredExpirationDate()
        {
            return LocalStore().Read("EXPDATE") ?? "";
        }

        public bool IsProductExpired()
        {
            DateTime date;
            ModifyRegistry store = LocalStore();
            string mode = store.Read("EXPMODE");
            // Expired only with a stored mode other than NONE and a parsable date strictly before
            // today, so a product stays valid through its last day; a missing or malformed date
            // never expires it.
            return mode != null && mode != PRODUCT_EXPIRATION_MODE.NONE.ToString() &&
                   DateTime.TryParseExact(store.Read("EXPDATE"), DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) &&
                   date < DateTime.Today;
        }

        public bool ClearLocalData()
        {
            // Removes the whole product key, serial, ids and session counter included.
            return LocalStore().DeleteSubKeyTree();
        }

        #endregion

        #region -------------------- Activation and session --------------------

        public ACTIVATION_REQUEST TestActivation(string i_serial)
        {
            // Asks the server without storing anything, so local data stays as it was whatever the
            // answer.
            return ActivationResult(Request("TEST_ACTIVATION", "serial", i_serial));
        }

        private ACTIVATION_REQUEST ActivationResult(string answer)
        {
            // Relies on m_bRefused from the Request that produced answer, so it must run right
            // after that Request.
            if (answer != null)
                return ACTIVATION_REQUEST.ACTIVATED;
            return m_bRefused ? ACTIVATION_REQUEST.REFUSED : ACTIVATION_REQUEST.SERVER_ERROR;
        }

        public ACTIVATION_REQUEST TryToActivate(string i_serial, bool bStoreActivationData, bool bUpdateLicense, string customInfo)
        {
            string answer = Request("ACTIVATE", "serial", i_serial, "update", bUpdateLicense ? "1" : "0", "info", customInfo);
            // Data is stored only when the server accepted and the caller asked for it; with
            // bStoreActivationData false, StartSession will still find no activation.
            if (answer != null && bStoreActivationData)
                StoreActivation(i_serial, answer);
            return ActivationResult(answer);
        }

        public bool Deactivate(bool bUpdateLicenses, string customInfo)
        {
            // Local data is cleared only after the server accepted; a refused or unanswered
            // deactivation leaves this machine activated.
            if (!Ask("DEACTIVATE", "serial", GetCurrentSerialNumber(), "update", bUpdateLicenses ? "1" : "0", "info", customInfo))
                return false;
            return ClearLocalData();
        }

        public void SetCheckActivationMode(ACTIVATION_CHECK_MODE mode, int counter)
        {
            m_checkMode = mode;
            // With EVERY_N_SESSIONS a counter of 0 or 1 makes every session ask the server.
            m_checkCounter = counter;
        }

        // In EVERY_N_SESSIONS mode the sessions are counted in the local data; the count starts
        // again only when the server accepted the check, so a refused or unanswered one stays due.
        private bool IsServerCheckDue()
        {
            // ALWAYS gives true and NEVER false, without touching the stored count.
            if (m_checkMode != ACTIVATION_CHECK_MODE.EVERY_N_SESSIONS)
                return m_checkMode == ACTIVATION_CHECK_MODE.ALWAYS;
            int sessions;
            ModifyRegistry store = LocalStore();
            // A missing or bad count starts from 0; each call adds one and writes it back before
            // comparing, so with counter 3 the third session since the last accepted check is due.
            int.TryParse(store.Read("SESSIONS"), out sessions);
            sessions++;
            store.Write("SESSIONS", sessions.ToString());
            return sessions >= m_checkCounter;
        }

        public START_SESSION_RESULT StartSession(bool bSkipServerCheck)
        {
            ACTIVATION_STATE state = LocalState();
            if (state == ACTIVATION_STATE.NOT_ACTIVATED)
                return START_SESSION_RESULT.NOT_ACTIVATED;
            if (state == ACTIVATION_STATE.EXPIRED)
                return START_SESSION_RESULT.EXPIRED;
            // With bSkipServerCheck the stored count is not advanced either, since
            // IsServerCheckDue is not called.
            bool checkDue = !bSkipServerCheck && IsServerCheckDue();
            // The count was already raised, so after a failed check the next StartSession is due
            // again.
            if (checkDue && !Ask("START_SESSION", "serial", GetCurrentSerialNumber()))
                return m_bRefused ? START_SESSION_RESULT.REFUSED : START_SESSION_RESULT.SERVER_ERROR;
            if (checkDue && m_checkMode == ACTIVATION_CHECK_MODE.EVERY_N_SESSIONS)
                LocalStore().Write("SESSIONS", "0");
            // The session is open even when no server check was made, and CloseSession will then
            // still send CLOSE_SESSION.
            m_bSessionOpen = true;
            return START_SESSION_RESULT.OK;
        }

        public void CloseSession()
        {
            // The flag is cleared before asking, so the outcome of CLOSE_SESSION is ignored and a
            // second call sends nothing.
            if (m_bSessionOpen)
            {
                m_bSessionOpen = false;
                Ask("CLOSE_SESSION", "serial", GetCurrentSerialNumber());
            }
        }

        public void Destroy()
        {
            // Only closes an open session; the instance stays usable afterwards.
            CloseSession();
        }

        private ACTIVATION_STATE ServerState()
        {
            // A refusal and a missing answer both give NOT_ACTIVATED.
            return Ask("CHECK_ACTIVATION", "serial", GetCurrentSerialNumber()) ? ACTIVATION_STATE.ACTIVATED : ACTIVATION_STATE.NOT_ACTIVATED;
        }

        /// <summary>
        /// Local data first, then the server. With bAsync the server is asked on a worker thread and
        /// its verdict is given by the next call; until then the local one stands.
        /// </summary>
        public ACTIVATION_STATE GetActivationState(bool bAsync)
        {
            ACTIVATION_STATE state = LocalState();
            // NOT_ACTIVATED and EXPIRED are returned without any request.
            if (state != ACTIVATION_STATE.ACTIVATED)
                return state;
            if (!bAsync)
                return ServerState();
            // Each asynchronous call queues another check; several may run at once, and the last
            // to finish sets the stored verdict.
            ThreadPool.QueueUserWorkItem(delegate { m_asyncState = ServerState(); });
            // Exchange takes the verdict and clears it, so each server result is reported once;
            // with none ready the local ACTIVATED stands.
            return (ACTIVATION_STATE)(Interlocked.Exchange(ref m_asyncState, null) ?? state);
        }

        public bool IsActivated()
        {
            // Synchronous, so it sends a request every time the local data says activated.
            return GetActivationState(false) == ACTIVATION_STATE.ACTIVATED;
        }

        #endregion

        #region -------------------- Request keys --------------------

        /// <summary>
        /// Packs serial, product id, version and this machine's hardware key with their MD5, so that
        /// a damaged key is told apart, and encrypts them.
        /// </summary>
        public bool GetRequestKey(string i_serial, ref string o_requestKey)
        {
            // Serial, product, version and hardware key, in the order UnpackRequestKey reads them;
            // a | inside any of them would give more than four fields and the key would not
            // unpack.
            string fields = string.Join("|", i_serial, m_productId, m_version, GetHardwareKey());
            o_requestKey = CryptLib.EnCrypt(fields + "|" + CryptLib.getMd5Hash(fields));
            // An empty result from EnCrypt is reported as failure.
            return o_requestKey != "";
        }

        private static string[] UnpackRequestKey(string i_requestKey)
        {
            // A failed decryption is treated as empty text.
            string text = CryptLib.DeCrypt(i_requestKey) ?? "";
            int check = text.LastIndexOf('|');
            // Math.Max keeps Substring valid when there is no |; the digest is whatever follows
            // the last |.
            string[] fields = text.Substring(0, Math.Max(check, 0)).Split('|');
            // Accepted only with exactly four fields before the last | and a matching MD5 of that
            // text.
            return (check > 0 && fields.Length == 4 && text.Substring(check + 1) == CryptLib.getMd5Hash(text.Substring(0, check))) ? fields : null;
        }

        public bool VerifyRequestKey(string i_requestKey, ref string o_serial, ref string o_productId, ref string o_version)
        {
            string[] fields = UnpackRequestKey(i_requestKey);
            if (fields == null)
            {
                m_lastError = "VerifyRequestKey: not a request key";
                return false;
            }
            // The fourth field, the hardware key, is not returned here; LoadRequestKey sends it to
            // the server.
            o_serial = fields[0];
            o_productId = fields[1];
            o_version = fields[2];
            return true;
        }

        public bool LoadRequestKey(string i_requestKey, bool bTestOnly)
        {
            string[] fields = UnpackRequestKey(i_requestKey);
            if (fields == null)
            {
                m_lastError = "LoadRequestKey: not a request key";
                return false;
            }
            // bTestOnly checks only the key's form and digest locally, with no request.
            return bTestOnly || Ask("ACTIVATE_REQUEST_KEY", "serial", fields[0], "keyproduct", fields[1], "keyversion", fields[2], "keyhwkey", fields[3]);
        }

        public string GenerateOfflineActivationKey(string product, string cpuId)
        {
            // The target product and CPU id go as forproduct and cpuid, beside the client's own
            // product and hardware key in the common values.
            return AskText("OFFLINE_ACTIVATION_KEY", "forproduct", product, "cpuid", cpuId);
        }

        #endregion

        #region -------------------- Licences, products, buyers --------------------

        public int GetPurchasedLicenses()
        {
            // -1 when refused, unreachable or not a number.
            return AskInt("PURCHASED_LICENSES", "serial", GetCurrentSerialNumber());
        }

        public int GetRemainingLicenses()
        {
            return AskInt("REMAINING_LICENSES", "serial", GetCurrentSerialNumber());
        }

        // An empty serial or product id means the stored serial and the current product.
        private string[] SerialAndProduct(string i_serial, string i_productId)
        {
            // Only "" selects the default; a null argument is passed on, and Request sends it as
            // an empty value.
            return new[] { "serial", i_serial != "" ? i_serial : GetCurrentSerialNumber(), "forproduct", i_productId != "" ? i_productId : m_productId };
        }

        public bool IsFloatingLicense(string i_serial, string i_productId)
        {
            // Yes only on the answer 1.
            return AskYes("IS_FLOATING", SerialAndProduct(i_serial, i_productId));
        }

        public int GetRemainingDeactivations(string i_serial, string i_productId)
        {
            return AskInt("REMAINING_DEACTIVATIONS", SerialAndProduct(i_serial, i_productId));
        }

        public bool CanDeactivate(string i_serial, string i_productId)
        {
            return AskYes("CAN_DEACTIVATE", SerialAndProduct(i_serial, i_productId));
        }

        public bool IsSoftwarePurchased()
        {
            return AskYes("IS_PURCHASED", "serial", GetCurrentSerialNumber());
        }

        public string GetBuyerEmail()
        {
            return AskText("BUYER_EMAIL", "serial", GetCurrentSerialNumber());
        }

        public string GetBuyerName()
        {
            return AskText("BUYER_NAME", "serial", GetCurrentSerialNumber());
        }

        public string GetProductExpirationDate(string productId, string version)
        {
            return AskText("PRODUCT_EXPIRATION", "forproduct", productId, "forversion", version);
        }

        public bool GetLicenseExpirationDate(string i_serial, ref string expDate, ref int expDays)
        {
            string answer = Request("LICENSE_EXPIRATION", "serial", i_serial);
            if (answer == null)
                return false;
            expDate = Field(answer, "expdate");
            // expDays becomes 0 when missing or not a number, since TryParse sets its out value on
            // failure.
            int.TryParse(Field(answer, "expdays"), out expDays);
            return true;
        }

        public string GetProductType(string serial)
        {
            // An empty serial means the stored one.
            return AskText("PRODUCT_TYPE", "serial", serial != "" ? serial : GetCurrentSerialNumber());
        }

        public bool AddLicense(string programId, string serial, int nLicense, string version, string expirationDate, int expirationDays, string addInfo, string productType)
        {
            return Ask("ADD_LICENSE", "forproduct", programId, "serial", serial, "licenses", nLicense.ToString(), "forversion", version,
                "expdate", expirationDate, "expdays", expirationDays.ToString(), "info", addInfo, "type", productType);
        }

        public bool UpdateProductVersion(string product, string version)
        {
            return Ask("UPDATE_PRODUCT_VERSION", "forproduct", product, "forversion", version);
        }

        public string[] ReadProductList()
        {
            string answer = Request("PRODUCT_LIST");
            // Split on both \r and \n with empty entries dropped, one product per non-empty line;
            // refusal and no answer both give an empty array.
            return answer == null ? new string[0] : answer.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public bool IsComponentEnabled(string componentGuid)
        {
            return AskYes("IS_COMPONENT_ENABLED", "component", componentGuid, "serial", GetCurrentSerialNumber());
        }

        public bool ComponentActivate(string componentGuid, string serial, bool bActivate)
        {
            return Ask("COMPONENT_ACTIVATE", "component", componentGuid, "serial", serial, "activate", bActivate ? "1" : "0");
        }

        public bool RequestNewSerialByEmail(string emailAddress, string password, int nLicenses, string productId)
        {
            // An empty productId means the current product.
            return Ask("NEW_SERIAL_BY_EMAIL", "email", emailAddress, "userpassword", password, "licenses", nLicenses.ToString(),
                "forproduct", productId != "" ? productId : m_productId);
        }

        public bool TestPaypalEmail(string itemName, string serial, string txt_id, string receiver_email, string payment_amount)
        {
            // The values go to the server unchanged; the result tells only whether it answered OK.
            return Ask("TEST_PAYPAL_EMAIL", "item", itemName, "serial", serial, "txn", txt_id, "receiver", receiver_email, "amount", payment_amount);
        }

        public bool TestPaypal(string paypalUrl, string itemName, string itemNumber, string txt_id, string payerEmail, string receiverEmail, string price, int quantity, string payerName)
        {
            return Ask("TEST_PAYPAL", "paypalurl", paypalUrl, "item", itemName, "itemnumber", itemNumber, "txn", txt_id, "payer", payerEmail,
                "receiver", receiverEmail, "price", price, "quantity", quantity.ToString(), "payername", payerName);
        }

        #endregion

        #region -------------------- Server administration --------------------

        public string GetServerInfo()
        {
            return AskText("SERVER_INFO");
        }

        public string GetServerVersion()
        {
            return AskText("SERVER_VERSION");
        }

        public bool CheckServer()
        {
            return Ask("CHECK_SERVER");
        }

        private bool SendFile(string command, string filename)
        {
            // Checked first so a missing file fails with a local message and no request; the whole
            // file then travels as text in one content field.
            if (!File.Exists(filename))
            {
                m_lastError = command + ": no file " + filename;
                return false;
            }
            return Ask(command, "content", File.ReadAllText(filename));
        }

        public bool SendProductsConfigFile(string filename)
        {
            return SendFile("SEND_PRODUCTS_CONFIG", filename);
        }

        public bool SendServerConfigFile(string filename)
        {
            return SendFile("SEND_SERVER_CONFIG", filename);
        }

        public string GetProductsConfigFile()
        {
            return AskText("GET_PRODUCTS_CONFIG");
        }

        public string GetServerConfigFile()
        {
            return AskText("GET_SERVER_CONFIG");
        }

        public bool SendPurchaseEmail(string buyerName, string buyerEmail, string serialNumber, string itemId, string amount, string quantity)
        {
            return Ask("SEND_PURCHASE_EMAIL", "buyer", buyerName, "email", buyerEmail, "serial", serialNumber, "item", itemId, "amount", amount, "quantity", quantity);
        }

        public bool SendEmail(string from, string to, string subject, string message)
        {
            return Ask("SEND_EMAIL", "from", from, "to", to, "subject", subject, "message", message);
        }

        public bool AddNewBug(string programId, string serial, string version, string title, string description)
        {
            return Ask("ADD_BUG", "forproduct", programId, "serial", serial, "forversion", version, "title", title, "description", description);
        }

        public bool CheckIfUserExists(string user)
        {
            return AskYes("USER_EXISTS", "name", user);
        }

        public bool CreateUser(string user, string password, string email)
        {
            return Ask("CREATE_USER", "name", user, "userpassword", password, "email", email);
        }

        private string Search(string command, string searchStr, int limit, string fromDate, string toDate, params string[] more)
        {
            string[] values = { "search", searchStr, "limit", limit.ToString(), "from", fromDate, "to", toDate };
            // The four search values come first, then any command-specific pairs.
            return AskText(command, values.Concat(more).ToArray());
        }

        public string SearchProducts(string productId, int limit)
        {
            // Product and text searches send empty from and to.
            return Search("SEARCH_PRODUCTS", productId, limit, "", "");
        }

        public string SearchActivation(string searchStr, int limit, string fromDate, string toDate, string softwareId)
        {
            return Search("SEARCH_ACTIVATION", searchStr, limit, fromDate, toDate, "software", softwareId);
        }

        public string ReadEmailTable(string searchStr, int limit, string fromDate, string toDate, int filter)
        {
            return Search("READ_EMAIL_TABLE", searchStr, limit, fromDate, toDate, "filter", filter.ToString());
        }

        public string SearchLog(string searchStr, int limit, string fromDate, string toDate)
        {
            return Search("SEARCH_LOG", searchStr, limit, fromDate, toDate);
        }

        public string SearchOrders(string searchStr, int limit, string fromDate, string toDate)
        {
            return Search("SEARCH_ORDERS", searchStr, limit, fromDate, toDate);
        }

        public string SearchLicenses(string serial, int limit, string fromDate, string toDate, string softwareId)
        {
            return Search("SEARCH_LICENSES", serial, limit, fromDate, toDate, "software", softwareId);
        }

        public string SearchText(string searchStr, int limit)
        {
            return Search("SEARCH_TEXT", searchStr, limit, "", "");
        }

        public string ExecQuery(string query)
        {
            return AskText("EXEC_QUERY", "query", query);
        }

        public bool DropTable(string table)
        {
            return Ask("DROP_TABLE", "table", table);
        }

        public string GetText(string productId, string category)
        {
            return AskText("GET_TEXT", "forproduct", productId, "category", category);
        }

        public string GetFiles(string searchTxt)
        {
            return AskText("GET_FILES", "search", searchTxt);
        }

        #endregion

        #region -------------------- Updates and files --------------------

        private string UpdateInfo(string key)
        {
            // One UPDATE_INFO request per call, so each of the four getters asks the server again;
            // on failure Field gets null and returns empty.
            return Field(Request("UPDATE_INFO", "forversion", m_version), key);
        }

        public bool IsThereAnUpdate()
        {
            // Exactly 1 means an update; anything else, a failed request included, means none.
            return UpdateInfo("available") == "1";
        }

        public string GetUpdateWebPage()
        {
            return UpdateInfo("page");
        }

        public string GetUpdateFile()
        {
            return UpdateInfo("file");
        }

        public string GetUpdateVersion()
        {
            return UpdateInfo("version");
        }

        // An empty destPath becomes the update's file name in the temporary folder.
        private bool DownloadTo(string url, ref string destPath)
        {
            if (url == "")
                return false;
            // The file name comes from the url's path, so a url ending in /setup.exe gives
            // setup.exe in the temporary folder; the chosen path is written back to the caller.
            if (destPath == "")
                destPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
            // Success needs a positive count from DownloadFile.
            return DownloadFile(url, destPath) > 0;
        }

        public bool DownloadUpdate(ref string destPath)
        {
            return DownloadTo(GetUpdateFile(), ref destPath);
        }

        public int DownloadFile(string remoteFilename, string localFilename)
        {
            return MyWebRequest.DownloadFile(remoteFilename, localFilename);
        }

        private string FileInfo(string i_fileId)
        {
            return Request("FILE_INFO", "file", i_fileId);
        }

        public bool File_Exists(string i_fileId)
        {
            // Any accepted FILE_INFO answer, even an empty one, means the file exists.
            return FileInfo(i_fileId) != null;
        }

        public bool File_GetInfo(string i_fileId, ref string i_name, ref string i_path, ref string i_ver, ref string i_descr, ref int file_size)
        {
            string answer = FileInfo(i_fileId);
            if (answer == null)
                return false;
            i_name = Field(answer, "name");
            i_path = Field(answer, "path");
            i_ver = Field(answer, "version");
            i_descr = Field(answer, "description");
            // size becomes 0 when missing or invalid.
            int.TryParse(Field(answer, "size"), out file_size);
            return true;
        }

        public bool File_GetVersion(string i_fileId, ref string ver)
        {
            string answer = FileInfo(i_fileId);
            if (answer == null)
                return false;
            ver = Field(answer, "version");
            return true;
        }

        public bool File_GetDownloadUrl(string i_fileId, ref string url)
        {
            string answer = FileInfo(i_fileId);
            if (answer == null)
                return false;
            url = Field(answer, "url");
            return true;
        }

        public bool File_IsThereAnUpdate(string i_fileId, string i_currVer)
        {
            string ver = "";
            Version current, latest;
            // Both must parse as dotted version numbers and compare by parts, so 1.2.10 is newer
            // than 1.2.9; an unparsable version gives false.
            return File_GetVersion(i_fileId, ref ver) && Version.TryParse(ver, out latest) &&
                   Version.TryParse(i_currVer, out current) && latest > current;
        }

        public bool File_GetContent(string i_fileId, ref string contents, ref int size)
        {
            string answer = Request("FILE_CONTENT", "file", i_fileId);
            if (answer == null)
                return false;
            contents = answer;
            // The size is the length in characters of the received text, not bytes.
            size = answer.Length;
            return true;
        }

        public int File_GetContentSize(string i_fileId)
        {
            string contents = "";
            int size = -1;
            // Stays -1 when the request fails, since File_GetContent leaves size untouched then.
            File_GetContent(i_fileId, ref contents, ref size);
            return size;
        }

        public bool File_Download(string i_fileId, ref string destPath)
        {
            string url = "";
            // An empty url from the server makes DownloadTo fail without downloading.
            return File_GetDownloadUrl(i_fileId, ref url) && DownloadTo(url, ref destPath);
        }

        #endregion

        #region -------------------- Settings --------------------

        public void EnableEncryption(bool i_bEnable)
        {
            // Takes effect from the next Request.
            m_cryptMode = i_bEnable ? CRYPTMODE.AES : CRYPTMODE.NONE;
        }

        public void SetCryptMode(CRYPTMODE mode)
        {
            m_cryptMode = mode;
        }

        public void EnableAnalytics(bool i_bEnable)
        {
            m_bAnalytics = i_bEnable;
        }

        public void EnableVersionCheck(bool bEnable)
        {
            m_bVersionCheck = bEnable;
        }

        public void EnableOfflineActivation(bool bEnable)
        {
            m_bOfflineActivation = bEnable;
        }

        public void SetMasterActivationKey(string key)
        {
            m_masterKey = key;
        }

        public void SetSecretString(string secretCode)
        {
            // Sets the string on CryptLib itself, not on this instance.
            CryptLib.SetSecretString(secretCode);
        }

        public void SetProductVersion(string version)
        {
            m_version = version;
        }

        public void SetConnectionPassword(string password)
        {
            m_password = password;
        }

        public void SetCurrentProductId(string productId)
        {
            // Also switches the registry key used for local data, since LocalStore is keyed by
            // this id.
            m_productId = productId;
        }

        public string GetCurrentProductId()
        {
            return m_productId;
        }

        public void SetHWKeyMode(int mode)
        {
            m_hwKeyMode = mode;
            // Dropping the cache makes the ids, and so the hardware key, be read again in the new
            // mode.
            m_hardwareIds = null;
        }

        public void EnableProxy(bool bEnable)
        {
            m_bProxy = bEnable;
        }

        public void SetProxy(string proxyString)
        {
            m_proxy = proxyString;
        }

        /// <summary>
        /// The system proxy for the server url as host:port, or "" when the server is reached directly.
        /// </summary>
        public string ProxyAutoDetect()
        {
            Uri server = new Uri(m_url);
            Uri proxy = System.Net.WebRequest.GetSystemWebProxy().GetProxy(server);
            // When no proxy applies, GetProxy gives back the server's own address, which yields
            // the empty result.
            return (proxy == null || proxy == server) ? "" : proxy.Host + ":" + proxy.Port;
        }

        public string GetLastError()
        {
            return m_lastError;
        }

        #endregion

        #region -------------------- Log and console --------------------

        public bool LogPrint(string message)
        {
            m_log.Printf(message);
            return true;
        }

        public bool LogWarning(string message)
        {
            m_log.Warning(message);
            return true;
        }

        public bool LogError(string message)
        {
            m_log.Error(message);
            return true;
        }

        public bool LogAssert(string message)
        {
            // Only the assert can make this return false, by throwing.
            try
            {
                m_log.Assert(message);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void ConsolePrint(string text)
        {
            Console.WriteLine(text);
        }

        public void ConsoleWarning(string text)
        {
            // Warnings go to standard output, errors below to standard error.
            Console.WriteLine("WARNING: " + text);
        }

        public void ConsoleError(string text)
        {
            Console.Error.WriteLine("ERROR: " + text);
        }

        #endregion

        #region -------------------- Static --------------------

        public static string GetClientVersion()
        {
            // Version of the assembly holding this class, sent as client with every request.
            return typeof(XRayLicense).Assembly.GetName().Version.ToString();
        }

        // MD5 of this client's own assembly file.
        public static string GetMD5Hash()
        {
            // Hashes the bytes of the assembly file this class was loaded from.
            return CryptLib.getMd5Hash(File.ReadAllBytes(typeof(XRayLicense).Assembly.Location));
        }

        public static bool IsThereInternetConnection()
        {
            return Info.IsThereInternetConnection();
        }

        public static bool IsDemo()
        {
            return s_bDemo;
        }

        public static void SetDemoMode(bool bDemo)
        {
            // Affects every instance from its next request.
            s_bDemo = bDemo;
        }

        // The setting XRAYLICENSE_SERVER_URL (an environment variable); this machine when unset.
        public static string GetDefaultServerUrl()
        {
            return Environment.GetEnvironmentVariable("XRAYLICENSE_SERVER_URL") ?? "http://localhost/";
        }

        public static string GetCPUID()
        {
            // Uses the default way of reading the id, whatever an instance's hardware key mode.
            return Info.GetCPUId(false);
        }

        #endregion
    }
}
