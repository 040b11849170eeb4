/*
 * Keeps an in-memory index of cached resources keyed by string, where a key holds either one
 * record or a list of variants, and persists that index to a binary map file plus one variant map
 * file per key that has variants. Initialize loads the map file first and then queues a background
 * cleanup on the thread pool, unless one is already running. The cleanup drops variants whose
 * store files are gone and deletes store files that no record uses. The add, modify and delete
 * methods keep a running entry count and byte total, mostly under a lock on the dictionary.
 * SaveResourcesToFile writes a snapshot to a temp file and moves it over the map file, and
 * Terminate saves one last time before setting the flag that turns later saves into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

namespace DalmeNo
{
    /// <summary>
    /// The dictionary is the lock object for the counters as well as the map, so code that changes
    /// _count or _totalSize takes the same lock that guards _container.
    /// </summary>
    class EntitiesWindow
    {
        /// <summary>
        /// Written as the first string of the map file. On load, a file with any other value yields
        /// an empty index, because the dictionary is cleared before this version is checked and no
        /// records are read after a mismatch.
        /// </summary>
        private readonly string MAP_FILE_VERSION = "v2.11";

        /// <summary>
        /// The stored ResourceInfo objects are shared with snapshots taken by Initialize and
        /// SaveResourcesToFile, so changes made through those copies still reach the live records.
        /// </summary>
        private Dictionary<string, ResourceInfo> _container;
        /// <summary>
        /// Volatile so that a Terminate on one thread is seen by a SaveResourcesToFile running on
        /// another thread.
        /// </summary>
        private volatile bool _terminated = false;
        /// <summary>
        /// Sum of Size over counted entries, in bytes. A plain record adds its own size, and a
        /// variant adds the variant's size.
        /// </summary>
        private long _totalSize = 0;
        /// <summary>
        /// Counts plain records and single variants. A parent created only to hold variants adds
        /// nothing, so a key with three variants counts as 3.
        /// </summary>
        private int _count = 0;
 
        public event ResourceAddingHandler ResourceAdding;
        public event ResourceDeletedHandler ResourceDeleted;

        public long TotalSize
        {
            get { return _totalSize; }
        }

        public int Count
        {
            get { return _count; }
        }
              
        /// <summary>
        /// The delegate is copied to a local so that a handler unsubscribing between the null check
        /// and the call cannot cause a null call. AddResource and AddVaryResource call this while
        /// holding the dictionary lock, so handlers run inside that lock.
        /// </summary>
        public void OnResourceAdding(EntityBase data)
        {
            ResourceAddingHandler handler = ResourceAdding;
            if (handler != null)
            {
                handler(this, data);
            }
        }

        /// <summary>
        /// Same copy-then-invoke pattern as OnResourceAdding, passing the key and size to handlers.
        /// </summary>
        public void OnResourceDeleted(string key, int size)
        {
            ResourceDeletedHandler handler = ResourceDeleted;
            if (handler != null)
            {
                handler(this, key, size);
            }
        }

        public EntitiesWindow()
        {
            _container = new Dictionary<string, ResourceInfo>();
        }

        /// <summary>
        /// LoadResources must finish before the snapshot is taken, or the cleanup would check an
        /// empty list.
        /// </summary>
        public void Initialize()
        {            
            LoadResources();

            // The cleanup walks this copy of the values rather than the live dictionary, so adds
            // and removes on other threads cannot break its enumeration.
            List<ResourceInfo> entries = new List<ResourceInfo>(_container.Values);
            // CacheSocket.CleanupStarted is shared state. Only the caller that switches it from 0
            // to 1 queues a cleanup, and CleanupStore sets it back to 0 when it ends.
            if (Interlocked.CompareExchange(ref CacheSocket.CleanupStarted, 1, 0) == 0)
            {
                ThreadPool.QueueUserWorkItem(CleanupStore, entries);
            }           
        }

        public void Terminate()
        {            
            // Nothing is saved when there is no instance or the options are read-only. The lock is
            // taken again inside SaveResourcesToFile, which is allowed because Monitor locks can
            // be re-entered by the same thread.
            if (CacheSocket.GetInstance() != null && !CacheSocket.GetInstance().Options.ReadOnly)
            {
                lock (_container)
                {
                    SaveResourcesToFile();
                }
            }

            // This must come after the save, because SaveResourcesToFile returns at once when the
            // flag is set.
            _terminated = true;
        }

        /// <summary>
        /// Removes every record's data. For a key with variants, it deletes each variant's data,
        /// the key's variant map file and its variant folder. It then resets both counters and
        /// writes an empty map, so that a restart does not bring the old entries back.
        /// </summary>
        public void Clear()
        {            
            foreach (ResourceInfo info in _container.Values)
            {                
                if (info.Variants != null)
                {
                    foreach (VariantInfo cur in info.Variants)
                    {
                        cur.DeleteRemoteData();
                    }

                    string fileName = Helper.GetVariantMapFile(info.Key);
                    File.Delete(fileName);
                    string folderName = Helper.GetVariantFolder(info.Key);
                    if (Directory.Exists(folderName))
                        Directory.Delete(folderName, true);
                }
                else
                {
                    info.DeleteRemoteData();
                }
            }

            _container.Clear();
            _totalSize = 0;
            _count = 0;

            SaveResourcesToFile();
        }

        /// <summary>
        /// A null or empty key is never stored, so it reports false without taking the lock.
        /// </summary>
        public bool ResourceExists(string key)
        {
            if (String.IsNullOrEmpty(key))
                return false;

            lock (_container)
            {
                return _container.ContainsKey(key);
            }
        }

        /// <summary>
        /// Returns false for an empty key, a null resource or a key already present. An existing
        /// record is never replaced here; ModifyResource does that.
        /// </summary>
        public bool AddResource(string key, ResourceInfo resource)
        {             
            if (String.IsNullOrEmpty(key))
                return false;

            if (resource == null)
                return false;

            Log.InfoFormat("EntriesWindow", "Adding resource {0} ...", key);
            lock (_container)
            {
                if (_container.ContainsKey(key))
                    return false;

                Log.Debug("EntriesWindow", "Adding started");

                // When the caller passes the content, the record is marked as loaded and
                // ReleaseRemoteData is called on it before it is indexed.
                if ((resource.Data != null) && (resource.Data.Length > 0))
                {
                    resource.HasDataLoaded = true;
                    resource.ReleaseRemoteData();
                }                    

                // The event fires before the record enters the dictionary, so a handler that looks
                // the key up does not find it yet.
                OnResourceAdding(resource);
                _container.Add(key, resource);
                _count++;
                _totalSize += resource.Size;
            }

            Log.InfoFormat("EntriesWindow", "Resource added");
            ReportCacheSize();
            return true;
        }

        /// <summary>
        /// Adds one variant under a key and returns true for any non-empty key. A second call with
        /// an equal variant is not checked against the existing list.
        /// </summary>
        public bool AddVaryResource(string key, VariantInfo resource)
        {
            if (String.IsNullOrEmpty(key))
                return false;

            Log.InfoFormat("EntriesWindow", "Adding resource with vary header {0}...", key);

            lock (_container)
            {
                // The first variant for a key creates an empty parent holding only the key. The
                // parent is not counted and contributes no size of its own, which is what the
                // cleanup's size-0 parent check relies on.
                if (!_container.ContainsKey(key))
                {
                    ResourceInfo info = new ResourceInfo();
                    info.Key = key;

                    _container.Add(key, info);
                }
               
                ResourceInfo resourceInfo = _container[key];
                // Clearing this makes the next save rewrite the key's variant map file. Without
                // it, the new variant would be missing from the file after a restart.
                resourceInfo.SavedInCache = false;

                // Add vary info
                resourceInfo.AddVariant(resource);

                if ((resource.Data != null) && (resource.Data.Length > 0))
                {
                    resource.HasDataLoaded = true;
                    resource.ReleaseRemoteData();
                }

                OnResourceAdding(resource);

                // Only the variant is counted. For example, two calls for key K with sizes 300 and
                // 700 give count 2 and a total of 1000.
                _count++;
                _totalSize += resource.Size;
            }

            Log.InfoFormat("EntriesWindow", "Resource with vary added");
            ReportCacheSize();
            return true;
        }

        /// <summary>
        /// Returns the stored instance itself, so changes the caller makes to it act on the index
        /// without going through the lock.
        /// </summary>
        public ResourceInfo RetrieveResource(string key)
        {
            if (String.IsNullOrEmpty(key))
                return null;

            ResourceInfo resource = null;
            lock (_container)
            {
                if (!_container.ContainsKey(key))
                    return null;


                resource = _container[key];

                Log.InfoFormat("EntriesWindow", "Resource fetched {0}", key);

                return resource;
            }
        }

        /// <summary>
        /// Flattens the index under the lock. A parent is replaced by its variants, and a plain
        /// record is added as itself. For example, plain A plus B with two variants gives three
        /// entries, and a parent with an empty variant list gives none.
        /// </summary>
        internal List<EntityBase> GetAllResources()
        {
            List<EntityBase> result = new List<EntityBase>();
            lock (_container)
            {
                foreach (ResourceInfo cur in _container.Values)
                {
                    if (cur.Variants != null)
                    {
                        foreach (VariantInfo vInfo in cur.Variants)
                        {
                            result.Add(vInfo);
                        }
                    }
                    else
                    {
                        result.Add(cur);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Looks the record up by the entity's key. For a plain key, the stored record is removed
        /// and its stored size is subtracted, not the passed entity's size.
        /// </summary>
        public bool DeleteResource(EntityBase entity)
        {
            if (entity == null)
                return false;            

            lock (_container)
            {
                if (!_container.ContainsKey(entity.Key))
                    return false;

                Log.InfoFormat("EntriesWindow", "Deleting resource (size {1} bytes) {0}", entity.Key, entity.Size);
                
                // The entity's data is deleted before the variant membership check below, which
                // can still return false.
                entity.DeleteRemoteData();

                ResourceInfo resourceWithVaryHeader = _container[entity.Key];
                if (resourceWithVaryHeader.Variants != null)
                {
                    VariantInfo varyEntity = entity as VariantInfo;

                    if (!resourceWithVaryHeader.Variants.Contains(varyEntity))
                        return false;

                    resourceWithVaryHeader.RemoveVariant(varyEntity);

                    // When the last variant goes, the variant folder is deleted and the parent
                    // leaves the dictionary. Directory.Delete throws if that folder does not
                    // exist.
                    if (resourceWithVaryHeader.Variants.Count == 0)
                    {
                        string folder = Helper.GetVariantFolder(entity.Key);
                        Directory.Delete(folder, true);
                        Log.Debug("EntriesWindow", string.Format("Delete folder {0}", folder));

                        _container.Remove(resourceWithVaryHeader.Key);
                    }

                    // The variant's size comes off here, and the parent's own Size comes off again
                    // two lines below. For a parent created by AddVaryResource that second amount
                    // is 0, so deleting a 500-byte variant lowers the total by 500.
                    _totalSize -= varyEntity != null ? varyEntity.Size : 0;                    
                }
                else
                {
                    _container.Remove(resourceWithVaryHeader.Key);                
                }
                _count--;
                _totalSize -= resourceWithVaryHeader.Size;

                Log.Info("EntriesWindow", "Resource deleted");
            }

            return true;
        }

        /// <summary>
        /// Does nothing for an empty or unknown key. Headers present in both sets take the new
        /// value, new headers are added, and headers missing from newestHeaders are kept. The stale
        /// flag is then overwritten, whatever the headers were.
        /// </summary>
        public void MergeResourceHeaders(string key, Dictionary<string, string> newestHeaders, bool isSetStale)
        {
            if (String.IsNullOrEmpty(key))
                return;

            Log.DebugFormat("EntriesWindow", "Merge headers. key: {0}", key);

            lock (_container)
            {
                if (!_container.ContainsKey(key))
                     return;

                EntityBase resourceInfo = _container[key];
                foreach (string header in newestHeaders.Keys)
                {
                    if (resourceInfo.Headers.ContainsKey(header))
                    {
                        resourceInfo.Headers[header] = newestHeaders[header];
                    }
                    else
                    {
                        resourceInfo.Headers.Add(header, newestHeaders[header]);
                    }
                }

                resourceInfo.IsSetStale = isSetStale;
            }

        }

        /// <summary>
        /// Applies the headers and stale flag to the first stored variant that IsSameVariant
        /// matches. When the key is unknown, has no variants or has no match, nothing changes.
        /// </summary>
        public void MergeVariantHeaders(VariantInfo variant)
        {
            if (variant == null)
                return;

            Log.DebugFormat("EntriesWindow", "Merge vary headers. Key: {0}", variant.Key);

            lock (_container)
            {
                if (!_container.ContainsKey(variant.Key))
                    return;

                ResourceInfo info = _container[variant.Key];
                if (info.Variants != null)
                {
                    foreach (VariantInfo v in info.Variants)
                    {
                        if (v.IsSameVariant(variant))
                        {
                            // Same merge rule as MergeResourceHeaders: existing header names are
                            // overwritten and new ones are added.
                            foreach (string header in variant.Headers.Keys)
                            {
                                if (v.Headers.ContainsKey(header))
                                {
                                    v.Headers[header] = variant.Headers[header];
                                }
                                else
                                {
                                    v.Headers.Add(header, variant.Headers[header]);
                                }
                            }

                            v.IsSetStale = variant.IsSetStale;

                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only updates keys that are already indexed; an unknown key is ignored and not added. The
        /// byte total moves by the difference between the old and new size. For example, replacing
        /// a 2000-byte record with a 3000-byte one raises the total by 1000.
        /// </summary>
        public void ModifyResource(EntityBase newResource)
        {
            if (newResource == null || String.IsNullOrEmpty(newResource.Key))
                return;

            Log.DebugFormat("EntriesWindow", "Modify resource. New size {1}. Key: {0}", newResource.Key, newResource.Size);
            lock (_container)
            {
                if (_container.ContainsKey(newResource.Key))
                {
                    // A whole-record replacement leaves the count unchanged because one entry
                    // replaces another.
                    if (newResource is ResourceInfo)
                    {
                        // replace whole record
                        ResourceInfo oldResource = _container[newResource.Key];

                        Log.DebugFormat("EntriesWindow", "Old size {0}", oldResource.Size);
                        _totalSize -= oldResource.Size;

                        _container[newResource.Key] = newResource as ResourceInfo;
                        // DataModified and HasDataLoaded are set on the new record, followed by a
                        // ReleaseRemoteData call.
                        newResource.DataModified = true;

                        newResource.HasDataLoaded = true;
                        newResource.ReleaseRemoteData();

                        _totalSize += newResource.Size;
                    }
                    else
                    {
                        VariantInfo newVariant = newResource as VariantInfo;
                        ResourceInfo info = _container[newResource.Key];
                        if (info.Variants != null)
                        {
                            VariantInfo matchVariant = null;
                            foreach (VariantInfo curVariant in info.Variants)
                            {
                                if (curVariant.IsSameVariant(newVariant))
                                {
                                    matchVariant = curVariant;
                                    break;
                                }
                            }
                            
                            // A matching variant is swapped in place, so the count stays the same.
                            // When there is no match, the variant is appended and counted as a new
                            // entry.
                            if (matchVariant != null)
                            {
                                Log.DebugFormat("EntriesWindow", "Old vary size {0}", matchVariant.Size);
                                _totalSize -= matchVariant.Size;
                                info.ReplaceVariant(newVariant, matchVariant);                                
                            }
                            else
                            {
                                // not in range but not necessary to be error
                                info.AddVariant(newVariant);                                
                                _count++;
                            }

                            _totalSize += newVariant != null ? newVariant.Size : 0;

                            if (newVariant != null)
                            {
                                // Marks the variant list as changed so the next save rewrites this
                                // key's variant map file.
                                info.SavedInCache = false;
                                newVariant.HasDataLoaded = true;
                                newVariant.ReleaseRemoteData();
                            }
                        }
                    }                                        
                }
            }

            ReportCacheSize();
        }            

        /// <summary>
        /// Reads records until LoadResource reports the end of the stream. Any exception outside
        /// the per-record try, such as a duplicate key making Add throw, is logged by the outer
        /// catch and stops loading with whatever was read by then.
        /// </summary>
        private void LoadResources()
        {
            Log.Info("EntriesWindow", "Loading resources ...");
            string fileName = Helper.GetMapFileName();
            try
            {
                if (File.Exists(fileName))
                {
                    _container.Clear();

                    FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read);
                    using (BinaryReader reader = new BinaryReader(fileStream))
                    {
                        string mapFileVersion = reader.ReadString();
                        if (mapFileVersion.Equals(MAP_FILE_VERSION))
                        {
                            ResourceInfo loadedRec = null;
                            bool loadResult = true;
                            do
                            {
                                try
                                {
                                    // loadedRec is an out argument that LoadResource sets to null
                                    // before it reads anything. After a throw it is therefore
                                    // null, and nothing is added for that record.
                                    loadResult = LoadResource(reader, out loadedRec);
                                }
                                catch (Exception exc)
                                {
                                    Log.DebugFormat("EntriesWindow", "Error loading one resource. {0}.Keep loading ...", exc.Message);
                                }

                                // A record is kept only when ExistsRemoteData confirms its data.
                                // LoadResource has already added its count and size, so those are
                                // taken back in the else branch.
                                if (loadedRec != null && loadedRec.ExistsRemoteData())
                                {
                                    _container.Add(loadedRec.Key, loadedRec);
                                }
                                else if (loadedRec != null)
                                {
                                    // A record without its data file is dropped, and so is its count.
                                    _count--;
                                    // Undoes the size that LoadResource added for the dropped
                                    // record.
                                    _totalSize -= loadedRec.Size;
                                }
                            } while (loadResult);
                        }

                        // The reader is closed explicitly and again by the using block. A second
                        // close on a closed stream has no effect.
                        reader.Close();
                    }
                    fileStream.Close();
                }
            }
            catch (Exception exc)
            {
                Log.DebugFormat("EntityWindows", "Error occured while resources loading. {0}\r\n{1}", exc.Message, exc.StackTrace);
            }

            Log.InfoFormat("EntriesWindow", "Resource loaded: {0} [{1}]", Count, _container.Count);
            Log.DebugFormat("EntriesWindow", "Resource loaded size: {0} Kb", TotalSize / 1024);
        }

        /// <summary>
        /// Returns false only at the end of the stream. Each record is an Int32 variant count and a
        /// key string. With a count of 0, the fields SaveEntity writes follow inline, with dates
        /// stored as tick counts.
        /// </summary>
        private bool LoadResource(BinaryReader reader, out ResourceInfo loadedResource)
        {
            loadedResource = null;
            if (reader.BaseStream.Position >= reader.BaseStream.Length)
                return false;

            ResourceInfo info = new ResourceInfo();
            int variantCount = reader.ReadInt32();
            info.Key = reader.ReadString();

            if (variantCount == 0)
            {
                info.Size = reader.ReadInt64();
                info.IssueDate = new DateTime(reader.ReadInt64());
                info.LastFetched = new DateTime(reader.ReadInt64());
                info.LastModified = new DateTime(reader.ReadInt64());
                info.Expires = new DateTime(reader.ReadInt64());
                info.IsSetStale = reader.ReadBoolean();
                info.FetchCount = reader.ReadInt32();
                info.ParseHeaders(reader.ReadString());

                // Count and size are accumulated while reading; the caller takes them back for a
                // record that it drops.
                _count++;
                _totalSize += info.Size;
            }
            else
            {
                // With a non-zero count, the fields live in the key's own variant file, and
                // exactly variantCount variant records are read from its start.
                string fileName = Helper.GetVariantMapFile(info.Key);
                FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read);
                using (BinaryReader variantsReader = new BinaryReader(fileStream))
                {
                    for (int i = 0; i < variantCount; i++)
                    {
                        VariantInfo variantInfo = new VariantInfo();

                        // Each variant begins with its vary-header pairs, matching the order
                        // SaveEntity writes for a VariantInfo.
                        int count = variantsReader.ReadInt32();
                        for (int j = 0; j < count; j++)
                        {
                            string key = variantsReader.ReadString();
                            string val = variantsReader.ReadString();

                            variantInfo.VaryHeaders.Add(key, val);
                        }
                        variantInfo.Key = variantsReader.ReadString();

                        variantInfo.Size = variantsReader.ReadInt64();
                        variantInfo.IssueDate = new DateTime(variantsReader.ReadInt64());
                        variantInfo.LastFetched = new DateTime(variantsReader.ReadInt64());
                        variantInfo.LastModified = new DateTime(variantsReader.ReadInt64());
                        variantInfo.Expires = new DateTime(variantsReader.ReadInt64());
                        variantInfo.IsSetStale = variantsReader.ReadBoolean();
                        variantInfo.FetchCount = variantsReader.ReadInt32();
                        variantInfo.ParseHeaders(variantsReader.ReadString());

                        // Each variant adds to the counters while it is read, just as a plain
                        // record does.
                        _count++;
                        _totalSize += variantInfo.Size;

                        info.AddVariant(variantInfo);
                    }

                    variantsReader.Close();
                }
                fileStream.Close();
            }

            loadedResource = info;

            return true;
        }

        /// <summary>
        /// Divides by 1024.0 so the kilobyte figure keeps fractions. For example, 1536 bytes is
        /// logged as 1.5.
        /// </summary>
        public void ReportCacheSize()
        {
            Log.Debug("EntriesWindow", string.Format("Cache size: {0:0.##} Kb. Resource count: {1}", _totalSize / 1024.0, _count));
        }

        /// <summary>
        /// Runs on a thread-pool thread with the snapshot queued by Initialize. It reconciles
        /// variant parents against the files on disk, removes parents left empty, and then deletes
        /// store files that no record uses. Any other state argument just resets the running flag
        /// so that a later Initialize can start a new cleanup.
        /// </summary>
        private void CleanupStore(object stateInfo)
        {
            if (stateInfo == null || !(stateInfo is List<ResourceInfo>))
            {
                Interlocked.Exchange(ref CacheSocket.CleanupStarted, 0);
                return;
            }

            Log.Debug("EntriesWindow", "Cache cleanup started");
                
            // Files created or last written after this moment are never deleted by the sweep
            // below.
            DateTime startTime = DateTime.Now;

            // Holds full paths of every store file still in use; the sweep deletes only files not
            // on this list.
            List<string> entries = new List<string>();  // for saving all used files            
            List<ResourceInfo> deletionList = new List<ResourceInfo>(); // for removing from container

            List<ResourceInfo> infoList = stateInfo as List<ResourceInfo>;
            foreach (ResourceInfo info in infoList)
            {
                string storeName = info.StoreFileName;                
                if (info.Variants != null)
                {
                    // variant resource
                    List<VariantInfo> noStoreVariantList = new List<VariantInfo>(); // for removing variant resources
                    
                    // Variant files are checked only for parents whose own Size is 0. Variants
                    // whose store file is missing are collected for removal, and those whose file
                    // exists are recorded as in use.
                    if (info.Variants.Count > 0 && info.Size == 0L)
                    {
                        // empty parent
                        foreach (VariantInfo variant in info.Variants)
                        {
                            string variantStoreName = variant.StoreFileName;

                            if (!File.Exists(variantStoreName))
                            {
                                noStoreVariantList.Add(variant);
                            }
                            else
                            {                                
                                // Full paths are stored so they compare equal to FileInfo.FullName
                                // in the sweep.
                                entries.Add(Path.GetFullPath(variantStoreName));
                            }
                        }

                        // delete all list variants and adjust
                        int deletedCount = 0;
                        long deletedSize = 0;

                        foreach (VariantInfo deleteVariant in noStoreVariantList)
                        {
                            try                            
                            {
                                // The snapshot holds the same ResourceInfo objects as the
                                // dictionary, so removing a variant changes the live record, and
                                // the lock keeps that apart from other threads.
                                lock (_container)
                                {
                                    info.RemoveVariant(deleteVariant);
                                }
                                deletedCount++;
                                // Removed counts and sizes are summed and subtracted in one locked
                                // step below. A variant whose removal throws is logged and is not
                                // subtracted.
                                deletedSize += deleteVariant.Size;

                            }
                            catch (Exception exc)
                            {
                                Log.DebugFormat("EntriesWindow", "Error occured while deleting {0}. {1}", deleteVariant.Key, exc.Message);
                            }
                        }

                        if (deletedCount > 0)
                        {
                            lock (_container)
                            {
                                _count -= deletedCount;
                                _totalSize -= deletedSize;
                            }
                        }
                    }

                    try
                    {
                        // A parent with no variants left, either now or from the start, is queued
                        // for removal from the dictionary and its variant folder is deleted.
                        if (info.Variants.Count == 0)
                        {
                            // no variantes after adjusting - delete container and folder
                            deletionList.Add(info);
                            string folder = Helper.GetVariantFolder(info.Key);
                            if (Directory.Exists(folder))
                                Directory.Delete(folder, true);
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.DebugFormat("EntriesWindow", "Error while disposing unnecesary files/folder of variant resource {0}. {1}", info.Key, exc.Message);
                    }
                }
                else
                {
                    entries.Add(Path.GetFullPath(storeName));
                }
            }

            lock (_container)
            {
                foreach (ResourceInfo info in deletionList)
                {
                    // The count drops only for a parent whose size is above 0. The size is
                    // subtracted either way, which for a size-0 parent changes nothing.
                    if (info.Size > 0L)
                        _count--;
                    
                    _totalSize -= info.Size;

                    _container.Remove(info.Key);
                    Log.DebugFormat("EntriesWindow", "Delete resource from container {0}", info.Key);
                }
            }

            // http disk resource preparing too old - cleanup
            if (CacheSocket.GetInstance() != null)
            {
                // Every file under the store path, at any depth, is a candidate for deletion. A
                // failure to list the folder is logged, and the file sweep is then skipped.
                string storePath = CacheSocket.GetInstance().Options.StorePath;
                FileInfo[] files = null;
                try
                {                
                    DirectoryInfo dirInfo = new DirectoryInfo(storePath);                
                    files = dirInfo.GetFiles("*", SearchOption.AllDirectories);
                }
                catch (Exception exc)
                {
                    Log.DebugFormat("EntriesWindow", "Error while browsing cache store. {0}", exc.Message);
                }
                
                if (files != null)
                {
                    foreach (FileInfo file in files)
                    {
                        DateTime creationTime = file.CreationTime;
                        // A file is deleted only if both its creation time and last write time are
                        // at or before the start of the cleanup.
                        if (creationTime.Ticks <= startTime.Ticks)
                        {
                            if (file.LastWriteTime.Ticks <= startTime.Ticks)
                            {
                                string fileName = file.FullName;

                                try
                                {
                                    // Files named MAP_CACHE or MAP_VARIANTS at the end of their
                                    // path are kept even though no record lists them. Each failed
                                    // delete is logged and the sweep goes on.
                                    if (!entries.Contains(fileName) && !fileName.EndsWith("MAP_CACHE") && !fileName.EndsWith("MAP_VARIANTS"))
                                    {
                                        Log.DebugFormat("EntriesWindow", "Delete file {0} for cleanup.", fileName);
                                        File.Delete(fileName);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    Log.DebugFormat("EntriesWindow", "Error while deleting file {0}. {1}", fileName, exc.Message);
                                }
                            }
                        }
                    }
                }
                try
                {
                    DeleteEmptyDirectory(storePath);
                }
                catch (Exception exc)
                {
                    Log.DebugFormat("EntriesWindow", "Error while deleting empty folders of cache store. {0}", exc.Message);
                }
            }
            else
            {
                Log.Debug("EntriesWindow", "Error determining store path. Cache instance NULL.");
            }

            double timespent = (DateTime.Now - startTime).TotalSeconds;
            // Resetting the shared flag lets the next Initialize queue a new cleanup.
            Interlocked.Exchange(ref CacheSocket.CleanupStarted, 0);
            Log.DebugFormat("EntriesWindow", "Cleanup time: {0:0.00} s", timespent);
            ReportCacheSize();
        }

        /// <summary>
        /// Removes empty folders depth-first, so a parent left empty after its children go is
        /// removed in the same pass. A folder whose path ends with the temp folder name is skipped
        /// along with everything under it. rootDir itself is never deleted.
        /// </summary>
        private void DeleteEmptyDirectory(string rootDir)
        {
            foreach (string dir in Directory.GetDirectories(rootDir))
            {
                if (!dir.EndsWith(Helper.CACHE_TEMP_FOLDER_NAME))
                {
                    DeleteEmptyDirectory(dir);
                    if (Directory.GetFileSystemEntries(dir).Length == 0)
                    {
                        Directory.Delete(dir);
                    }
                }
            }
        }

        /// <summary>
        /// The terminated flag is checked before and after taking the snapshot. A Terminate that
        /// lands while the lock is being waited for still stops the write.
        /// </summary>
        public void SaveResourcesToFile()
        {
            if (_terminated)
                return;

            List<ResourceInfo> list = null;
            lock (_container)
            {
                // Only the list of values is copied under the lock. Records are written and
                // released outside it.
                list = new List<ResourceInfo>(_container.Values);
            }

            if (_terminated)
                return;

            Log.Info("EntriesWindow", "Saving resources to MAP_CACHE ...");
            string tmpFileName = Helper.GetTempFileName();
            
            Log.Debug("EntriesWindow", "Temp file created");
            FileStream stream = File.Open(tmpFileName, FileMode.Create, FileAccess.Write);
            // If anything throws before the move below, disposing the wrapper deletes the partial
            // temp file. After a successful move, no file exists at the temp name, so nothing is
            // deleted.
            using (FileWrapper tmp = new FileWrapper(stream))
            {
                MapWriter mapWriter = new MapWriter(stream);
                using (BinaryWriter writer = new BinaryWriter(mapWriter))
                {
                    writer.Write(MAP_FILE_VERSION);

                    foreach (EntityBase cur  in list)
                    {
                        SaveEntity(cur, writer);

                        ResourceInfo info = cur as ResourceInfo;
                        // A key's variant file is rewritten only when its list changed since the
                        // last save, as flagged by AddVaryResource and ModifyResource. Otherwise
                        // the existing file is kept as it is.
                        if (info != null && info.Variants != null && !info.SavedInCache)
                        {
                            // Save variants
                            string variantFileName = Helper.GetVariantMapFile(info.Key);
                            // OpenOrCreate does not truncate the file. The loader reads only as
                            // many variants as the main map records, so any older bytes past them
                            // are not read.
                            FileStream variantStream = File.Open(variantFileName, FileMode.OpenOrCreate, FileAccess.Write);
                            MapWriter variantWriter = new MapWriter(variantStream);
                            using (BinaryWriter variantBinaryWriter = new BinaryWriter(variantWriter))
                            {
                                foreach (VariantInfo variantInfo in info.Variants)
                                {
                                    SaveEntity(variantInfo, variantBinaryWriter);
                                    variantInfo.ReleaseRemoteData();
                                }
                                variantBinaryWriter.Close();
                            }
                            variantStream.Close();

                            info.SavedInCache = true;                               
                        }

                        if (cur != null)
                        {
                            cur.ReleaseRemoteData();
                        }
                    }

                    writer.Close();
                }

                Log.Debug("EntriesWindow", "Temp file closed and renamed");

                string storeFile = Helper.GetMapFileName();
                // The old map is deleted before the temp file takes its name, because File.Move
                // fails when the target already exists.
                File.Delete(storeFile);
                File.Move(tmpFileName, storeFile);
                Log.Debug("EntriesWindow", "MAP_CACHE saved.");
                ReportCacheSize();
            }
        }

        /// <summary>
        /// Writes one record in the layout LoadResource reads. A variant starts with its
        /// vary-header count and pairs. A ResourceInfo starts with its variant count, and a parent
        /// with variants stops after its key because its variants go into their own file. A plain
        /// record writes 0 and then the shared fields.
        /// </summary>
        private void SaveEntity(EntityBase resource, BinaryWriter writer)
        {
         
            if (resource is VariantInfo)
            {
                VariantInfo entry = resource as VariantInfo;
                writer.Write(entry.VaryHeaders.Count);
                foreach (string key in entry.VaryHeaders.Keys)
                {
                    writer.Write(key);
                    writer.Write(entry.VaryHeaders[key]);
                }
            }
            else if (resource is ResourceInfo)
            {
                ResourceInfo entry = resource as ResourceInfo;
                writer.Write((entry.Variants == null ? 0 : entry.Variants.Count));
                if (entry.Variants != null)
                {
                    // List of variants saved into different map file
                    writer.Write(entry.Key);                    
                    return;
                }
            }

            // Shared tail for plain records and variants: key, size, four dates as ticks, the
            // stale flag, the fetch count and the raw header text.
            writer.Write(resource.Key);

            writer.Write(resource.Size);
            writer.Write(resource.IssueDate.Ticks);
            writer.Write(resource.LastFetched.Ticks);
            writer.Write(resource.LastModified.Ticks);
            writer.Write(resource.Expires.Ticks);
            writer.Write(resource.IsSetStale);
            writer.Write(resource.FetchCount);
            writer.Write(resource.RawHeaders);
        }

        /// <summary>
        /// Returns a new list of the keys, so later changes to the index do not change it.
        /// </summary>
        public List<string> GetAllKeys()
        {
            List<string> list = new List<string>();
            foreach (string key in _container.Keys)
            {
                list.Add(key);                
            }

            return list;
        }

        /// <summary>
        /// Owns a temp file's stream. Dispose deletes the file at the stream's name if it still
        /// exists, and the finalizer path does nothing with the file.
        /// </summary>
        private class FileWrapper : IDisposable
        {
            private FileStream fileStream;
            private bool disposed = false;

            public FileWrapper(FileStream fileStream)
            {
                this.fileStream = fileStream;                
            }

            public void Dispose()
            {                
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        // The stream's name is read before the stream is disposed, and the file is
                        // deleted only after that, because a file still open through this stream
                        // may fail to delete.
                        if (File.Exists(this.fileStream.Name))
                        {
                            string fileName = fileStream.Name;
                            fileStream.Dispose();
                            File.Delete(fileName);
                        }
                    }

                    disposed = true;
                }
            }

            ~FileWrapper()
            {
                Dispose(false);
            }

        }
    }
}
