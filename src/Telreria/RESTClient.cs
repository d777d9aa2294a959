/*
 * Extends HttpClient with blocking and task-based GET, POST, PUT and DELETE helpers that append
 * the instance's query collection to each address, log the exchange and return the body, or an
 * empty string on failure. Failures are stored as the last exception under a lock instead of being
 * thrown. With use_connection_skip set, a failure marks the client disconnected, so later calls
 * return at once until over 200 have been skipped and the server is tried again. Static caches,
 * each behind its own lock, map a client GUID or email to a host address fetched from central
 * hosts. Setup supplies base address, headers and query defaults.
 */
using System.Collections.Specialized;
using System.Net.Http.Headers;
using System.Web;

namespace Telreria
{
    public class RESTClient : HttpClient
    {
        /// <summary>
        /// Holds a host string, initialised to empty rather than null, and a timestamp that
        /// defaults to DateTime.MinValue.
        /// </summary>
        public class AddressCacheEntry
        {
            public string Host="";
            public DateTime LastValid;
        }

        #region "Thread Exceptions"
        /// <summary>
        /// Guards the three fields below so that readers such as GetLastException see an exception,
        /// time and location that belong together.
        /// </summary>
        private object _LastExceptionLock = new object();
        private Exception? _LastException;
        private DateTime _LastExceptionDateTime = DateTime.MinValue;
        private string _LastExceptionLocation = "";
        /// <summary>
        /// Records the time of the latest successful request; it is written without taking the
        /// exception lock.
        /// </summary>
        public void SetSuccess()
        {
            LastSuccessDateTime = DateTime.Now;
        }

        public DateTime GetLastSuccessDateTime()
        {
            return LastSuccessDateTime;
        }
        /// <summary>
        /// Wraps the exception in a new one whose message starts with the location, for example
        /// "Get[/x)" followed by a colon and the original message, keeping the original as
        /// InnerException. The wrapper replaces any earlier stored exception, and the full original
        /// exception text is logged at Error level after the lock is released.
        /// </summary>
        public void SetLastException(Exception e, string location)
        {
            lock(_LastExceptionLock)
            {
                _LastException= new Exception(location + ":" + e.Message, e);
                _LastExceptionDateTime = DateTime.Now;
                _LastExceptionLocation = location;
            }
            if (e!=null)
            {
                LogMessage("Exception: " + DateTime.Now.ToString() + " @ " + location + Environment.NewLine + e.ToString(),BasicLogger.LogLevels.Error);
            }
        }
        /// <summary>
        /// Resets all three fields to their empty state, after which HasLastException returns false
        /// and ThrowIfLastException does nothing.
        /// </summary>
        public void ClearLastException()
        {
            lock (_LastExceptionLock)
            {
                _LastException = null;
                _LastExceptionDateTime = DateTime.MinValue;
                _LastExceptionLocation = "";
            }
        }
        public bool HasLastException()
        {
            lock (_LastExceptionLock)
            {
                return _LastException != null;
            }
        }
        /// <summary>
        /// Throws the stored wrapper without clearing it, so each call keeps throwing the same
        /// exception until ClearLastException runs.
        /// </summary>
        public void ThrowIfLastException()
        {
            lock(_LastExceptionLock)
                if (_LastException!=null)
                {
                    throw _LastException;
                }
        }
        private DateTime LastSuccessDateTime = DateTime.MinValue;
        #endregion

        /// <summary>
        /// Starts true so the first request is attempted; it is set false by failed requests when
        /// use_connection_skip is on, and by CheckConnection.
        /// </summary>
        public bool connected = true;
        /// <summary>
        /// Time of the last probe made by CheckConnection; MinValue makes the first check probe
        /// immediately.
        /// </summary>
        public DateTime connected_last_check = DateTime.MinValue;
        /// <summary>
        /// Starts as an empty query collection whose ToString gives the URL-encoded form; Setup
        /// adds MachineName and Version, and it is appended to every request address.
        /// </summary>
        public NameValueCollection nvc = HttpUtility.ParseQueryString(String.Empty);

        /// <summary>
        /// Number of attempts per request, shared by every instance because it is static; with the
        /// value 1 a failed request is not retried.
        /// </summary>
        public static int TryCount = 1;

