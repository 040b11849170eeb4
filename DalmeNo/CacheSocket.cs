/*
 * Runs an HTTP response cache for a proxy through one static instance that SetConfiguration
 * creates. For each request, RetrieveResource decides whether to serve a stored response, send a
 * conditional request to the origin, or let the request pass through untouched. Response bytes
 * arrive per dialog id through ProcessCacheData, ProcessRequestedData or ProcessSocketClose and
 * are collected in a ResourceCreator held in _workingBench until the response is complete. A
 * complete response is then stored, used to revalidate an entry, or replaced by a stored copy.
 * _workingBench is the state these calls share and is locked while creators are added or removed.
 * GetInstance returns null until SetConfiguration has run and again after CloseSocket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.Win32;
using System.IO;

namespace DalmeNo
{
    /// <summary>
    /// Singleton object used by clients that wish to use the cache
    /// </summary>
    public sealed class CacheSocket
    {
        /// <summary>
        /// Replaced as a whole on every SetConfiguration call, so holding on to an earlier options
        /// object does not follow later changes.
        /// </summary>
        public CacheOptions Options => _options;
        /// <summary>
        /// Reports the store's item count only in read-only mode; a writable cache returns 0
        /// without asking the store, and CacheSize, GetAllResourcesKeys and GetDetailedResource
        /// follow the same read-only rule.
        /// </summary>
        public int ResourceCount
        {
            get
            {
                if (!_options.ReadOnly)
                    return 0;

                // The count is taken from StoreManager at the moment of the call, so it can change
                // between two reads while dialogs are still adding entries.
                return _store.GetItemsCount();
            }
        }
        public long CacheSize
        {
            get
            {
                if (!_options.ReadOnly)
                    return 0;

                return _store.GetTotalSize();
            }
        }

        /// <summary>
        /// Created by the first SetConfiguration and set back to null by CloseSocket, so a later
        /// SetConfiguration builds a fresh instance with a new StoreManager and an empty bench.
        /// </summary>
        private static CacheSocket _instance;
        //singleton pattern
        #region External methods

        /// <summary>
        /// Stop the cache instance.
        /// </summary>
        public static void CloseSocket()
        {
            // Terminate closes the store, ends every creator still on the bench and shuts the
            // logger down; clearing the field afterwards makes GetInstance return null and a
            // second call do nothing.
            if (_instance != null)
            {
                _instance.Terminate();
                _instance = null;
            }
        }

        /// <summary>
        /// Does nothing before SetConfiguration or after CloseSocket; otherwise it empties the
        /// store while dialogs already on the bench keep collecting data.
        /// </summary>
        public static void ClearCache()
        {
            if (_instance != null)
                _instance._store.ClearResources();
        }

        //singleton pattern
        public static CacheSocket GetInstance()
        {
            // Callers must check for null, since the instance exists only between SetConfiguration
            // and CloseSocket.
            return _instance;
        }

        /// <summary>
        /// Applies a configuration and creates the singleton on first use. Logging settings come
        /// from the registry, the options are rebuilt from the arguments, the store folder is made
        /// to exist and the store is initialized. A repeated call keeps the same instance and
        /// StoreManager but swaps the options and runs Initialize again.
        /// </summary>
        public static void SetConfiguration(string cachePath, int maxStoreSize, bool read_only, List<string> cacheWhitelist)
        {
            string logDir = string.Empty;
            int logLevel = 0;

            RegistryKey landetroKey = null;
            // Any failure in this block leaves the values not yet read at their defaults: a
            // missing key, a missing value or a value of another type makes a cast throw. For
            // example, a present logdir with no debug value keeps logDir and leaves logLevel at 0,
            // so logging stays off.
            try
            {
                landetroKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\LANDETRO\\WebMonitor");
                if (landetroKey == null)
                    throw new System.ComponentModel.Win32Exception();

                logDir = (string)landetroKey.GetValue("logdir");
                logLevel = (int)landetroKey.GetValue("debug");
            }
            catch (Exception)
            {
                //branch not exists then don't use logging
            }
            finally
            {
                // The finally block closes the key on both the success path and the failure path.
                if (landetroKey != null)
                    landetroKey.Close();
            }

            if (string.IsNullOrEmpty(logDir))
                logDir = @"C:\";

            // A debug value of 1 selects Debug logging and 2 or more selects Verbose; 0 or a
            // negative value never initializes the logger, though the Info call below is still
            // made.
            if (logLevel > 0)
                Log.InitializeLogger(logDir, logLevel > 1 ? LogLevel.Verbose : LogLevel.Debug);
            Log.Info(FUNCTIONAL_AREA, "LOGGING STARTED");

            // Only the first call constructs the instance; later calls reuse it and its
            // StoreManager.
            if (_instance == null)
                _instance = new CacheSocket();

            // A fresh CacheOptions on each call means settings from an earlier call, including
            // StorePath when cachePath is empty, fall back to the CacheOptions defaults.
            _instance._options = new CacheOptions();
            _instance._options.MaxStoreSize = maxStoreSize;
            _instance._options.ReadOnly = read_only;
            // Whitelist entries are handed to MessageInspector to be turned into regular
            // expressions, and a null list becomes an empty one, so Whitelist is never left null
            // by this method.
            if (cacheWhitelist != null)
                _instance._options.Whitelist = MessageInspector.TransformListInRegexes(cacheWhitelist);
            else
                _instance._options.Whitelist = new List<string>();

            // Trailing backslashes are stripped one at a time, so a path ending in two backslashes
            // loses both. A null or empty path keeps the default StorePath from the new
            // CacheOptions.
            if (!string.IsNullOrEmpty(cachePath))
            {
                while (cachePath.EndsWith("\\"))
                {
                    cachePath = cachePath.Remove(cachePath.Length - 1);
                }
                _instance._options.StorePath = cachePath;
            }

            // The directory is created before Initialize runs, so the store finds its folder on a
            // first start.
            if (!Directory.Exists(_instance._options.StorePath))
                Directory.CreateDirectory(_instance._options.StorePath);

            _instance._store.Initialize();

            // Logs the trimmed path, or the value passed in when it was null or empty.
            Log.InfoFormat(FUNCTIONAL_AREA, "Cache path: {0}", cachePath);
            Log.InfoFormat(FUNCTIONAL_AREA, "Store max size: {0} Kb", maxStoreSize);
        }
        /// <summary>
        /// Writable-cache overload that passes read-only as false.
        /// </summary>
        public static void SetConfiguration(string cachePath, int maxStoreSize, List<string> cacheWhitelist)
        {
            SetConfiguration(cachePath, maxStoreSize, false, cacheWhitelist);
        }

        #endregion

        /// <summary>
        /// Reached only through SetConfiguration, which fills _options right after construction;
        /// the bench starts empty.
        /// </summary>
        private CacheSocket()
        {
            _store = new StoreManager();
            _workingBench = new Dictionary<int, ResourceCreator>();
        }

        #region public methods
        /// <summary>
        /// Retrieve the resource from the cache.
        /// </summary>
        /// <param name="resourceKey">The requested resource Key (Protocol://IP:port/Resource-path)</param>
        /// <param name="requestOptions">Bundle with the message properties and best resource for send</param>
        /// <returns>The cached resource</returns>
        public RetrieveResult RetrieveResource(string resourceKey, RequestCachability requestOptions, out ResponseTransmittor dataTransmittor)
        {
            // Returns how the caller should answer: ResponseFromCache sends dataTransmittor to the
            // client, RequestForServer sends dataTransmittor to the origin, and ResourceNotFound
            // sends the original request to the server. dataTransmittor starts as null, so any
            // path that returns before assigning it leaves nothing to send.
            dataTransmittor = null;

            #region fiving request timestamp
            Log.InfoFormat(FUNCTIONAL_AREA, "Resource retrieval attempt. {0}", resourceKey);
            #endregion

            #region no caching OR whitelisted request
            // A request marked not storable, or one matched by the whitelist, never touches the
            // store.
            if (!requestOptions.AllowStore || requestOptions.IsWhitelisted)
            {
                Log.InfoFormat(FUNCTIONAL_AREA, "Resource is not cacheble. Request is directed to the server.");
                return RetrieveResult.ResourceNotFound;
            }
            #endregion

            #region Process Pragma request header
            if (requestOptions.CacheHeaders.ContainsKey(PRAGMA_HEADER) && requestOptions.CacheHeaders[PRAGMA_HEADER].Equals(PRAGMA_NO_CACHE))
            {
                Log.InfoFormat(FUNCTIONAL_AREA, "Cannot serve this resource from cache (Pragma: no-cache with the request). {0}", resourceKey);
                return RetrieveResult.ResourceNotFound;
            }
            #endregion

            // Buffers for the synthetic responses below; every path that builds one fills the
            // data, the length and the body offset together.
            byte[] dataBytes = null;
            int dataLength = 0;
            int bodyOffset = 0;
            try
            {
                // The lookup uses the request headers as well as the key. A null result means
                // there is no usable entry for this key and these headers.
                EntityBase resource = _store.RetrieveResource(resourceKey, requestOptions.CacheHeaders);
                if (resource == null)
                {
                    // With only-if-cached the client refuses a trip to the origin. A miss is
                    // therefore answered locally with a 504 built from text and reported as
                    // ResponseFromCache, so the caller sends it instead of contacting the server.
                    if (requestOptions.CacheHeaders.ContainsKey(CACHE_CONTROL_HEADER) && requestOptions.CacheHeaders[CACHE_CONTROL_HEADER].ToLower().Contains("only-if-cached"))
                    {
                        string implicitResponse = string.Format("HTTP/1.1 504 Gateway timeout\r\n" +
                                                                "Timestamp: {0}\r\n" +
                                                                "Connection: close\r\n" +
                                                                "Pragma: no-cache\r\n\r\n",
                                                                MessageInspector.HttpDateToString(DateTime.Now));
                        MessageInspector.BuildResponseFromString(implicitResponse, out dataBytes, out dataLength, out bodyOffset);
                        dataTransmittor = new ResponseTransmittor(dataBytes, dataLength);

                        Log.Debug(FUNCTIONAL_AREA, "only-if-cached requested and resource not found => 504");
                        return RetrieveResult.ResponseFromCache;
                    }

                    Log.Info(FUNCTIONAL_AREA, "Resource not found");
                    return RetrieveResult.ResourceNotFound;
                }

                #region forcing validation if needed
                // Forced validation marks the stored entry stale and sends the request to the
                // server without serving the copy.
                if (requestOptions.ForceValidation)
                {
                    resource.IsSetStale = true;
                    Log.Debug(FUNCTIONAL_AREA, "Forced validation.");
                    return RetrieveResult.ResourceNotFound;
                }
                #endregion

                // Age and freshness feed both TryProcessRequestConstraints and the staleness test
                // below.
                int age = MessageInspector.CalculateResourceAge(resource, requestOptions.RequestTime);
                int freshness = MessageInspector.CalculateFreshness(resource);

                #region reqest specifications check and handling
                // When the request has a Cache-Control header, the helper settles the result in
                // every case except no-store. The staleness test, the conditional check, the Age
                // update and the HEAD handling below therefore run only for requests with no
                // Cache-Control header or with no-store.
                if (TryProcessRequestConstraints(resource, requestOptions, age, freshness, out RetrieveResult conditionalProcessResult, ref dataTransmittor))
                    return conditionalProcessResult;
                #endregion

                // Stale means older than the freshness lifetime or having none: age 400 with
                // freshness 300 is stale, and freshness 0 is stale even at age 0. A stale HEAD is
                // passed to the server, and any other method gets a conditional request built from
                // the stored validators.
                if (age > freshness || freshness == 0)
                {
                    if (requestOptions.Method.Equals(METHOD_HEAD))
                        return RetrieveResult.ResourceNotFound;

                    bool conditionalRequestBuilt = MessageInspector.BuildConditionalRequest(resource, requestOptions.CacheHeaders, ref dataBytes, ref dataLength);

                    // If no conditional request can be built, the stale copy is not served and the
                    // request goes to the server unchanged.
                    if (conditionalRequestBuilt)
                    {
                        Log.Debug(FUNCTIONAL_AREA, "Entry is staled. Send conditional request for validation");
                        dataTransmittor = new ResponseTransmittor(dataBytes, dataLength);
                        return RetrieveResult.RequestForServer;
                    }

                    Log.DebugFormat(FUNCTIONAL_AREA, "The entry is staled, but a conditional request could not be made. {0}", resourceKey);
                    return RetrieveResult.ResourceNotFound;
                }

                // Content-Length is filled in from the stored size when the entry lacks one,
                // before any response is built from these headers; Create304Response removes it
                // again for 304 answers.
                if (!resource.Headers.ContainsKey(CONTENT_LENGTH_HEADER))
                    resource.Headers.Add(CONTENT_LENGTH_HEADER, resource.Size.ToString());

                // Access is recorded once the entry has passed the freshness checks and before any
                // response is built from it.
                resource.UpdateAccess();

                #region conditional request processing
                // A GET whose If-None-Match or If-Modified-Since passes AreHeadersMatching gets a
                // 304 built from the stored headers instead of the body.
                if (DoConditionalCheck(requestOptions, ref dataBytes, ref dataLength, ref bodyOffset, resource))
                {
                    Log.Debug(FUNCTIONAL_AREA, "Serve response to conditional request");
                    dataTransmittor = new ResponseTransmittor(dataBytes, dataLength);
                    return RetrieveResult.ResponseFromCache;
                }
                #endregion

                #region set Age header
                // Age is rewritten on the entry's header dictionary each time it is served, so the
                // value reflects this request's age.
                if (resource.Headers.ContainsKey(AGE_HEADER))
                {
                    resource.Headers[AGE_HEADER] = age.ToString();
                }
                else
                {
                    resource.Headers.Add(AGE_HEADER, age.ToString());
                }
                #endregion

                // HEAD gets a 200 status line with the stored headers and no body. The method is
                // upper-cased before the comparison, so a lower-case head also matches here.
                if (requestOptions.Method.ToUpper().Equals(METHOD_HEAD))
                {
                    string implicitResponse = string.Format("{0} 200 OK\r\n{1}\r\n", HTTP11, MessageInspector.AssembleHeaders(resource.Headers));
                    MessageInspector.BuildResponseFromString(implicitResponse, out dataBytes, out dataLength, out bodyOffset);

                    Log.Debug(FUNCTIONAL_AREA, "Serve response for HEAD request");
                    dataTransmittor = new ResponseTransmittor(dataBytes, dataLength);
                    return RetrieveResult.ResponseFromCache;
                }


                // A full response is built from the entry itself, not from a byte array as the
                // synthetic responses are.
                dataTransmittor = new ResponseTransmittor(resource);
                Log.Info(FUNCTIONAL_AREA, "Resource retrieved.");

                return RetrieveResult.ResponseFromCache;

            }
            catch (Exception e)
            {
                // Any exception, from the store or from building a response, is logged at debug
                // level and the request is treated as a miss.
                Log.DebugFormat(FUNCTIONAL_AREA, "Error while retrieving resource: {0}. Resource key: {2}\r\n{1}", e.Message, e.StackTrace, resourceKey);

            }

            return RetrieveResult.ResourceNotFound;
        }
        /// <summary>
        /// Called when the proxy no longer needs the data. Clears all internal data structures
        /// </summary>
        public void EndProcess(int dialogId)
        {
            // The unlocked ContainsKey is a quick test, and it is repeated under the lock because
            // another thread may remove the entry in between. Unknown ids are ignored. The creator
            // is terminated and removed while the lock is held.
            if (_workingBench.ContainsKey(dialogId))
            {
                lock (_workingBench)
                {
                    if (!_workingBench.ContainsKey(dialogId))
                        return;
                    Log.InfoFormat(FUNCTIONAL_AREA, "{0} Process ended.", dialogId);

                    ResourceCreator creator = _workingBench[dialogId];
                    creator.Terminate();
                    _workingBench.Remove(dialogId);
                }
            }
        }
        /// <summary>
        /// Feeds one chunk of an origin response for an ordinary request into the dialog's creator.
        /// The result is null except in one case: the response completes with a status from 502 to
        /// 504 and a usable stored copy exists, and then that copy comes back carrying a 111
        /// warning. Read-only caches and non-storable requests skip processing entirely, and errors
        /// are logged and yield null.
        /// </summary>
        public ResponseTransmittor ProcessCacheData(int dialogId, string key, RequestCachability requestOptions, byte[] dataPayload, int dataLength)
        {
            ResponseTransmittor transmittor = null;

            Log.InfoFormat(FUNCTIONAL_AREA, "Process cache data started. resource: {0}. Data size {1}", key, dataLength);

            if (_options.ReadOnly)
            {
                Log.Info(FUNCTIONAL_AREA, "Cache is read-only. Modifications are not allowed.");
                return null;
            }

            if (!requestOptions.AllowStore)
            {
                Log.Debug(FUNCTIONAL_AREA, "No process needed. Direct response");
                return null;
            }

            try
            {
                bool dataSufficient;
                // isValidationData is false here, so a complete 200 response is added to the store
                // or replaces the entry found; a 304 still goes through ProcessValidationResponse.
                transmittor = ProcessData(dialogId, key, dataPayload, dataLength, requestOptions, out dataSufficient, false);
                Log.InfoFormat(FUNCTIONAL_AREA, "{1}\t Process done. {0}", key, dialogId);
            }
            catch (Exception e)
            {
                Log.DebugFormat(FUNCTIONAL_AREA, "{2} Error while processing data: {0}. For key: {3}\r\n{1}", e.Message, e.StackTrace, dialogId, key);
                return null;
            }

            return transmittor;
        }
        /// <summary>
        /// Handles response data for a request the cache itself sent, such as a conditional request
        /// built in RetrieveResource. The out values tell the caller whether to pass the origin's
        /// bytes to the client, what to send instead, and whether the dialog has finished. The
        /// forwarding decision is made once, in the call where the creator's headers become
        /// complete.
        /// </summary>
        public void ProcessRequestedData(int dialogId, string key, byte[] dataPayload, int dataLength, RequestCachability reqOptions, out bool forwardData, out ResponseTransmittor response, out bool allDataProcessed)
        {
            forwardData = false;
            response = null;
            allDataProcessed = false;

            Log.InfoFormat(FUNCTIONAL_AREA, "{1}\t Process data requested by the cache for {2}. Size {0}", dataLength, dialogId, key);

            if (_options.ReadOnly)
            {
                Log.Info(FUNCTIONAL_AREA, "Cache is read-only. Modifications are not allowed.");
                return;
            }

            ResourceCreator creator = null;
            bool isNewData304 = false;
            // Within this method the lock covers creating the creator, appending the chunk and
            // removing a finished creator, so chunks arriving here for one dialog are appended one
            // at a time.
            lock (_workingBench)
            {
                if (!_workingBench.ContainsKey(dialogId))
                {
                    ResourceCreator newCreator = new ResourceCreator(key);
                    _workingBench.Add(dialogId, newCreator);
                }
                creator = _workingBench[dialogId];
                // Read before AddData, so the header decision below runs only in the call where
                // the headers first become complete, not for every later body chunk.
                bool headersWereComplete = creator.HeadersComplete;

                // A chunk whose key differs from the key the creator was made for is not appended;
                // the creator keeps collecting for its first key.
                if (creator.Key.Equals(key))
                {

                    creator.AddData(dataPayload, dataLength);
                }

                if (creator.HeadersComplete && !headersWereComplete)
                {
                    // For an unconditional request, a 304 from the origin means the stored copy
                    // still holds, so isNewData304 later swaps in the stored entry; any other
                    // status, for example 200, is forwarded to the client as it arrives.
                    int status = MessageInspector.GetHttp11ResponseStatus(creator.FirstLine);
                    bool isReqConditional = MessageInspector.IsConditionalRequest(reqOptions.CacheHeaders);
                    if (!isReqConditional)
                    {
                        if (status == TRANSMISSION_NOT_CHANGED)
                        {
                            isNewData304 = true;
                        }
                        else
                        {
                            forwardData = true;
                        }
                    }
                    else
                    {
                        // For a client that sent its own validators: when IsMatching accepts them
                        // against the new headers and the origin answered 200 or 304, the client
                        // gets a synthetic 304 made from the origin's headers. Otherwise a 304
                        // falls back to the stored copy and any other status is forwarded.
                        bool headersMatch = IsMatching(reqOptions, creator.Headers);
                        if (headersMatch && (status == TRANSMISSION_OK || status == TRANSMISSION_NOT_CHANGED))
                        {
                            string impl304 = Create304Response(creator.Headers);
                            byte[] impl304Bytes = Encoding.ASCII.GetBytes(impl304);
                            response = new ResponseTransmittor(impl304Bytes, impl304Bytes.Length);
                        }
                        else if (status == TRANSMISSION_NOT_CHANGED)
                        {
                            isNewData304 = true;
                        }
                        else
                        {
                            forwardData = true;
                        }
                    }
                }

                // A finished creator leaves the bench inside the lock, and the rest of its
                // handling happens after the lock is released.
                if (creator.DataCompleted)
                {
                    _workingBench.Remove(dialogId);
                }

            }
            if (creator != null && creator.DataCompleted)
            {

                // With isValidationData true, a 200 or 304 refreshes the stored entry through
                // ProcessValidationResponse and yields null, unless the request or response
                // forbids storing. A non-null result comes only from a 502 to 504 with a stored
                // copy, and it overrides both the forwarding flag and the 304 fallback.
                ResponseTransmittor safeCacheResponse = ProcessDataFromCreator(dialogId, key, reqOptions, true, creator, false);
                if (safeCacheResponse != null)
                {
                    forwardData = false;
                    isNewData304 = false;
                    response = safeCacheResponse;
                }
                // The creator is already off the bench, so terminating it here cannot race with
                // another lookup of the same dialog id in this class.
                creator.Terminate();
                allDataProcessed = true;
            }

            // Serves the stored entry for a 304, closing and replacing any earlier response. If
            // the lookup finds nothing, the caller keeps whatever response and forward flag were
            // set above.
            if (isNewData304)
            {
                EntityBase resource = _store.RetrieveResource(key, reqOptions.CacheHeaders);
                if (resource != null)
                {
                    if (response != null)
                    {
                        response.Close();
                        response = null;
                    }
                    response = new ResponseTransmittor(resource);
                }
            }
        }

        /// <summary>
        /// Finishes a dialog whose creator is still on the bench, which means it was never seen
        /// complete. The creator is removed and its data processed with isSocketClosed set, so the
        /// entry is built through ProcesSocketClose instead of BuildInfo. The returned transmittor
        /// is discarded, so this call can change the store but sends nothing.
        /// </summary>
        public void ProcessSocketClose(int dialogID, string key, RequestCachability reqOptions, bool isDataRequestedByCache)
        {
            if (_workingBench.ContainsKey(dialogID))
            {
                lock (_workingBench)
                {
                    if (_workingBench.ContainsKey(dialogID))
                    {
                        Log.InfoFormat(FUNCTIONAL_AREA, "{0} Socket has signaled close for {1}", dialogID, key);

                        ResourceCreator creator = _workingBench[dialogID];
                        _workingBench.Remove(dialogID);

                        // ProcessDataFromCreator runs while _workingBench is locked, so other
                        // dialogs wait for any store update made here.
                        ProcessDataFromCreator(dialogID, key, reqOptions, isDataRequestedByCache, creator, true);

                        creator.Terminate();
                    }
                }
            }
        }

        /// <summary>
        /// Returns keys only in read-only mode; a writable cache returns null.
        /// </summary>
        public List<string> GetAllResourcesKeys()
        {
            if (!_options.ReadOnly)
                return null;

            return _store.GetAllResourceKeys();
        }
        /// <summary>
        /// Same read-only rule: the raw stored entry is returned only when the cache cannot be
        /// modified.
        /// </summary>
        public ResourceInfo GetDetailedResource(string key)
        {
            if (!_options.ReadOnly)
                return null;

            return _store.RetrieveRawResource(key);
        }

        #endregion public methods
        #region private methods
        /// <summary>
        /// Called from CloseSocket. It closes the store first, then terminates the creators still
        /// on the bench without taking the lock, and clears the bench. The logger is shut down last
        /// so the closing message is still written.
        /// </summary>
        private void Terminate()
        {
            _store.Terminate();
            foreach (var item in _workingBench.Values)
            {
                item.Terminate();
            }
            _workingBench.Clear();

            Log.Info(FUNCTIONAL_AREA, "Cache is closed.");
            Log.UninitializeLogger();
        }
        /// <summary>
        /// Applies the request's Cache-Control directives. Returns true when it has settled the
        /// outcome, with processResult and transmittor set. False means the caller continues its
        /// own checks.
        /// </summary>
        private bool TryProcessRequestConstraints(EntityBase resource, RequestCachability reqOptions, int age, int freshness, out RetrieveResult processResult, ref ResponseTransmittor transmittor)
        {
            // processResult starts as ResourceNotFound, which is the value a true return carries
            // when revalidation is needed but no conditional request can be built.
            processResult = RetrieveResult.ResourceNotFound;
            #region Processing no-cache request
            if (reqOptions.CacheHeaders.ContainsKey(CACHE_CONTROL_HEADER))
            {
                string cacheControl = reqOptions.CacheHeaders[CACHE_CONTROL_HEADER].ToLower();
                // no-cache is a substring test on the lower-cased value. When no conditional
                // request can be built, the method does not stop here but goes on to the no-store
                // and limit checks.
                if (cacheControl.Contains(CC_NO_CACHE))
                {
                    byte[] reqBytes = new byte[0];
                    int reqLen = 0;
                    if (MessageInspector.BuildConditionalRequest(resource, reqOptions.CacheHeaders, ref reqBytes, ref reqLen))
                    {
                        transmittor = new ResponseTransmittor(reqBytes, reqLen);
                        processResult = RetrieveResult.RequestForServer;
                        return true;
                    }
                }
                #endregion

                #region no-store processing
                // no-store hands control back to RetrieveResource, which then applies its own
                // staleness and conditional checks.
                if (cacheControl.Contains(CC_NO_STORE))
                {
                    return false;
                }
                #endregion

                #region max-age processing
                int maxAge;
                // The directive parameters are read from the lower-cased Cache-Control value by
                // MessageInspector.TryGetParamValue.
                if (!MessageInspector.TryGetParamValue(cacheControl, CC_MAX_AGE, out maxAge))
                    maxAge = int.MaxValue; //if not specified -> any age is ok
                #endregion

                #region max-stale processing
                int maxStale;
                // max-stale with no value accepts any staleness. When it is absent, the limit 0
                // reduces the second test below to age < freshness, so with non-negative ages a
                // copy whose freshness is 0 is never served here.
                if (!MessageInspector.TryGetParamValue(cacheControl, CC_MAX_STALE, out maxStale))
                    maxStale = cacheControl.Contains(CC_MAX_STALE) ? int.MaxValue : 0;// if tag present then any stale is accepted
                #endregion

                #region min-fresh processing
                int minFresh;
                if (!MessageInspector.TryGetParamValue(cacheControl, CC_MIN_FRESH, out minFresh))
                    minFresh = int.MinValue;//if not specified -> no restriction
                #endregion
                // All three limits must hold together. Example: age 100 and freshness 300 is
                // served with the defaults. It is revalidated with max-age=60 because 100 is not
                // below 60, and with min-fresh=250 because 100+250=350 is not below 300.
                // Default minFresh int.MinValue makes the last test always pass for non-negative
                // ages.
                if (age < maxAge && age - freshness < maxStale && age + minFresh < freshness)
                {
                    // The served copy carries its current age, written into the stored entry's
                    // header dictionary before the transmittor is built.
                    if (resource.Headers.ContainsKey(AGE_HEADER))
                    {
                        resource.Headers[AGE_HEADER] = age.ToString();
                    }
                    else
                    {
                        resource.Headers.Add(AGE_HEADER, age.ToString());
                    }
                    transmittor = new ResponseTransmittor(resource);
                    {
                        processResult = RetrieveResult.ResponseFromCache;
                        return true;
                    }

                }
                // Outside those limits the copy is not served: it is revalidated, or fetched when
                // no conditional request can be built.
                byte[] checkBytes = new byte[0];
                int checkLen = 0;
                if (MessageInspector.BuildConditionalRequest(resource, reqOptions.CacheHeaders, ref checkBytes, ref checkLen))
                {
                    transmittor = new ResponseTransmittor(checkBytes, checkLen);
                    processResult = RetrieveResult.RequestForServer;
                }
                // True even when no conditional request was built; the caller then returns
                // ResourceNotFound and sends the request unchanged rather than running its own
                // checks.
                return true;
            }
            // accounding to RFC 2616, sect 14.9.3 if there is a request with Pragma: no-cache 
            // then the client MUST revalidate the resource
            else if (reqOptions.CacheHeaders.ContainsKey(PRAGMA_HEADER))
            {
                bool hasNoCache = reqOptions.CacheHeaders[PRAGMA_HEADER].Equals(PRAGMA_NO_CACHE);
            }
            return false;
        }
        /// <summary>
        /// Builds a 304 into messageData, length and bodyOffset when IsMatching accepts the
        /// request's validators against the stored headers. Otherwise it leaves those values
        /// untouched and returns false.
        /// </summary>
        private static bool DoConditionalCheck(RequestCachability requestOptions, ref byte[] messageData, ref int length, ref int bodyOffset, EntityBase resource)
        {
            if (IsMatching(requestOptions, resource.Headers))
            {
                string implicitResponse = Create304Response(resource.Headers);
                MessageInspector.BuildResponseFromString(implicitResponse, out messageData, out length, out bodyOffset);
                return true;
            }
            return false;
        }
        private static string Create304Response(Dictionary<string, string> resHeaders)
        {
            // The copy ignores case, so Content-Length is found whatever its stored spelling, and
            // the source dictionary is left as it was. Example: stored Content-Length and ETag
            // headers give a 304 that keeps the ETag and drops the length.
            Dictionary<string, string> impl304ResHeaders = new Dictionary<string, string>(resHeaders, StringComparer.OrdinalIgnoreCase);
            if (impl304ResHeaders.ContainsKey(CONTENT_LENGTH_HEADER))
                impl304ResHeaders.Remove(CONTENT_LENGTH_HEADER);
            string implicitResponse = string.Format("{0} 304 Not Modified\r\n{1}\r\n",
                                                    HTTP11,
                                                    MessageInspector.AssembleHeaders(impl304ResHeaders));
            return implicitResponse;
        }

        /// <summary>
        /// Only a GET with at least one cache header qualifies. The method name is compared
        /// case-sensitively, so HEAD or a lower-case get never matches.
        /// </summary>
        private static bool IsMatching(RequestCachability reqOptions, Dictionary<string, string> respHeaders)
        {
            return reqOptions.Method.Equals(METHOD_GET) &&
                reqOptions.CacheHeaders != null &&
                reqOptions.CacheHeaders.Count > 0 &&
                AreHeadersMatching(reqOptions.CacheHeaders, respHeaders);
        }
        /// <summary>
        /// Pairs each response validator with its request counterpart: ETag with If-None-Match, and
        /// Last-Modified with If-Modified-Since. A pair counts only when both sides are present,
        /// and the result is true when any counted pair fails its MessageInspector test. With no
        /// complete pair, for example a response ETag but no If-None-Match and no Last-Modified,
        /// the result is false.
        /// </summary>
        private static bool AreHeadersMatching(Dictionary<string, string> reqHeaders, Dictionary<string, string> respHeaders)
        {
            bool hasETag = true;
            bool hasLastMod = true;
            string respETag = string.Empty;
            string respLastModified = string.Empty;
            if (respHeaders.ContainsKey(ETAG_HEADER))
            {
                respETag = respHeaders[ETAG_HEADER];
            }
            else
            {
                hasETag = false;
            }
            if (respHeaders.ContainsKey(LAST_MOD_HEADER))
            {
                respLastModified = respHeaders[LAST_MOD_HEADER];
            }
            else
            {
                hasLastMod = false;
            }

            string reqETag = string.Empty;
            string reqIfModSince = string.Empty;
            if (reqHeaders.ContainsKey(IF_NONE_MATCH_HEADER))
            {
                reqETag = reqHeaders[IF_NONE_MATCH_HEADER];
            }
            else
            {
                hasETag = false;
            }
            if (reqHeaders.ContainsKey(IF_MOD_SINCE_HEADER))
            {
                reqIfModSince = reqHeaders[IF_MOD_SINCE_HEADER];
            }
            else
            {
                hasLastMod = false;
            }

            if ((hasETag && !MessageInspector.IfNoneMatch(respETag, reqETag)) ||
                (hasLastMod && !MessageInspector.IfModifiedSince(respLastModified, reqIfModSince)))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// True only when both sets carry an ETag and a Last-Modified and each pair is equal as
        /// strings. Equal ETags with Last-Modified missing on either side give false, as do equal
        /// dates with no ETag. The result is passed to UpdateResource when a stored entry is
        /// replaced.
        /// </summary>
        private static bool AreResponseHeadersMatch(Dictionary<string, string> respHeaders1, Dictionary<string, string> respHeaders2)
        {
            bool eTagMatch = false;
            bool lMMatch = false;
            if (respHeaders1.ContainsKey(ETAG_HEADER) && respHeaders2.ContainsKey(ETAG_HEADER))
            {
                eTagMatch = respHeaders1[ETAG_HEADER].Equals(respHeaders2[ETAG_HEADER]);
            }
            if (respHeaders1.ContainsKey(LAST_MOD_HEADER) && respHeaders2.ContainsKey(LAST_MOD_HEADER))
            {
                lMMatch = respHeaders1[LAST_MOD_HEADER].Equals(respHeaders2[LAST_MOD_HEADER]);
            }
            if (eTagMatch)
            {
                return lMMatch;
            }

            return false;
        }
        /// <summary>
        /// Serializes an entry as a full 200 response: header bytes from HeadersPartToBytes
        /// followed by the body, which is loaded with LoadData, copied, then released with
        /// ReleaseRemoteData. Example: 180 header bytes and a 1000-byte body give length 1180 and
        /// bodyOffset 180; with no body, length equals bodyOffset.
        /// </summary>
        internal static void TransformResourceToBytes(ref byte[] messageData, ref int length, ref int bodyOffset, EntityBase resource)
        {
            EntityBase cachable = null;
            // The wrapper keeps the entry's concrete type, ResourceInfo or VariantInfo, and
            // receives Connection: Keep-Alive when it has no Connection header.
            if (resource is ResourceInfo)
                cachable = new ResourceInfo(resource);
            else
                cachable = new VariantInfo(resource);

            if (!cachable.Headers.ContainsKey(CONNECTION_HEADER))
            {
                cachable.Headers.Add(CONNECTION_HEADER, "Keep-Alive");
            }
            byte[] headerBytes = HeadersPartToBytes(cachable);

            resource.LoadData();
            int bodyLength = resource.Data != null ? resource.Data.Length : 0;
            byte[] responseBytes = new byte[headerBytes.Length + bodyLength];

            Array.Copy(headerBytes, responseBytes, headerBytes.Length);
            if (bodyLength > 0)
            {
                Array.Copy(resource.Data, 0, responseBytes, headerBytes.Length, bodyLength);
            }
            resource.ReleaseRemoteData();

            messageData = responseBytes;
            length = messageData.Length;
            bodyOffset = headerBytes.Length;

            Log.DebugFormat(FUNCTIONAL_AREA, "Transformed {0} bytes for {1}", length, resource.Key);
  

        }

        /// <summary>
        /// Writes a 200 OK status line whatever status the entry was stored with, then the raw
        /// header text and one more CRLF. Encoding.ASCII turns any non-ASCII character into a
        /// question mark.
        /// </summary>
        internal static byte[] HeadersPartToBytes(EntityBase resource)
        {
            StringBuilder respStr = new StringBuilder("HTTP/1.1 200 OK\r\n");

            respStr.Append(resource.RawHeaders);

            respStr.Append("\r\n");

            byte[] headerBytes = Encoding.ASCII.GetBytes(respStr.ToString());

            return headerBytes;
        }
        /// <summary>
        /// Used by ProcessCacheData. It finds or creates the dialog's creator under the lock and
        /// appends the chunk outside it. Once the creator reports completion, it removes the
        /// creator, passes it to ProcessDataFromCreator and terminates it. isDataSufficient becomes
        /// true only in that completing call; every earlier chunk returns null.
        /// </summary>
        private ResponseTransmittor ProcessData(int dialogId, string key, byte[] dataPayload, int dataLength, RequestCachability reqOptions, out bool isDataSufficient, bool isValidationData)
        {
            isDataSufficient = false;

            //check if we are handling this data
            ResourceCreator creator = null;
            lock (_workingBench)
            {
                if (!_workingBench.ContainsKey(dialogId))
                {
                    ResourceCreator newCreator = new ResourceCreator(key);
                    _workingBench.Add(dialogId, newCreator);
                }
                creator = _workingBench[dialogId];
            }
            if (creator == null)
                return null;

            // A chunk for a key other than the creator's is dropped, but the completion check
            // below still runs.
            if (creator.Key.Equals(key))
            {
                creator.AddData(dataPayload, dataLength);
            }

            if (creator.DataCompleted)
            {
                // Removal is checked again under the lock because EndProcess or ProcessSocketClose
                // may have removed the creator in the meantime.
                lock (_workingBench)
                {
                    if (_workingBench.ContainsKey(dialogId))
                        _workingBench.Remove(dialogId);
                }

                isDataSufficient = true;
                ResponseTransmittor transmittor = ProcessDataFromCreator(dialogId, key, reqOptions, isValidationData, creator, false);
                creator.Terminate();
                return transmittor;
            }
            return null;
        }
        private ResponseTransmittor ProcessDataFromCreator(int dialogId, string key, RequestCachability reqOptions, bool isValidationData, ResourceCreator creator, bool isSocketClosed)
        {
            // Routes on the origin's status: 200 and 304 may add, update or revalidate a stored
            // entry, 502 to 504 may return a stored copy with a warning, and every other status
            // returns null without touching the store.
            int statusCode = MessageInspector.GetHttp11ResponseStatus(creator.FirstLine);

            switch (statusCode)
            {
                case TRANSMISSION_OK:
                case TRANSMISSION_NOT_CHANGED:
                    // After a socket close the creator builds an entry from what it has through
                    // ProcesSocketClose; a null info stops processing with no store change.
                    ResourceInfo info = isSocketClosed ? creator.ProcesSocketClose() : creator.BuildInfo();
                    if (info == null)
                        return null;

                    #region no caching
                    // A request carrying no-store keeps its response out of the store, validation
                    // data included.
                    if (reqOptions.CacheHeaders.ContainsKey(CACHE_CONTROL_HEADER) && reqOptions.CacheHeaders[CACHE_CONTROL_HEADER].ToLower().Contains(CC_NO_STORE))
                        return null;
                    #endregion

                    EntityBase resource = new ResourceInfo(info);

                    #region Processing no-cache / Pragma:no-cache
                    // Both checks are substring tests on the response headers. Either directive
                    // keeps the response out of the store and marks any stored copy for this key
                    // stale.
                    if ((resource.Headers.ContainsKey(PRAGMA_HEADER) && resource.Headers[PRAGMA_HEADER].Contains(PRAGMA_NO_CACHE)) ||
                        (resource.Headers.ContainsKey(CACHE_CONTROL_HEADER) && resource.Headers[CACHE_CONTROL_HEADER].ToLower().Contains(CC_NO_CACHE)))
                    {
                        Log.DebugFormat(FUNCTIONAL_AREA, "Key: {0}. 'Pragma: no-cache' found or 'Cache-Control: no-cache'. Response is not cached", key);

                        if (_store.ResourceExists(key))
                        {
                            EntityBase resInStore = _store.RetrieveResource(key, reqOptions.CacheHeaders);
                            if (resInStore != null)
                                resInStore.IsSetStale = true;
                        }
                        return null;
                    }
                    #endregion

                    #region HEAD request
                    //a response to a HEAD request will not contain a body
                    if (reqOptions.Method.Equals(METHOD_HEAD))
                    {
                        // A HEAD response has no body and is never stored. Its Content-Length,
                        // Content-MD5, ETag and Last-Modified are compared with the stored entry,
                        // which is marked stale when any header present on both sides differs.
                        // Example: stored ETag a and new ETag b mark it stale, while a header
                        // missing on either side is skipped.
                        EntityBase head = _store.RetrieveResource(key, reqOptions.CacheHeaders);
                        if (head != null)
                        {
                            List<string> headersCheck = new List<string>()
                            {
                                CONTENT_LENGTH_HEADER,
                                CONTENT_MD5_HEADER,
                                ETAG_HEADER,
                                LAST_MOD_HEADER
                            };
                            bool doDelete = false;
                            foreach (string headerCheck in headersCheck)
                            {
                                if (resource.Headers.ContainsKey(headerCheck) &&
                                    head.Headers.ContainsKey(headerCheck) &&
                                    !resource.Headers[headerCheck].Equals(head.Headers[headerCheck]))
                                {
                                    doDelete = true;
                                    break;
                                }
                            }
                            if (doDelete)
                                head.IsSetStale = true;
                        }
                        Log.DebugFormat(FUNCTIONAL_AREA, "{0}\tHEAD request served. {1}", dialogId, key);

                        return null;
                    }
                    #endregion

                    #region Processing the Vary Header
                    //if Vary: *  --> resource is uncachable
                    if (info.Headers.ContainsKey("Vary"))
                    {
                        // Only an exact Vary value of * stops caching. Any other value turns the
                        // entry into a VariantInfo that records the request header values the
                        // response was produced for.
                        if (info.Headers["Vary"].Equals("*"))
                        {
                            Log.InfoFormat(FUNCTIONAL_AREA, "{1} Vary * encountered. Data is not cached for {0}", key, dialogId);
                            return null;
                        }
                        else
                        {
                            resource = new VariantInfo(info);
                            VariantInfo variant = resource as VariantInfo;

                            // The Vary list is split on spaces and commas. Each named header is
                            // looked up case-insensitively among the request headers and stored
                            // under the request's spelling with its value, and a named header
                            // absent from the request is stored with an empty value. Example:
                            // Vary: Accept-Encoding, Cookie with a request holding only
                            // Accept-Encoding: gzip records Accept-Encoding=gzip and Cookie with
                            // an empty value.
                            string[] varyHeaders = info.Headers["Vary"].Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var varyAttr in varyHeaders)
                            {
                                string varyAttrLow = varyAttr.ToLower();
                                foreach (var header in reqOptions.CacheHeaders.Keys)
                                {
                                    //header names are case insensitive
                                    if (header.ToLower().Equals(varyAttrLow))
                                    {
                                        if (!variant.VaryHeaders.ContainsKey(header))
                                            variant.VaryHeaders.Add(header, reqOptions.CacheHeaders[header]);
                                        else
                                            variant.VaryHeaders[header] = reqOptions.CacheHeaders[header];
                                        break;
                                    }
                                }
                                //the header is not present in the request
                                //but it key into the "Vary" value
                                if (!variant.VaryHeaders.ContainsKey(varyAttr))
                                {
                                    variant.VaryHeaders.Add(varyAttr, string.Empty);
                                }
                            }
                            Log.DebugFormat(FUNCTIONAL_AREA, "Variant created for resource: {0}", key);
                        }

                    }
                    #endregion

                    if (resource != null)
                    {
                        // The store key is the key passed in by the caller, not a value taken from
                        // the response.
                        resource.Key = key;



                        #region processing the Cache-Control response header
                        // must-revalidate marks the new entry stale before it reaches the store.
                        if (resource.Headers.ContainsKey(CACHE_CONTROL_HEADER) &&
                            resource.Headers[CACHE_CONTROL_HEADER].ToLower().Contains("must-revalidate"))
                        {
                            resource.IsSetStale = true; //forced validation
                        }
                        #endregion
                        // Large bodies are copied into the file named by the entry's StoreFileName
                        // while this instance is locked, so such copies run one at a time across
                        // dialogs.
                        lock (this)
                        {
                            if (creator.IsDataLarge)
                                creator.CopyLargeData(resource.StoreFileName);
                        }
                        // A 200 for an ordinary request is added as a new entry, or replaces the
                        // entry found for these request headers, with a flag saying whether both
                        // ETag and Last-Modified matched. Validation data and any 304 go to
                        // ProcessValidationResponse instead; the stored entry is then reloaded,
                        // given a Content-Length if it has none, and stripped of warnings not
                        // starting with 2.
                        if (!isValidationData && statusCode != TRANSMISSION_NOT_CHANGED)
                        {
                            // check if the resource is not already present in the cache and that new information does not contradict that already present in the cache
                            EntityBase oldRS = _store.RetrieveResource(key, reqOptions.CacheHeaders);

                            if (oldRS == null)
                            {
                                _store.AddResource(resource);
                                Log.DebugFormat(FUNCTIONAL_AREA, "{0}\tResource added {1}", dialogId, key);
                            }
                            else
                            {
                                //existing resource -> will be replaced
                                _store.UpdateResource(resource, AreResponseHeadersMatch(oldRS.Headers, resource.Headers));
                                Log.DebugFormat(FUNCTIONAL_AREA, "{0}\tResource was updated {1}", dialogId, key);
                            }
                        }
                        else
                        {
                            ProcessValidationResponse(resource, statusCode);
                            resource = _store.RetrieveResource(resource.Key, reqOptions.CacheHeaders);
                            if (resource != null && !resource.Headers.ContainsKey(CONTENT_LENGTH_HEADER))
                                resource.Headers.Add(CONTENT_LENGTH_HEADER, resource.Size.ToString());
                            FilterWarningsAfterValidation(resource);

                            Log.DebugFormat(FUNCTIONAL_AREA, "{0}\tResource validated. {1}", dialogId, key);
                        }

                    }
                    break;
                default:
                    // 502, 503 and 504 fall in this inclusive range. When the origin fails, a
                    // stored copy is returned unless its own Cache-Control holds no-cache or
                    // no-store. The copy keeps the stored entry's concrete type and gets warning
                    // code 111, appended after the internal separator when a Warning header
                    // already exists.
                    if (statusCode >= TRANSMISSION_ERROR && statusCode <= TRANSMISSION_TIMEOUT)
                    {
                        EntityBase stored = _store.RetrieveResource(key, reqOptions.CacheHeaders);
                        if (stored != null)
                        {
                            #region processing Cache-Control
                            if (stored.Headers.ContainsKey(CACHE_CONTROL_HEADER))
                            {
                                string cacheControl = stored.Headers[CACHE_CONTROL_HEADER].ToLower();
                                if (cacheControl.Contains(CC_NO_CACHE) || cacheControl.Contains(CC_NO_STORE))
                                    return null;

                            }
                            #endregion

                            EntityBase response = null;
                            if (stored is ResourceInfo)
                                response = new ResourceInfo(stored);
                            else
                                response = new VariantInfo(stored);

                            #region update warning headers
                            //When this cachce is informed about a communication failure between the cache and OS,
                            //it does not invalidate existing cache entries.
                            if (response.Headers.ContainsKey(WARN_HEADER))
                            {
                                response.Headers[WARN_HEADER] = response.Headers[WARN_HEADER] + ResourceCreator.HEADER_VALUE_INTERNAL_SEPARATOR + "111";
                            }
                            else
                            {
                                response.Headers.Add(WARN_HEADER, "111");
                            }
                            #endregion

                            return new ResponseTransmittor(response);
                        }
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Process a server response to a conditional request in order to refresh the stored resource
        /// </summary>
        /// <param name="resource">Stored resource that sent a conditional request</param>
        /// <param name="statusCode">Response status code</param>
        private void ProcessValidationResponse(EntityBase resource, int statusCode)
        {
            Log.DebugFormat(FUNCTIONAL_AREA, "Process validation response. Status code: {0}. Key: {1}", statusCode, resource.Key);

            // The stale flag is cleared before either update, so a revalidated entry is stored
            // with the flag off. A 304 has no body, so its Content-Length is dropped and the
            // update is told the validators matched. A 200 is added when the key is new and
            // otherwise replaces the entry with that flag false.
            resource.IsSetStale = false;
            if (statusCode == TRANSMISSION_NOT_CHANGED)
            {
                //remove entity content headers
                if (resource.Headers.ContainsKey(CONTENT_LENGTH_HEADER))
                    resource.Headers.Remove(CONTENT_LENGTH_HEADER);
                _store.UpdateResource(resource, true);
            }
            else if (statusCode == TRANSMISSION_OK)
            {
                if (!_store.ResourceExists(resource.Key))
                    _store.AddResource(resource);
                else
                    _store.UpdateResource(resource, false);
            }
        }

        /// <summary>
        /// After a validation only the warnings with a 2xx warn-code are kept, all others are deleted.
        /// Reference: RFC 2616 sect. 13.5.2
        /// </summary>
        private void FilterWarningsAfterValidation(EntityBase resource)
        {
            // A failed store lookup after validation yields null, which is ignored here.
            if (resource == null)
                return;

            if (resource.Headers.ContainsKey(WARN_HEADER))
            {
                string headerValue = resource.Headers[WARN_HEADER];
                // Warnings are joined with the creator's internal separator, as the 111 warning
                // added on origin failure is. Example: a value holding 111 and 214 keeps only 214,
                // and a value holding only 111 removes the header.
                string[] warnings = headerValue.Split(new string[] { ResourceCreator.HEADER_VALUE_INTERNAL_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);

                List<string> filteredWarnings = new List<string>();
                foreach (string warn in warnings)
                {
                    if (warn.StartsWith("2"))
                        filteredWarnings.Add(warn);
                }

                if (filteredWarnings.Count == 0)
                    resource.Headers.Remove(WARN_HEADER);
                else
                {
                    StringBuilder sb = new StringBuilder(filteredWarnings[0]);
                    for (int i = 1; i < filteredWarnings.Count; i++)
                    {
                        sb.AppendFormat("{0}{1}", ResourceCreator.HEADER_VALUE_INTERNAL_SEPARATOR, filteredWarnings[i]);
                    }
                    resource.Headers[WARN_HEADER] = sb.ToString();
                }
            }
        }

        #endregion private methods

        #region constants
        private const string FUNCTIONAL_AREA = "CacheSocket";
        private const string HTTP11 = "HTTP/1.1";
        private const string METHOD_GET = "GET";
        private const string METHOD_HEAD = "HEAD";
        private const string PRAGMA_HEADER = "Pragma";
        private const string PRAGMA_NO_CACHE = "no-cache";
        private const string CACHE_CONTROL_HEADER = "Cache-Control";
        private const string CC_NO_CACHE = "no-cache";
        private const string CC_NO_STORE = "no-store";
        private const string CC_MAX_AGE = "max-age";
        private const string CC_MAX_STALE = "max-stale";
        private const string CC_MIN_FRESH = "min-fresh";
        private const string CONTENT_LENGTH_HEADER = "Content-Length";
        private const string CONTENT_MD5_HEADER = "Content-MD5";
        private const string AGE_HEADER = "Age";
        private const string ETAG_HEADER = "ETag";
        private const string LAST_MOD_HEADER = "Last-Modified";
        private const string IF_NONE_MATCH_HEADER = "If-None-Match";
        private const string IF_MOD_SINCE_HEADER = "If-Modified-Since";
        private const string CONNECTION_HEADER = "Connection";
        private const string WARN_HEADER = "Warning";
        private const int TRANSMISSION_OK = 200;
        private const int TRANSMISSION_NOT_CHANGED = 304;
        /// <summary>
        /// 502 and 504 bound the inclusive range used for origin failures, so 503 is covered too;
        /// every status is compared with the value parsed from the response's first line.
        /// </summary>
        private const int TRANSMISSION_ERROR = 502;
        private const int TRANSMISSION_TIMEOUT = 504;
        #endregion constants

        #region fields
        /// <summary>
        /// Created once in the constructor and kept across SetConfiguration calls, each of which
        /// runs its Initialize again.
        /// </summary>
        private StoreManager _store;
        /// <summary>
        /// Cache options
        /// </summary>
        private CacheOptions _options;
        /// <summary>
        /// Helps to organize the process of obtaining data from the remote
        /// server (the origin) and stocking it into the cache
        /// </summary>
        private Dictionary<int, ResourceCreator> _workingBench;

        #endregion fields
        //singleton
        #region singleton pattern
        internal static int CleanupStarted;
        #endregion singleton pattern
    }
}
