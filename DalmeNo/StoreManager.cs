/*
 * Keeps a window of cached resources within a size limit and saves their info in the background.
 * Initialize prepares the window, attaches the adding and deleting handlers and starts a thread
 * that saves resource info every three minutes; Terminate detaches the handlers, stops that thread
 * and shuts the window down. Before a resource is added, ResourceAdding checks the estimated total
 * against the configured limit and deletes least recently fetched entries until enough space is
 * freed. Lookups by key return the resource itself or, when it has variants, the variant whose
 * Vary headers match the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalmeNo
{
    /// <summary>
    /// Class for managing resource store, it's a wrapper over Window which adds
    /// storage size limitiation management and ordering.
    /// </summary>
    internal class StoreManager
    {
        /// <summary>
        /// Milliseconds between saves: 3 * 60 * 1000 = 180000, three minutes.
        /// </summary>
        static int SAVEUP_INTERVAL = 3 * 60 * 1000;

        EntitiesWindow _loadedEntries;
        System.Threading.Thread _resourceInfoSaver;
        bool _initialized;

        public StoreManager()
        {
            _loadedEntries = new EntitiesWindow();
            _resourceInfoSaver = new System.Threading.Thread(DoSavingJob);
        }

        /// <summary>
        /// Handlers are attached before the saving thread starts; the thread's loop depends on
        /// _initialized already being true when it starts. A running store is left as it is.
        /// </summary>
        public void Initialize()
        {
            // A second call returns at once, so handlers are attached once and the thread is
            // started once.
            if (_initialized)
                return;
            _loadedEntries.Initialize();
            _loadedEntries.ResourceAdding += ResourceAdding;
            _loadedEntries.ResourceDeleted += ResourceDeleted;
            _initialized = true;
            _resourceInfoSaver.Start();
        }

        private void DoSavingJob()
        {
            // Terminate clears _initialized before aborting the thread, so the loop ends; the
            // abort's exception is caught below so it is not logged as a failure.
            while (_initialized)
            {
                try
                {
                    System.Threading.Thread.Sleep(SAVEUP_INTERVAL);
                    _loadedEntries.SaveResourcesToFile();
                }
                catch (System.Threading.ThreadAbortException) 
                {
                    // Expected and valid exception
                }
                catch (Exception e)
                {
                    Log.DebugFormat("StoreManager", "Exception occured on saving thread. Message: {0} {1}", e.Message, e.StackTrace);
                }
            }
        }

        //#####################################################################################
        private void ResourceAdding(EntitiesWindow sender, EntityBase resource)
        {
            // Sizes are summed in bytes and the estimate is in kilobytes, which is how it is
            // compared with MaxStoreSize. Example: 900 KB stored plus a 200 KB resource gives
            // 1100; with a limit of 1000 the oldest entries are removed until at least 100 KB are
            // counted for cleanup.
            long resourceSize = resource.Size;
            long totalCurrent = _loadedEntries.TotalSize;
            long totalEstimated = (totalCurrent + resourceSize) / 1024;
            Log.DebugFormat("StoreManager", "Adding resource of {0:0.##} Kb", (double)resourceSize / 1024);

            if (CacheSocket.GetInstance() == null)
            {
                Log.Debug("StoreManager", "Unabe to get cache socket instance, cancelling adding resource");
                return;
            }
            var maxCacheSize = CacheSocket.GetInstance().Options.MaxStoreSize;
            //if limit is established, check if it's going to be exceedet
            if (maxCacheSize > 0 && totalEstimated > maxCacheSize)
            {
                //order resources by fetch time
                List<EntityBase> items = OrderEntrisByFetchTime();

                long amountToCleanup = 0;
                int indexUpTo = 0;
                // Entries are taken in order from the least recently fetched; the loop stops when
                // the gathered size covers the excess or the list runs out.
                while (amountToCleanup / 1024 < totalEstimated - maxCacheSize && indexUpTo < items.Count)
                {
                    amountToCleanup += items[indexUpTo].Size;
                    indexUpTo++;
                }

                if (indexUpTo > 0)
                {
                    //send request to delete resources due to size limitation
                    long frSizeTotal = 0;
                    for (int i = 0; i < indexUpTo; i++)
                    {
                        try
                        {
                            // Only sizes of entries the window reports as deleted add to the freed
                            // total; a failing deletion is logged and the next entry is tried,
                            // while the logged count is indexUpTo regardless of failures.
                            if (_loadedEntries.DeleteResource(items[i]) == true)
                                frSizeTotal += items[i].Size;
                        }
                        catch (Exception e)
                        {
                            Log.InfoFormat("StoreManager", "Exception while cache cleanup. {0}\r\n{1}", e.Message, e.StackTrace);
                        }
                    }
                    Log.DebugFormat("StoreManager", "Resources eliminated after adding. Size {0:0.##} Kb, count {1}", (double)frSizeTotal / 1024, indexUpTo);
                }
            }
        }

        //#####################################################################################
        private List<EntityBase> OrderEntrisByFetchTime()
        {
            Log.DebugFormat("StoreManager", "Ordering start.");
            List<EntityBase> list = _loadedEntries.GetAllResources();
            if (list.Count > 0)
            {
                // Sorts in place, ascending by LastFetched ticks, so index 0 holds the least
                // recently fetched entry; an empty list is not sorted.
                QuickSortTicks(list, 0, list.Count - 1);
            }
            Log.Debug("StoreManager", "Ordering finished.");
            return list;
        }

        //#####################################################################################
        private void QuickSortTicks(List<EntityBase> list, int left, int right)
        {
            // Partition returns the start of the right part, so [left, pivot-1] and [pivot, right]
            // are sorted separately and single-element ranges are not recursed into.
            int pivot = Partition(list, left, right);
            if (left < pivot - 1)
            {
                QuickSortTicks(list, left, pivot - 1);
            }
            if (pivot < right)
            {
                QuickSortTicks(list, pivot, right);
            }
        }

        //#####################################################################################
        private int Partition(List<EntityBase> list, int left, int right)
        {
            int i = left;
            int j = right;
            EntityBase tmp;
            // The pivot is the ticks value of the middle element, taken before any swap.
            long pivot = list[(left + right) / 2].LastFetched.Ticks;

            // The scans go on while the indexes meet, so the element where they meet is compared
            // with the pivot too.
            while (i <= j)
            {
                // Each scan stops at an element equal to the pivot at the latest, so i and j stay
                // within the range while elements smaller than the pivot move left and larger ones
                // right.
                while (list[i].LastFetched.Ticks < pivot)
                {
                    i++;
                }
                while (list[j].LastFetched.Ticks > pivot)
                {
                    j--;
                }

                if (i <= j)
                {
                    tmp = list[j];
                    list[j] = list[i];
                    list[i] = tmp;
                    i++;
                    j--;
                }
            }
            return i;
        }

        //#####################################################################################
        private int FindPos(List<EntityBase> sortedList, long searchedTicks, int start, int end)
        {
            // Returns an insertion position for searchedTicks in a list sorted ascending by
            // LastFetched. Example: ticks 10, 20, 30, 40 and 25 over 0..3: middle 1 (20) is
            // smaller, so 1..3; middle 2 (30) is larger, so 1..2; 25 is not above 30 but is above
            // 20, giving 2.
            if (end <= start)
            {
                return end + 1;
            }
            else if (start + 1 == end)
            {
                if (searchedTicks > sortedList[end].LastFetched.Ticks)
                {
                    return end + 1;
                }
                else if (searchedTicks > sortedList[start].LastFetched.Ticks)
                {
                    return end;
                }
                else
                {
                    return start;
                }
            }
            else
            {
                int middle = (start + end) / 2;
                long middleTicks = sortedList[middle].LastFetched.Ticks;
                if (middleTicks == searchedTicks)
                {
                    // An exact match returns that index directly, so equal ticks insert at the
                    // found element.
                    return middle;
                }
                else if (middleTicks < searchedTicks)
                {
                    return FindPos(sortedList, searchedTicks, middle, end);
                }
                else
                {
                    return FindPos(sortedList, searchedTicks, start, middle);
                }
            }
        }

        //#####################################################################################
        private void ResourceDeleted(EntitiesWindow sender, string key, int resourceSize)
        {
        }

        //#####################################################################################
        public void Terminate()
        {
            _loadedEntries.ResourceAdding -= ResourceAdding;
            _loadedEntries.ResourceDeleted -= ResourceDeleted;
            _initialized = false;
            _resourceInfoSaver.Abort();
            _loadedEntries.Terminate();
        }

        //#####################################################################################
        internal void ClearResources()
        {
            _loadedEntries.Clear();
        }

        //#####################################################################################
        public bool ResourceExists(string key)
        {
            return _loadedEntries.ResourceExists(key);
        }

        //#####################################################################################
        public EntityBase RetrieveResource(string key, Dictionary<string, string> reqHeaders)
        {
            ResourceInfo resInfo = _loadedEntries.RetrieveResource(key);
            if (resInfo == null)
            {
                return null;
            }

            // The response time is stamped on the stored entry before any variant is chosen.
            resInfo.ResponseTime = DateTime.Now;
            //if no variants exist for this resource then simply return access info
            if (resInfo.Variants == null)
            {
                return resInfo;
            }

            // The first variant whose Vary headers match the request wins; if none match, null is
            // returned even though the resource exists.
            foreach (VariantInfo info in resInfo.Variants)
            {
                //variant of current resource is found
                if (MessageInspector.AreVaryHeadersMatching(reqHeaders, info.VaryHeaders) == true)
                {
                    info.ResponseTime = DateTime.Now;
                    return info;
                }
            }
            return null;
        }

        //#####################################################################################
        public ResourceInfo RetrieveRawResource(string key)
        {
            // Raw entries are handed out only when no cache socket instance exists or it is
            // read-only; otherwise this returns null.
            if (CacheSocket.GetInstance() != null && CacheSocket.GetInstance().Options.ReadOnly == false)
            {
                return null;
            }

            return _loadedEntries.RetrieveResource(key);
        }

        //#####################################################################################
        /// <summary>
        /// Adds specified resource to cache.
        /// A variant is added to the resource it belongs to; a plain resource is added
        /// only if no resource with the same key exists yet.
        /// </summary>
        public void AddResource(EntityBase resource)
        {
            if (resource == null)
            {
                return;
            }

            //if variant is being added
            if (resource is VariantInfo)
            {
                _loadedEntries.AddVaryResource(resource.Key, resource as VariantInfo);
            }
            //if resource is being added then we just build a simple access entry with for such object
            else
            {
                // An existing key is kept as it is, so adding the same plain resource twice leaves
                // the first entry in place.
                if (_loadedEntries.ResourceExists(resource.Key) == true)
                {
                    return;
                }

                _loadedEntries.AddResource(resource.Key, resource as ResourceInfo);
            }
        }

        //#####################################################################################
        /// <summary>
        /// Updates stored resource. In case only headers are going to be updated (304) no data is flushed
        /// to fs, otherwise also data is saved (if data is ready)
        /// </summary>
        public void UpdateResource(EntityBase newVersion, bool headersOnly)
        {
            // Updates for keys not in the window are ignored; the headers-only path merges headers
            // (the plain-resource merge also passes the stale flag), while the other path hands
            // the whole new version to the window.
            if (_loadedEntries.ResourceExists(newVersion.Key) == false)
            {
                return;
            }

            if (headersOnly == true)
            {
                if (newVersion is VariantInfo)
                {
                    _loadedEntries.MergeVariantHeaders(newVersion as VariantInfo);
                }
                else
                {
                    _loadedEntries.MergeResourceHeaders(newVersion.Key, newVersion.Headers, newVersion.IsSetStale);
                }
            }
            else
            {
                _loadedEntries.ModifyResource(newVersion);
            }
        }

        public List<string> GetAllResourceKeys()
        {
            return _loadedEntries.GetAllKeys();
        }

        public int GetItemsCount()
        {
            return _loadedEntries.Count;
        }

        public long GetTotalSize()
        {
            return _loadedEntries.TotalSize;
        }
    }
}