        /// <summary>
        /// These caches are static, so every client shares them; each dictionary is read and
        /// written only while its own lock object is held, and this class only adds entries.
        /// </summary>
        public static object HostAddressClientGuidCacheLock = new object();
        public static Dictionary<string,string> HostAddressClientGuidCache = new Dictionary<string, string>();
        public static object HostAddressEmailCacheLock = new object();
        public static Dictionary<string, string> HostAddressEmailCache = new Dictionary<string, string>();



        /// <summary>
        /// Stores use_connection_skip before Setup runs; Setup does nothing for an empty address.
        /// </summary>
        public RESTClient(string base_address, double sec_timeout = 10, bool use_connection_skip = false)
        {
            this.use_connection_skip = use_connection_skip;
            Setup(base_address,sec_timeout);
        }
        /// <summary>
        /// Passes an empty address, so Setup returns without setting BaseAddress, headers or the
        /// query defaults; the caller must call Setup before sending relative addresses.
        /// </summary>
        public RESTClient(bool use_connection_skip = false): this("",10,use_connection_skip)
        {

        }
        /// <summary>
        /// Use if the constructor failed to setup correctly - can have different settings...
        /// </summary>
        /// <param name="base_address"></param>
        /// <param name="sec_timeout"></param>
        public void Setup(string base_address, double sec_timeout = 10)
        {
            // An empty address leaves the client untouched, which lets the parameterless
            // constructor defer configuration.
            if (String.IsNullOrEmpty(base_address))
            {
                return;
            }
            try
            {
                // HttpClient rejects changes to BaseAddress and Timeout once the instance has sent
                // a request, so calling Setup again after use ends in the catch block and records
                // that exception.
                this.BaseAddress = new Uri(base_address);
                this.DefaultRequestHeaders.Accept.Clear();
                this.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                this.DefaultRequestHeaders.Add("User-Agent", "TelreriaRESTClient.NET");
                this.Timeout = TimeSpan.FromSeconds(sec_timeout);
                // The indexer overwrites rather than appends, so repeated Setup calls keep one
                // MachineName and one Version entry.
                nvc["MachineName"] = Environment.MachineName;
                nvc["Version"] = Consts.Version;
            }
            catch (System.Exception e)
            {
                this.SetLastException(e, "RESTClient()");
            }
        }
        /// <summary>
        /// If the REST Client has use_connection_skip=true, will check if connected or not.
        /// </summary>
        public bool use_connection_skip = false;
        /// <summary>
        /// Counts calls skipped while disconnected; request failures with use_connection_skip reset
        /// it to zero.
        /// </summary>
        public int connection_skip_count = 0;
        /// <summary>
        /// Probes the server at most once every five seconds by sending GET /management/time
        /// through a separate client with a two-second timeout and connection skipping off. An
        /// empty answer or any failure sets connected to false. Between probes the stored flag is
        /// reused, and with throwOnError a false flag throws "Not connected".
        /// </summary>
        public bool CheckConnection(bool throwOnError = true)
        {
            if (DateTime.Now.Subtract(connected_last_check) > TimeSpan.FromSeconds(5))
            {
                connected_last_check = DateTime.Now;
                try
                {
                    // The probe client gets the same base address; a null BaseAddress becomes an
                    // empty string, which leaves the probe unconfigured, so its relative request
                    // fails and it returns an empty string.
                    using var rc = new RESTClient(this.BaseAddress?.ToString()??"", 2, false);
                    if (String.IsNullOrEmpty(rc.Get("/management/time")))
                    {
                        connected = false;
                    }
                    else
                    {
                        connected = true;
                    }

                }
                catch (Exception)
                {
                    connected = false;
                }

            }
            if (!connected && throwOnError)
            {
                throw new Exception("Not connected");
            }
            return connected;
        }

