using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Data.Sqlite;
using System.Timers;
using Timer = System.Timers.Timer;

namespace GalreBex
{
    /// <summary>
    /// This is a type of DBCollection that deals with syncing its data with an external data source,
    /// e.g. a server. It also includes concepts that only make sense in the context of a remote syncing
    /// scheme: the last sync time, and syncing of deleted objects.
    /// </summary>
    public abstract class MutableDBCollection<T> : DBCollection<T>
        where T : MutableDBObject, new()
    {
        /// <summary>
        /// Delay in milliseconds with no further mutation before batched edits are written; each
        /// new mutation restarts it.
        /// </summary>
        const int BATCH_COMMIT_TIME         = 50;
        /// <summary>
        /// Static, so every collection of this closed generic type shares one lock around the batch
        /// write.
        /// </summary>
        private static object CommitLock    = new object();

        private Timer                   _CommitTimer;
        private string                  _Username = "";

        #region Public Variables

        [XmlIgnore]
        public override List<T> ObjectsToLoad
        {
            get;
            set;
        }

        [XmlIgnore]
        public override List<long> ObjectIDsToDelete
        {
            get;
            set;
        }

        [XmlElement("username")]
        public string Username
        {
            get
            {
                return _Username;
            }
            set
            {
                // it does not make sense for a login username to be uppercase
                value = value?.ToLower() ?? "";

                // Only a real change of user triggers the eviction and reload below; setting the
                // same name again costs nothing.
                if (_Username != value)
                {
                    // clear the negligible cache memory of all the data that is not applicable to the new user
                    var elements = Cache.GetFilteredCache("username", _Username).ToList();

                    foreach (var element in elements)
                        RemoveCachedObject(element);

                    // make sure it gets reloaded from the database
                    AllObjectsCached = false;

                    // save the username into the service class
                    _Username = value;

                    // load the objects that are the new user's
                    CacheAll();
                }
            }
        }

        #endregion

        #region Private Variables

        string SyncTimeParameterName
        {
            get
            {
                // One sync time is kept per collection type and per user, e.g. a collection type
                // "NotesCollection" for user "ann" reads "NotesCollection_SYNC_DATETIME_FOR_ann".
                return GetType().Name + "_SYNC_DATETIME_FOR_" + Username;
            }
        }

        // a set of objects to be updated in batches prior to being sent to the server
        private HashSet<T>              MutatedObjects { get; set; }

        private Timer                   CommitTimer
        {
            get
            {
                // Created on first use, so collections that never mutate never allocate a timer.
                if(_CommitTimer == null)
                {
                    // AutoReset is off, so the timer fires once per quiet period and is re-armed
                    // only by the next mutation.
                    _CommitTimer = new Timer()
                    {
                        AutoReset = false,
                        Interval = BATCH_COMMIT_TIME,
                    };
                    // Elapsed runs on a thread-pool thread, which is why the save takes
                    // CommitLock.
                    _CommitTimer.Elapsed += SaveMutatedObjects;
                }

                return _CommitTimer;
            }
        }

        // the last time an object update was submitted
        private string                  LastSyncAttempt { get; set; }

        // the last time that an update was submitted.
        // this will be updated upon successful server update receipt
        // and used for future queries upon subsequent app opens.
        [XmlElement("lastSyncDateTime")]
        public string LastSyncTime
        {
            get
            {
                // make sure we're getting the time for this username
                return Parameters.GetParameter(SyncTimeParameterName) ?? "";
            }
            set
            {
                // A time is persisted only when the same value is assigned twice in a row; the
                // first assignment only records it as a pending attempt. MergeUpdate relies on
                // this two-step handshake.
                if(LastSyncAttempt == value)
                {
                    Parameters.SaveParameter(SyncTimeParameterName, value);
                    LastSyncAttempt = null;
                }
                else
                    LastSyncAttempt = value;
            }
        }

        #endregion

        protected MutableDBCollection() : base()
        {
            // to prevent a race condition where list nullifies updates made to records within
            // updates must be stored discretely and only saved to the entire list in batches.
            MutatedObjects = new HashSet<T>();

            // cache notation to determine which additions belong to which user
            Cache.CreateNonUniqueCache("username");

            // delete everything and start over if the physical db has the wrong properties
            if (VersionUtil.NeedsDataReset)
                ResetSyncTime();
        }

        protected override void HandleDataReset()
        {
            base.HandleDataReset();

            ResetSyncTime();
        }

        /// <summary>
        /// Clears both the pending attempt and the stored value, so the next sync starts with an
        /// empty time.
        /// </summary>
        protected void ResetSyncTime()
        {
            LastSyncAttempt = null;
            Parameters.SaveParameter(SyncTimeParameterName, null);
        }

        // get all records from the lists that are not yet uploaded to the external data source
        protected IEnumerable<T> GetUnsyncedObjects()
        {
            return GetAllObjects().Where(o => !o.synced);
        }

        /// <summary>
        /// Deleted objects are never cached and get no mutation handler, so edits to them are not
        /// batched.
        /// </summary>
        protected override void CacheObject(T obj)
        {
            if (obj.deleted) return;

            // subscribe to the ObjectMutated event for this object so we know when to save and send it to the server
            obj.ObjectMutated += StartMutationTimeout;

            base.CacheObject(obj);
        }
                

        protected override void RemoveCachedObject(long objId)
        {
            // get a reference to the base object to remove from the cache
            Cache.IntegralCache.TryGetValue(objId, out var obj);

            // unsubscribe to the ObjectMutated event because we no longer need to save/send it to the server
            if (obj != null)
            {
                // Unsubscribing keeps an evicted object from pushing saves for a user who is no
                // longer active.
                obj.ObjectMutated -= StartMutationTimeout;
            
                base.RemoveCachedObject(objId);
            }
        }

        protected void DeleteObject(T obj)
        {
            if (obj is null) return;

            // Equal created and modified times mean the record was never edited after creation, so
            // together with unsynced it can be dropped outright.
            if(!obj.synced && obj.dateTimeCreated == obj.dateTimeModified)
            {
                // the object hasn't been synced yet and since it was never modified,
                // there is no point in ever sending it to the server
                // we can save time by deleting it here before it is even submitted
                DeleteFromTable(obj.ID);
            }
            else
            {
                // Setting deleted raises ObjectMutated, which queues the tombstone for the batch
                // save before the object leaves the cache.
                obj.deleted = true;
                // remove the object from the in-memory cache, since it's not supposed to be interacted with again
                RemoveCachedObject(obj.ID);
            }
        }

        /// <summary>
        /// Gets all data of this type already on the device, specific to the current user.
        /// If not all data has been retrieved yet, run a selection query.
        /// </summary>
        public override void CacheAll()
        {
            if (!AllObjectsCached)
            {
                // Rows with an empty username are guest data and are loaded for every user
                // alongside that user's own rows.
                const string commandFormat = "SELECT * FROM {0} WHERE deleted = 0 AND (username = '{1}' OR username = '');";

                // Doubling single quotes escapes the name inside the SQL string literal, e.g.
                // o'neil becomes o''neil.
                RunQuery(string.Format(commandFormat, TableName, Username.Replace("'", "''")));

                AllObjectsCached = true;
            }
        }

        /// <summary>
        /// Returns all T objects from the in-memory cache that are specific to the current user.
        /// </summary>
        public override IEnumerable<T> GetAllObjects()
        {
            CacheAll();

            // A signed-out user has an empty Username, so this group already holds the guest rows
            // and is not concatenated twice.
            var privateCaches = Cache.GetFilteredCache("username", Username);
            
            // add the items that are owned by nobody for the time being, until the user "claims" this guest data
            if (!string.IsNullOrEmpty(Username))
              return Cache.GetFilteredCache("username", "").Concat(privateCaches);
            else
              return privateCaches;
        }

        // when an object is mutated, batch its updates
        private void StartMutationTimeout(object sender, EventArgs args)
        {
            // Stopping first and starting at the end restarts the quiet period, so a burst of
            // edits ends in one save.
            CommitTimer.Stop();

            // get the mutated instance (the new one in the dict) and
            // save it to the dictionary that is holding batched updates
            var mObj = sender as T;

            // The object is removed and re-cached so every cache group is rebuilt from its current
            // values, e.g. a changed username moves it to the new user's group.
            RemoveCachedObject(mObj.ID);

            lock (CommitLock)
                MutatedObjects.Add(mObj);
            CacheObject(mObj);

            CommitTimer.Start();
        }

        // when the timer has stopped, save all batched mutations to the database as a single update
        private void SaveMutatedObjects(object sender, ElapsedEventArgs args)
        {
            lock (CommitLock)
            {
                if (MutatedObjects.Any())
                {
                    // The set is swapped out inside the lock so mutations arriving during the
                    // write go into a fresh batch.
                    var updates = MutatedObjects;

                    // reinstantiate the mutation queue
                    MutatedObjects = new HashSet<T>();

                    // One transaction for the whole batch; on any failure every row in it is
                    // rolled back and the exception propagates to the timer thread.
                    Database.BeginTransaction();

                    try
                    {
                        // update them all at once using a transaction to make it much faster
                        // from a backward-facing perspective, so we don't skip an item when we press delete
                        for (int i = updates.Count() - 1; i >= 0; i--)
                        {
                            SaveRecord(updates.ElementAt(i));
                            updates.Remove(updates.ElementAt(i));
                        }

                        Database.CommitTransaction();
                    }
                    catch (Exception)
                    {
                        Database.RollbackTransaction();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Retreives a list of the IDs of all deleted objects.
        /// This includes ones that have not been uploaded yet.
        /// Calling this method will combine both sets and return them as one.
        /// </summary>
        protected IEnumerable<long> GetDeletedObjectIDs()
        {
            // Deletions still waiting in the batch are not in the table yet, so they are collected
            // from memory first.
            HashSet<long> deletedObjects;
            lock (CommitLock)
                deletedObjects = MutatedObjects.Where(o => o.deleted).Select(o => o.ID).ToHashSet();

            try
            {
                // run a query that gets each deleted ID that belongs to the active user and not update the server yet
                const string commandFormat = "SELECT {0} FROM {1} WHERE username = '{2}' AND deleted = 1 AND {0} != 0;";

                var command = string.Format(commandFormat, PrimaryKey, TableName, Username.Replace("'", "''"));

                // combine the lists of deleted objects from the database
                foreach (SqliteDataReader idReader in Database.ExecuteQuery(command, null))
                    deletedObjects.Add(idReader.GetInt64(idReader.GetOrdinal(PrimaryKey)));
            }
            catch (Exception ex)
            {
                // A query failure is logged and only the in-memory deletions are returned.
                Logger.Error(ex, "SQL ERROR (" + this.TableName + "->GetAllObjects())");
            }

            return deletedObjects;
        }

        /// <summary>
        /// Updates the collection from a given model received from the server.
        /// </summary>
        public override void MergeUpdate(DBCollection<T> UpdatedModel = null)
        {

            if (UpdatedModel is MutableDBCollection<T> uModel)
            {
                try
                {
                    // for the purpose of separating local data from server data, we'll just say they were the same
                    // this means that we will not get any new updates moving forward if we don't save the most recent one
                    LastSyncTime = uModel.LastSyncAttempt;
                    base.MergeUpdate(uModel);
                    // Second assignment with the same value persists it, but only after the base
                    // merge succeeded; if it throws, the data and sync time are reset.
                    LastSyncTime = LastSyncAttempt;
                }
                catch (Exception)
                {
                    HandleDataReset();
                    throw;
                }
            }
        }
    }
}
