/*
 * Holds one cached HTTP resource in memory: its key, size, access statistics, headers, the dates
 * taken from those headers, and optionally its body bytes, which live in a file whose name is
 * derived from the key. Assigning Headers re-derives Expires, LastModified and IssueDate through
 * UpdateHeadersInfo. LoadData and ReleaseRemoteData form a pair: LoadData reads the file into Data
 * once, and ReleaseRemoteData writes Data back only when DataModified is set, then drops it. Both
 * lock on the entity itself. Setting DataModified to true clears SavedInCache, and UpdateAccess
 * bumps LastFetched and FetchCount unless the cache runs read-only.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DalmeNo
{
    //#######################################################################################
    public class EntityBase
    {
        protected string _Key;
        protected long _Size;
        protected DateTime _LastFetched = DateTime.Now;
        /// <summary>
        /// The default dictionary ignores case, so "expires" and "Expires" name one entry and the
        /// lookups in UpdateHeadersInfo find either spelling; a dictionary assigned through Headers
        /// keeps whatever comparer it was built with.
        /// </summary>
        protected Dictionary<string, string> _Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        protected DateTime _LastModified;
        protected DateTime _Expires;
        protected byte[] _Data;
        protected bool _DataModified;
        protected DateTime _ResponseTime = DateTime.Now;
        /// <summary>
        /// Starts true and is turned false only by setting DataModified to true; nothing in this
        /// class sets it back to true.
        /// </summary>
        protected bool _SavedInCache = true;
        protected bool _HasDataLoaded = false;
        protected DateTime _IssueDate;
        protected int _FetchCount = 0;
        protected bool _IsSetStale = false;
        /// <summary>
        /// Cache for StoreFileName, filled on first read; the copy constructor does not copy it, so
        /// a copy derives its own name from its key.
        /// </summary>
        protected string _storeName = "";

        //===================================================================================
        public string Key
        {
            get { return _Key; }
            set { _Key = value; }
        }

        //===================================================================================
        public virtual long Size
        {
            get { return _Size; }
            set { _Size = value; }
        }

        //===================================================================================
        public virtual DateTime LastFetched
        {
            get { return _LastFetched; }
            set { _LastFetched = value; }
        }

        //===================================================================================
        public Dictionary<string, string> Headers
        {
            get { return _Headers; }
            set 
            { 
                // Replacing the dictionary re-derives the dates, but headers added through
                // ParseHeaders change the same dictionary in place and do not, so the dates stay
                // as they were until Headers is assigned again.
                _Headers = value;
                UpdateHeadersInfo();
            }
        }

        //===================================================================================
        public virtual DateTime LastModified
        {
            get { return _LastModified; }
            set { _LastModified = value; }
        }

        //===================================================================================
        public virtual DateTime Expires
        {
            get { return _Expires; }
            set { _Expires = value; }
        }

        //===================================================================================
        public byte[] Data
        {
            get { return _Data; }
            set { _Data = value; }
        }

        //===================================================================================
        public bool DataModified
        {
            get { return _DataModified; }
            set
            {
                _DataModified = value;
                // Only a true value touches SavedInCache; setting DataModified to false, as
                // ReleaseRemoteData does after writing, leaves SavedInCache false.
                if (_DataModified == true)
                {
                    _SavedInCache = false;
                }
            }
        }

        //===================================================================================
        public bool SavedInCache
        {
            get { return _SavedInCache; }
            set { _SavedInCache = value; }
        }

        //===================================================================================
        public DateTime ResponseTime
        {
            get { return _ResponseTime; }
            set { _ResponseTime = value; }
        }

        //===================================================================================
        public bool HasDataLoaded
        {
            get { return _HasDataLoaded; }
            set { _HasDataLoaded = value; }
        }

        //===================================================================================
        public DateTime IssueDate
        {
            get { return _IssueDate; }
            set { _IssueDate = value; }
        }

        //===================================================================================
        public int FetchCount
        {
            get { return _FetchCount; }
            set { _FetchCount = value; }
        }

        //===================================================================================
        public bool IsSetStale
        {
            get { return _IsSetStale; }
            set { _IsSetStale = value; }
        }

        //===================================================================================
        public string RawHeaders
        {
            // Built afresh from the current header dictionary on every read.
            get { return MessageInspector.AssembleHeaders(_Headers); }
        }

        //===================================================================================
        public virtual string StoreFileName
        {
            get
            {
                // The name is computed from _Key once, so changing Key afterwards does not change
                // the file used for loading, saving or deleting.
                if (String.IsNullOrEmpty(_storeName))
                {
                    _storeName = Helper.GetResourceLocatorName(_Key);
                }
                return _storeName;
            }
        }

        //===================================================================================
        public EntityBase()
        {
        }

        //===================================================================================
        public EntityBase(EntityBase source)
        {
            _Key = source._Key;
            _Size = source._Size;
            _LastFetched = source._LastFetched;
            // Headers get a new case-insensitive dictionary, so editing a copy's headers leaves
            // the source unchanged, while Data is the same array reference and is shared by both.
            _Headers = new Dictionary<string, string>(source._Headers, StringComparer.OrdinalIgnoreCase);
            _LastModified = source._LastModified;
            _Expires = source._Expires;
            _Data = source._Data;
            _DataModified = source._DataModified;
            _SavedInCache = source._SavedInCache;
            _HasDataLoaded = source._HasDataLoaded;
            _ResponseTime = source._ResponseTime;
            _IssueDate = source._IssueDate;
            _FetchCount = source._FetchCount;
            _IsSetStale = source._IsSetStale;
        }

        //===================================================================================
        public virtual bool ExistsRemoteData()
        {
            string fileName = StoreFileName;
            return File.Exists(fileName);
        }

        //===================================================================================
        public virtual void LoadData()
        {
            // Once data is loaded it is not read again; ReleaseRemoteData must run first to force
            // a fresh read from the file.
            if(HasDataLoaded == true)
            {
                return;
            }
            // Data is cleared before the file check, so a missing file leaves Data null and
            // HasDataLoaded false rather than keeping stale bytes.
            Data = null;

            string fileName = StoreFileName;
            // Locking on the entity makes loading and ReleaseRemoteData's save-and-drop on the
            // same entity run one at a time.
            lock (this)
            {
                if (!File.Exists(fileName))
                {
                    return;
                }

                Log.InfoFormat("EntityBase", "Remote data is loading for resource {0}", Key);
                using (FileStream readStream = File.Open(fileName, FileMode.Open, FileAccess.Read))
                {
                    // The file length is cast to int, so the whole file is read into one array
                    // sized to that length.
                    int length = (int)readStream.Length;
                    Data = new byte[length];
                    readStream.Read(Data, 0, length);
                }
                HasDataLoaded = true;
            }
            Log.InfoFormat("EntityBase", "Remote data loaded. {0}", Key);
        }

        //===================================================================================
        public void UpdateAccess()
        {
            // Access statistics change only when a cache socket instance exists and its options
            // are not read-only, which keeps a read-only store's entries unchanged.
            if (CacheSocket.GetInstance() != null && CacheSocket.GetInstance().Options.ReadOnly == false)
            {
                LastFetched = DateTime.Now;
                FetchCount++;
            }
        }

        //===================================================================================
        public virtual void ReleaseRemoteData()
        {
            //if no data loaded then just exit
            if (HasDataLoaded == false)
            {
                // Nothing was loaded, so there is nothing to save or drop.
                return;
            }

            if (Data == null)
                return;

            lock (this)
            {
                // FileMode.Create truncates an existing file, so the file ends up holding exactly
                // Data; unmodified data is not written at all.
                if (DataModified == true)
                {
                    string fileName = StoreFileName;
                    Log.InfoFormat("EntityBase", "Remote data is saved for resource {0} under file {1}", Key, fileName);
                    using (FileStream writeStream = File.Open(fileName, FileMode.Create, FileAccess.Write))
                    {
                        writeStream.Write(Data, 0, Data.Length);
                    }
                    DataModified = false;
                    Log.InfoFormat("EntityBase", "Saved {0} bytes for {1}", Data.Length, Key);
                }

                // Data is dropped whether or not it was saved, so the next reader must call
                // LoadData again.
                Data = null;
                HasDataLoaded = false;
            }
        }

        //===================================================================================
        internal void DeleteRemoteData()
        {
            string fileName = StoreFileName;
            try
            {
                // Any failure while deleting is caught and only logged, so callers never see an
                // exception from here.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch
            {
                Log.Debug("EntityBase", "ERROR: problem occured on file delete!");
            }
        }

        //===================================================================================
        public void ParseHeaders(string rawHeaders)
        {
            // Only lines holding ": " count as headers. A repeated name is appended to the
            // existing value with the internal separator, e.g. "Vary: A" then "Vary: B" gives "A",
            // the separator, then "B"; because of the case-insensitive comparer, "vary" would join
            // the same entry under the first spelling.
            string[] headersSeparated = rawHeaders.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string header in headersSeparated)
            {
                int sepindex = header.IndexOf(": ");
                if (sepindex != -1)
                {
                    //if header already exists (multiple entries - then join values)
                    string headerName = header.Substring(0, sepindex);
                    string headerValue = header.Substring(sepindex + 2);
                    if (Headers.ContainsKey(headerName))
                    {
                        // Headers is read through the property, so this changes the current
                        // dictionary without calling UpdateHeadersInfo.
                        Headers[headerName] = Headers[headerName] + ResourceCreator.HEADER_VALUE_INTERNAL_SEPARATOR + headerValue;
                    }
                    else
                    {
                        Headers.Add(headerName, headerValue);
                    }
                }
            }
        }

        //===================================================================================
        //Sets expires date and last modified date on the basis of headers
        protected void UpdateHeadersInfo()
        {            
            //adjust expires date
            if (_Headers.ContainsKey("Expires"))
            {
                // A header that is present but unparsable sets the date to DateTime.MinValue; a
                // missing header leaves the previous value in place. The same rule holds for
                // Last-Modified and Date below.
                string val = _Headers["Expires"];
                DateTime dt;
                if (MessageInspector.ParseDateFromHttpHeader(val, out dt) == true)
                {
                    Expires = dt;
                }
                else
                {
                    Expires = DateTime.MinValue;
                }
            }

            //adjust last modified date
            if (_Headers.ContainsKey("Last-Modified"))
            {
                string val = _Headers["Last-Modified"];
                DateTime dt;
                if (MessageInspector.ParseDateFromHttpHeader(val, out dt) == true)
                {
                    LastModified = dt;
                }
                else
                {
                    LastModified = DateTime.MinValue;
                }
            }

            //adjust date
            if (_Headers.ContainsKey("Date"))
            {
                string val = _Headers["Date"];
                DateTime dt;
                if (MessageInspector.ParseDateFromHttpHeader(val, out dt) == true)
                {
                    IssueDate = dt;
                }
                else
                {
                    IssueDate = DateTime.MinValue;
                }
            }

        }
    }
}