        /// <summary>
        /// Checks the cache, then asks the central host, then a second fixed host, and finally
        /// falls back to Consts.CentralHostAddress. Only non-empty answers are cached, so a
        /// fallback result is looked up again on the next call. The lock stays held during the
        /// network requests, so concurrent lookups wait for each other. The GUID is sent
        /// upper-cased but cached under the caller's spelling, so the same GUID in another case is
        /// fetched again.
        /// </summary>
        public string GetHostAddressFromClientGuid(string clientGuid)
        {
            string hostAddress = "";
            lock (HostAddressClientGuidCacheLock)
            {
                if (HostAddressClientGuidCache.ContainsKey(clientGuid))
                {
                    hostAddress = HostAddressClientGuidCache[clientGuid];
                }
                if (String.IsNullOrEmpty(hostAddress))
                {
                    try
                    {
                        // The collection initializer adds ClientGuid to the nvc that Setup already
                        // filled, so the request carries MachineName, Version and ClientGuid.
                        using var client = new RESTClient(Consts.CentralHostAddress){nvc= { { "ClientGuid",clientGuid.ToUpper() } }};
                        hostAddress = client.Get("/management/host/clientguid");
                        if (hostAddress!="")
                        {
                            HostAddressClientGuidCache.Add(clientGuid, hostAddress);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                if (String.IsNullOrEmpty(hostAddress))
                {
                    try
                    {
                        using var client = new RESTClient("https://ch001.central-host.example/"){nvc= { { "ClientGuid",clientGuid.ToUpper() } }};
                        hostAddress = client.Get("/management/host/clientguid");
                        if (hostAddress!="")
                        {
                            HostAddressClientGuidCache.Add(clientGuid, hostAddress);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                if (String.IsNullOrEmpty(hostAddress))
                {
                    hostAddress = Consts.CentralHostAddress;
                }
            }
            return hostAddress;
        }
        /// <summary>
        /// Same lookup order, locking and caching as the client GUID version, sending the email
        /// upper-cased to /management/host/email and caching it under the caller's spelling.
        /// </summary>
        public string GetHostAddressFromEmail(string email)
        {
            string hostAddress = "";
            lock (HostAddressEmailCacheLock)
            {
                if (HostAddressEmailCache.ContainsKey(email))
                {
                    hostAddress = HostAddressEmailCache[email];
                }
                if (String.IsNullOrEmpty(hostAddress))
                {
                    try
                    {
                        using var client = new RESTClient(Consts.CentralHostAddress){nvc= { { "Email", email.ToUpper() } }};
                        hostAddress = client.Get("/management/host/email");
                        if (hostAddress!="")
                        {
                            HostAddressEmailCache.Add(email, hostAddress);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                if (String.IsNullOrEmpty(hostAddress))
                {
                    try
                    {
                        using var client = new RESTClient("https://ch001.central-host.example/"){nvc= { { "Email", email.ToUpper() } }};
                        hostAddress = client.Get("/management/host/email");
                        if (hostAddress!="")
                        {
                            HostAddressEmailCache.Add(email, hostAddress);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                if (String.IsNullOrEmpty(hostAddress))
                {
                    hostAddress = Consts.CentralHostAddress;
                }
            }
            return hostAddress;
        }
        /// <summary>
        /// A non-empty client GUID takes priority; the email is used only when the GUID is null or
        /// empty, and with neither the central host address is returned without a request.
        /// </summary>
        public string GetHostAddress(string ClientGuid, string Email)
        {
            if (ClientGuid!=null && ClientGuid != "")
            {
                return GetHostAddressFromClientGuid(ClientGuid);
            }
            else if (Email != null && Email != "")
            {
                return GetHostAddressFromEmail(Email);
            }
            return Consts.CentralHostAddress;
        }
        /// <summary>
        /// Blocking GET. While disconnected, each call only increments connection_skip_count until
        /// it exceeds 200; from then on each disconnected call runs CheckConnection, which throws
        /// "Not connected" out of this method if the probe fails or is not due yet. A failed
        /// attempt is recorded and, with use_connection_skip, marks the client disconnected, yet
        /// the remaining TryCount attempts still run. Every failure ends in an empty string.
        /// </summary>
        public string Get(string address, NameValueCollection? options=null)
        {
            if (!connected)
            {
                connection_skip_count++;
                if (connection_skip_count > 200)
                {
                    CheckConnection();
                }
            }

            if (connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        // Example: "/x?MachineName=PC1&Version=6.0&a=b". With an empty nvc the
                        // address still ends in "?".
                        // The options are copied into a collection whose ToString gives the URL-encoded form.
                        var query = HttpUtility.ParseQueryString(String.Empty);
                        // The options are kept in a separate collection and joined after nvc, so a
                        // key present in both appears twice in the query.
                        if (options != null) query.Add(options);
                        var s = address + "?" + this.nvc.ToString() + (options!=null ? "&" + query.ToString() : "");
                        LogMessage("GET -> " + s, BasicLogger.LogLevels.Debug);
                        var response = this.GetAsync(s);
                        // Wait blocks the calling thread; a transport error or timeout surfaces as
                        // an AggregateException, which the catch block records like any other
                        // failure.
                        response.Wait();
                        // A non-success status becomes an exception whose message is the status
                        // name, a colon and the reason phrase, for example "NotFound:Not Found".
                        if (!response.Result.IsSuccessStatusCode)
                        {
                            var code = response.Result.StatusCode;
                            throw new System.Exception(code + ":" + response.Result.ReasonPhrase);
                        }
                        var task = response.Result.Content.ReadAsStringAsync();
                        task.Wait();
                        SetSuccess();
                        LogMessage("RESULT -> " + task.Result,BasicLogger.LogLevels.Trace);
                        return task.Result;
                    }
                    catch (System.Exception e)
                    {
                        // Only with use_connection_skip does a failure mark the client
                        // disconnected; otherwise connected stays true and every call keeps trying
                        // the server.
                        if (use_connection_skip)
                        {
                            connected = false;
                            connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Get[" + address + ")");
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Awaits _Get; it takes no options, so only nvc forms the query.
        /// </summary>
        public async Task<String> AsyncGet(string address)
        {
            return await _Get(address);
        }

        /// <summary>
        /// Task-based counterpart of Get with the same skip, retry and failure handling, except
        /// that exceptions arrive unwrapped through await and no extra options are accepted.
        /// </summary>
        public async Task<String> _Get(string address)
        {

            if (!connected)
            {
                connection_skip_count++;
                if (connection_skip_count > 200)
                {
                    CheckConnection();
                }
            }

            if (connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        var s = address + "?" + nvc.ToString();
                        LogMessage("GET -> " + s, BasicLogger.LogLevels.Debug);
                        var response = await this.GetAsync(s);
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new System.Exception(response.StatusCode.ToString() + ":" + response.ReasonPhrase);
                        }
                        var result = await response.Content.ReadAsStringAsync();
                        SetSuccess();
                        LogMessage("RESULT -> " + result,BasicLogger.LogLevels.Trace);
                        return result;
                    }
                    catch (System.Exception e)
                    {
                        if (use_connection_skip)
                        {
                            connected = false;
                            connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Get[" + address + ")");
                    }
                }

            }
            return "";
        }

        /// <summary>
        /// Blocking POST with the skip, retry and failure handling of Get; the same content object
        /// is passed to every attempt.
        /// </summary>
        public String Post(string address, HttpContent content)
        {
            if (!connected)
            {
                connection_skip_count++;
                if (connection_skip_count > 200)
                {
                    CheckConnection();
                }
            }

            if (connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        var s = address + "?" + this.nvc.ToString();
                        LogMessage("POST -> " + s, BasicLogger.LogLevels.Debug);
                        var response = this.PostAsync(s, content);
                        response.Wait();
                        if (!response.Result.IsSuccessStatusCode)
                        {
                            var code = response.Result.StatusCode;
                            throw new System.Exception(code + ":" + response.Result.ReasonPhrase);
                        }
                        var task = response.Result.Content.ReadAsStringAsync();
                        task.Wait();
                        SetSuccess();
                        LogMessage("RESULT -> " + task.Result, BasicLogger.LogLevels.Trace);
                        return task.Result;
                    }
                    catch (System.Exception e)
                    {
                        if (use_connection_skip)
                        {
                            connected = false;
                            connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Post[" + address + ")");
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Awaited counterpart of Post with the same skip, retry and failure handling.
        /// </summary>
        public async Task<String> _Post(string address, HttpContent content)
        {
            if (!connected)
            {
                connection_skip_count++;
                if (connection_skip_count > 200)
                {
                    CheckConnection();
                }
            }

            if (connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        var s = address + "?" + nvc.ToString();
                        LogMessage("POST -> " + s, BasicLogger.LogLevels.Debug);
                        var response = await this.PostAsync(s, content);
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new System.Exception(response.StatusCode.ToString() + ":" + response.ReasonPhrase);
                        }
                        var result = await response.Content.ReadAsStringAsync();
                        SetSuccess();
                        LogMessage("RESULT -> " + result, BasicLogger.LogLevels.Trace);
                        return result;
                    }
                    catch (System.Exception e)
                    {
                        if (use_connection_skip)
                        {
                            connected = false;
                            connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Post[" + address + ")");
                    }
                }

            }
            return "";
        }

        /// <summary>
        /// Blocking PUT, identical in flow to Post apart from the HTTP method and the location text
        /// recorded on failure.
        /// </summary>
        public String Put(string address, HttpContent content)
        {
            if (!connected)
            {
                connection_skip_count++;
                if (connection_skip_count > 200)
                {
                    CheckConnection();
                }
            }

            if (connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        var s = address + "?" + this.nvc.ToString();
                        LogMessage("PUT -> " + s, BasicLogger.LogLevels.Debug);
                        var response = this.PutAsync(s, content);
                        response.Wait();
                        if (!response.Result.IsSuccessStatusCode)
                        {
                            var code = response.Result.StatusCode;
                            throw new System.Exception(code + ":" + response.Result.ReasonPhrase);
                        }
                        var task = response.Result.Content.ReadAsStringAsync();
                        task.Wait();
                        SetSuccess();
                        LogMessage("RESULT -> " + task.Result, BasicLogger.LogLevels.Trace);
                        return task.Result;
                    }
                    catch (System.Exception e)
                    {
                        if (use_connection_skip)
                        {
                            connected = false;
                            connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Put[" + address + ")");
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Awaited counterpart of Put with the same skip, retry and failure handling.
        /// </summary>
        public async Task<String> _Put(string address, HttpContent content)
        {
            if (!connected)
            {
                connection_skip_count++;
                if (connection_skip_count > 200)
                {
                    CheckConnection();
                }
            }

            if (connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        var s = address + "?" + nvc.ToString();
                        LogMessage("PUT -> " + s, BasicLogger.LogLevels.Debug);
                        var response = await this.PutAsync(s, content);
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new System.Exception(response.StatusCode.ToString() + ":" + response.ReasonPhrase);
                        }
                        var result = await response.Content.ReadAsStringAsync();
                        SetSuccess();
                        LogMessage("RESULT -> " + result, BasicLogger.LogLevels.Trace);
                        return result;
                    }
                    catch (System.Exception e)
                    {
                        if (use_connection_skip)
                        {
                            connected = false;
                            connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Put[" + address + ")");
                    }
                }

            }
            return "";
        }

        /// <summary>
        /// Blocking DELETE without a body, with the same skip, retry and empty-string result on
        /// failure.
        /// </summary>
        public String Delete(string address)
        {
            if (!connected)
            {
                connection_skip_count++;
                if (connection_skip_count > 200)
                {
                    CheckConnection();
                }
            }

            if (connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        var s = address + "?" + this.nvc.ToString();
                        LogMessage("DELETE -> " + s, BasicLogger.LogLevels.Debug);
                        var response = this.DeleteAsync(s);
                        response.Wait();
                        if (!response.Result.IsSuccessStatusCode)
                        {
                            var code = response.Result.StatusCode;
                            throw new System.Exception(code + ":" + response.Result.ReasonPhrase);
                        }
                        var task = response.Result.Content.ReadAsStringAsync();
                        task.Wait();
                        SetSuccess();
                        LogMessage("RESULT -> " + task.Result, BasicLogger.LogLevels.Trace);
                        return task.Result;
                    }
                    catch (System.Exception e)
                    {
                        if (use_connection_skip)
                        {
                            connected = false;
                            connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Delete[" + address + ")");
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Awaited counterpart of Delete with the same skip, retry and failure handling.
        /// </summary>
        public async Task<String> _Delete(string address)
        {
            if (!connected)
            {
                connection_skip_count++;
                if (connection_skip_count > 200)
                {
                    CheckConnection();
                }
            }

            if (connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        var s = address + "?" + nvc.ToString();
                        LogMessage("DELETE -> " + s, BasicLogger.LogLevels.Debug);
                        var response = await this.DeleteAsync(s);
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new System.Exception(response.StatusCode.ToString() + ":" + response.ReasonPhrase);
                        }
                        var result = await response.Content.ReadAsStringAsync();
                        SetSuccess();
                        LogMessage("RESULT -> " + result, BasicLogger.LogLevels.Trace);
                        return result;
                    }
                    catch (System.Exception e)
                    {
                        if (use_connection_skip)
                        {
                            connected = false;
                            connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Delete[" + address + ")");
                    }
                }

            }
            return "";
        }

        /// <summary>
        /// Sends one request with any method, defaulting to GET, and throws on any failure instead
        /// of recording it; SendConnected adds the skip and retry handling. Extra headers go on the
        /// request headers, which reject content headers such as Content-Type; those belong on the
        /// content. Disposing the request at the end of the using block also disposes the content
        /// passed in.
        /// </summary>
        public string SendTry(string address, HttpContent? content,Dictionary<string,string> additionalHeaders = null, HttpMethod method = null)
        {
            var s = address + "?" + this.nvc.ToString();
            using (var request = new HttpRequestMessage(method ?? HttpMethod.Get,s))
            {
                if (additionalHeaders != null && additionalHeaders.Count > 0)
                {
                    foreach (var header in additionalHeaders)
                    {
                        request.Headers.Add(header.Key, header.Value);
                    }
                }
                if (content!=null)
                {
                    request.Content = content;
                }
                // With no method given the log shows an empty method name, although GET is sent.
                LogMessage("SEND (" + method + ") -> " + s, BasicLogger.LogLevels.Debug);
                var rTask = this.SendAsync(request);
                rTask.Wait();
                var response = rTask.Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new System.Exception(response.StatusCode.ToString() + ":" + response.ReasonPhrase);
                }
                var result = response.Content.ReadAsStringAsync();
                result.Wait();
                this.SetSuccess();
                LogMessage("RESULT -> " + result.Result, BasicLogger.LogLevels.Trace);
                return result.Result;
            }

        }

        /// <summary>
        /// Wraps SendTry with the retry and failure handling of Get, but after more than 200
        /// skipped calls it sets connected back to true and tries the request, without a probe and
        /// without throwing "Not connected".
        /// </summary>
        public string SendConnected(string address, HttpContent? content,Dictionary<string,string> additionalHeaders = null,HttpMethod method =null)
        {
            if (!connected)
            {
                connection_skip_count++;
                if (connection_skip_count > 200)
                {
                    connected = true;
                }
            }

            if (connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        return this.SendTry(address, content, additionalHeaders, method);
                    }
                    catch (System.Exception e)
                    {
                        if (use_connection_skip)
                        {
                            connected = false;
                            connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Send[" + address + ")");
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Reads all three fields under one lock so the returned exception, time and location
        /// belong together; with nothing stored they are null, DateTime.MinValue and an empty
        /// string.
        /// </summary>
        public void GetLastException(out Exception? e, out DateTime datetime, out string location)
        {
            lock (_LastExceptionLock)
            {
                e = _LastException;
                datetime = _LastExceptionDateTime;
                location = _LastExceptionLocation;
            }
        }
        /// <summary>
        /// Same flow as Get but returns the raw body bytes, and null instead of an empty string
        /// when disconnected or after every attempt failed.
        /// </summary>
        public byte[]? GetBytes(string address, bool log = true)
        {
            if (!connected)
            {
                connection_skip_count++;
                if (connection_skip_count > 200)
                {
                    CheckConnection();
                }
            }

            if (connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        var s = address + "?" + nvc.ToString();
                        LogMessage("GET -> " + s, BasicLogger.LogLevels.Debug);
                        var response = this.GetAsync(s);
                        response.Wait();
                        if (!response.Result.IsSuccessStatusCode)
                        {
                            var code = response.Result.StatusCode;
                            throw new System.Exception(code + ":" + response.Result.ReasonPhrase);
                        }
                        var task = response.Result.Content.ReadAsByteArrayAsync();
                        task.Wait();
                        SetSuccess();
                        // An array's ToString gives its type name, so the trace entry does not
                        // show the bytes.
                        LogMessage("RESULT -> " + task.Result?.ToString(),BasicLogger.LogLevels.Trace);
                        return task.Result;
                    }
                    catch (System.Exception e)
                    {
                        if (use_connection_skip)
                        {
                            connected = false;
                            connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Get[" + address + ")");
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns Default for a null or empty string, for a null deserialization result, and when
        /// deserialization throws; in that last case the whole input text becomes part of the
        /// recorded location and the logged message.
        /// </summary>
        public T? Deserialize<T>(string s, T Default)
        {
            try
            {
                if (s != null && s != "")
                {
                    var result = JSON.Deserialize<T>(s);
                    return (result != null ? result : Default);
                }
            }
            catch (System.Exception e)
            {
                this.SetLastException(e, "Deserialize(" + s + ")");
            }
            return Default;
        }

        /// <summary>
        /// Static, so one function receives log messages from every client; while it is null,
        /// messages go to the console prefixed with their level.
        /// </summary>
        public static Action<string, BasicLogger.LogLevels> LoggingFunction = null;
        public void LogMessage(string msg, BasicLogger.LogLevels level = BasicLogger.LogLevels.Unspecified)
        {
            if (LoggingFunction==null)
            {
                System.Console.WriteLine($"Log ({level}): {msg}");
                return;
            }
            LoggingFunction(msg,  level);
        }
    }
}
