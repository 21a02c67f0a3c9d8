using System;
using System.IO;

namespace Utility
{
    /// <summary>
    /// Thin wrapper over WebRequest. The data constructor sends its body at once. Post always
    /// builds a new request to the stored url. GetResponse reads whichever request is current.
    /// </summary>
    public class MyWebRequest
    {
        public string Status
        {
            get
            {
                return m_status;
            }
            set
            {
                m_status = value;
            }
        }
        private System.Net.WebRequest m_request;
        Log m_log;
        string m_status;
        string m_url;
        bool m_bDemoMode;
        /// <summary>
        /// Shared by every instance in the process.
        /// </summary>
        public static bool m_enableVerboseLog = false;
        public bool m_bEnableProxy;
        /// <summary>
        /// Expected as "host:port". Post uses it only when m_bEnableProxy is true.
        /// </summary>
        public string m_ProxyString = "";
        
        

        /// <summary>
        /// Only stores the url. m_request stays null until another constructor or Post creates it,
        /// so GetResponse before that returns "".
        /// </summary>
        public MyWebRequest(string i_url, bool bIsDemo)
        {
            m_log = new Log("MyWebRequest", "");
            m_url = i_url;
            m_bDemoMode = bIsDemo;
            // Process-wide setting, so POST bodies are sent without waiting for a 100-continue
            // reply. Every constructor and Post set it again.
            System.Net.ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// Creates a web request for the given url
        /// </summary>
        /// <param name="url">The url to request</param>
        /// <param name="method">GET or POST</param>
        public MyWebRequest(string url, string method, bool bIsDemo) : this(url, bIsDemo)
        {
            m_request = System.Net.WebRequest.Create(url);
            // Case-sensitive. Any other method makes m_log.Assert log and throw, so construction
            // fails.
            if (method.Equals("GET") || method.Equals("POST"))
                m_request.Method = method;
            else
                m_log.Assert("Invalid Method Type");
            System.Net.ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// Creates a web request with the given data
        /// </summary>
        /// <param name="url">The url</param>
        /// <param name="method">GET or POST</param>
        /// <param name="data">The Post data</param>
        public MyWebRequest(string url, string method, string data, bool bIsDemo) : this(url, method, bIsDemo)
        {
            System.Net.ServicePointManager.Expect100Continue = false;
            string body = data;
            // The body is UTF-8 here, unlike in Post.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);

            m_request.ContentType = "application/x-www-form-urlencoded";

            if (method.Equals("GET") || method.Equals("POST"))
                m_request.Method = method;
            else
                throw new Exception("Invalid Method Type");

            // Must be the byte count, not the character count, and must be set before
            // GetRequestStream. For example, "é" is one character but two UTF-8 bytes.
            m_request.ContentLength = bytes.Length;

            // The body is written during construction, and GetResponse then reads the reply.
            using (Stream os = m_request.GetRequestStream())
            {
                os.Write(bytes, 0, bytes.Length);
                os.Close();
            }
        }

        public string Get()
        {
            if (m_enableVerboseLog)
            {
                m_log.Printf("MyWebRequest GET");
            }

            return "";
        }

        /// <summary>
        /// Post the given data to the given url
        /// </summary>
        /// <param name="data">The Data to Post</param>
        public bool Post(string data)
        {
            // Replaces any request built by a constructor. Returns false only when setup or
            // sending the body throws; the reply must be read with GetResponse.
            try
            {
                System.Net.ServicePointManager.Expect100Continue = false;
                m_request = System.Net.WebRequest.Create(m_url);

                if (m_enableVerboseLog)
                {
                    m_log.Printf("MyWebRequest POST: " + data);
                }

                if (m_bEnableProxy && m_ProxyString!="")
                {
                    try
                    {
                        string[] tokens = m_ProxyString.Split(new[] { ":" }, StringSplitOptions.None);
                        string ip = tokens[0];
                        int port = Convert.ToInt32(tokens[1]);

                        System.Net.WebProxy myProxy = new System.Net.WebProxy(ip, port);
                        myProxy.BypassProxyOnLocal = true;
                        m_request.Proxy = myProxy;
                    }
                    catch { }
                }

                string body = data;
                // Encoded with code page 28591 rather than the UTF-8 used by the data constructor.
                // ContentLength below is taken from this byte count.
                byte[] bytes = System.Text.Encoding.GetEncoding(28591).GetBytes(body);

                m_request.ContentType = "application/x-www-form-urlencoded";
                m_request.ContentLength = bytes.Length;
                m_request.Method = "POST";
                using (Stream os = m_request.GetRequestStream())
                {
                    os.Write(bytes, 0, bytes.Length);
                    os.Close();
                }
            }
            catch (Exception e)
            {
                m_log.Error("Post Error: " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the number of bytes written. Exceptions are only printed and the count reached
        /// so far is returned. So 0 means either failure or an empty file, and a partial file can
        /// remain.
        /// </summary>
        static public int DownloadFile(string remoteFilename, string localFilename)
        {

            // Function will return the number of bytes processed
            // to the caller. Initialize to 0 here.
            int bytesProcessed = 0;

            // Assign values to these objects here so that they can
            // be referenced in the finally block
            Stream remoteStream = null;
            Stream localStream = null;
            System.Net.WebResponse response = null;

            // Use a try/catch/finally block as both the WebRequest and Stream
            // classes throw exceptions upon error
            try
            {
                // Create a request for the specified remote file name
                var request = System.Net.WebRequest.Create(remoteFilename);
                if (request != null)
                {
                    // Send the request to the server and retrieve the
                    // WebResponse object 
                    response = request.GetResponse();
                    if (response != null)
                    {
                        // Once the WebResponse object has been retrieved,
                        // get the stream object associated with the response's data
                        remoteStream = response.GetResponseStream();

                        // Create the local file
                        localStream = File.Create(localFilename);

                        // Allocate a 1k buffer
                        byte[] buffer = new byte[1024];
                        // Each Read returns at most 1024 bytes. The final Read returns 0, whose
                        // zero-byte Write and addition change nothing. Example: 2500 bytes can
                        // arrive as 1024, 1024, 452, then 0.
                        int bytesRead;

                        // Simple do/while loop to read from stream until
                        // no bytes are returned
                        do
                        {
                            // Read data (up to 1k) from the stream
                            bytesRead = remoteStream.Read(buffer, 0, buffer.Length);

                            // Write the data to the local file
                            localStream.Write(buffer, 0, bytesRead);

                            // Increment total bytes processed
                            bytesProcessed += bytesRead;
                        } while (bytesRead > 0);
                    }	// eof - if( response != null )
                }
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
            finally
            {
                // Close the response and streams objects here 
                // to make sure they're closed even if an exception
                // is thrown at some point
                if (response != null) response.Close();
                if (remoteStream != null) remoteStream.Close();
                if (localStream != null) localStream.Close();
            }
            // Return total bytes processed to caller.
            return bytesProcessed;
        }


        /// <summary>
        /// Gets the response from the server and returns a string
        /// </summary>
        /// <returns>The response text, or an empty string if there was an exception</returns>
        public string GetResponse()
        {
            // Non-2xx statuses make GetResponse throw, so they return "" and leave Status
            // unchanged. The casts mean only HTTP and HTTPS requests work; others also end in "",
            // as does a null m_request.
            try
            {
                System.Net.WebResponse response = m_request.GetResponse();

                string contentType = ((System.Net.HttpWebResponse)response).CharacterSet;
                Status = ((System.Net.HttpWebResponse)response).StatusDescription;
                System.IO.Stream webStream = response.GetResponseStream();
                System.IO.StreamReader reader = new System.IO.StreamReader(webStream);

                string output = reader.ReadToEnd();
                reader.Close();
                webStream.Close();
                response.Close();

                char[] remove;

                // An empty array makes TrimStart remove white space.
                output = output.TrimStart(remove = new char[] {  });

                while (output.StartsWith("\r"))
                {
                    output = output.Substring(1);
                    output = output.TrimStart(remove = new char[] {});
                }

                while (output.StartsWith("\n"))
                {
                    output = output.Substring(1);
                    output = output.TrimStart(remove = new char[] {});
                }

                // Drops every leading character until a letter or digit. A BOM or leading
                // punctuation such as '{' or '<' is removed too, and an all-symbol reply becomes
                // "". Example: "\r\n--OK" becomes "OK".
                while (output.Length > 0)
                {
                    if (char.IsLetterOrDigit(output, 0))
                        break;

                    output = output.Substring(1);
                }
                

                if (m_enableVerboseLog)
                {
                    // Only the first 1024 characters are logged; the full text is still returned.
                    if (output.Length > 1024)
                    {
                        string val = output.Substring(0, 1024);
                        m_log.Printf("Server response: " + val + Environment.NewLine + " ..." + Environment.NewLine);
                    }

                    else
                        m_log.Printf("Server response: " + output);
                }

                return output;
            }
            catch (Exception e)
            {
                m_log.Error("GetResponse Error: " + e.ToString());
            }

            return "";
        }

    }
}
