/*
 * Holds in-memory indexes over the objects of one DBCollection, each keyed by a property read
 * through a reflected accessor. There is at most one unique index for integral keys (long, int,
 * short, byte, all widened to long) and one for any other key type. The primary ID index fills one
 * of those two slots when the cache is built. Any number of grouped indexes map a property value
 * to the set of objects sharing it. CacheObject and RemoveCachedObject keep every index in step,
 * and the grouped lookups call the owning collection's CacheAll before they read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GalreBex
{
    /// <summary>
    /// Collection of dictionaries that serve as a multi-key cache for a strongly typed collection.
    /// </summary>
    public class ZCache<T>
        where T : DBObject, new()
    {
        /// <summary>
        /// The owning collection. It supplies the primary key name and index creation, and its
        /// CacheAll is run before grouped lookups.
        /// </summary>
        private DBCollection<T>                                                                                     TableControl    { get; set; }

        public Dictionary<long, T>                                                                                  IntegralCache   { get => UniqueIntegralCache.Item1; }
        /// <summary>
        /// Item1 is the key-to-object map, Item2 reads an object's key, and Item3 is the property
        /// or column name reported by TryGetValue. UniqueObjectCache uses the same layout.
        /// </summary>
        protected Tuple<Dictionary<long, T>             , Func<T, long>                      , string>              UniqueIntegralCache { get; set; }
        /// <summary>
        /// Grouped caches keyed by property name. Each holds a map from a property value to the set
        /// of objects with that value, plus the accessor that reads the value.
        /// </summary>
        protected Dictionary<string, Tuple<Dictionary<long, HashSet<T>>                      , Func<T, long>>>      GroupedIntegralCaches { get; set; }

        public Dictionary<object, T>                                                                                ObjectCache { get => UniqueObjectCache.Item1; }
        protected Tuple<Dictionary<object, T>           , Func<T, object>                    , string>              UniqueObjectCache { get; set; }
        protected Dictionary<string, Tuple<Dictionary<object, HashSet<T>>                    , Func<T, object>>>    GroupedObjectCaches { get; set; }

        /// <summary>
        /// TableControl has to be assigned before CreatePrimaryCache, because that method reads
        /// TableControl.PrimaryKey.
        /// </summary>
        public ZCache(DBCollection<T> dbControl)
        {
            TableControl = dbControl;

            CreatePrimaryCache();

            GroupedIntegralCaches   = new Dictionary<string, Tuple<Dictionary<long, HashSet<T>>, Func<T, long>>>();
            GroupedObjectCaches     = new Dictionary<string, Tuple<Dictionary<object, HashSet<T>>, Func<T, object>>>();
        }

        #region Type Abstraction Methods

        private Func<T, long>   GetIntegralAccessor(PropertyInfo pInfo)
        {
            // Only a long getter binds as is; int, short and byte getters are widened.
            if (pInfo.PropertyType != typeof(long))
                return t => Convert.ToInt64(pInfo.GetValue(t));
            return (Func<T, long>)Delegate.CreateDelegate(typeof(Func<T, long>), pInfo.GetMethod);
        }

        private Func<T, object> GetObjectAccessor(PropertyInfo pInfo)
        {
            // A value-type getter cannot bind to a delegate returning object, so its value is boxed.
            if (pInfo.PropertyType.IsValueType)
                return t => pInfo.GetValue(t);
            return (Func<T, object>)Delegate.CreateDelegate(typeof(Func<T, object>), pInfo.GetMethod);
        }

        #endregion

        #region Public Cache Access Methods

        /// <summary>
        /// Only one unique cache is enumerated, with the integral one preferred. Both hold the same
        /// objects whenever CacheObject filled them together, so reading one is enough.
        /// </summary>
        public IEnumerable<T> GetCachedObjects()
        {
            if (UniqueIntegralCache != null)
                return UniqueIntegralCache.Item1.Select(t => t.Value);
            if (UniqueObjectCache != null)
                return UniqueObjectCache.Item1.Select(t => t.Value);
            return Enumerable.Empty<T>();
        }

        public bool TryGetValue(object id, out T obj)
        {
            return TryGetValue(id, out obj, out _);
        }

        /// <summary>
        /// A boxed long, int, short or byte goes to the integral cache when it exists; for example
        /// an int 5 is looked up as 5L, and the object cache is not consulted even on a miss. Any
        /// other key type, or any key when there is no integral cache, is looked up in the object
        /// cache. With neither cache present, it returns false with a default object and a null
        /// name.
        /// </summary>
        public bool TryGetValue(object id, out T obj, out string propertyName)
        {
            if (UniqueIntegralCache != null)
            {
                if (id is long || id is int || id is short || id is byte)
                {
                    propertyName = UniqueIntegralCache.Item3;

                    long castID = Convert.ToInt64(id);

                    return UniqueIntegralCache.Item1.TryGetValue(castID, out obj);
                }
            }

            if (UniqueObjectCache != null)
            {
                propertyName = UniqueObjectCache.Item3;
                return UniqueObjectCache.Item1.TryGetValue(id, out obj);
            }

            propertyName = null;
            obj = default(T);
            return false;
        }

        #endregion

        #region Cache Creation

        /// <summary>
        /// The ID property's type picks the slot: an integral ID takes UniqueIntegralCache,
        /// anything else takes UniqueObjectCache. Either way the key is read with t.ID and labelled
        /// with the collection's primary key name rather than "ID".
        /// </summary>
        private void CreatePrimaryCache()
        {
            var pInfo = DBObject.GetPropertyInfo<T>("ID");
            var propertyType = pInfo.PropertyType;

            // this is the primary ID every type is guaranteed to implement
            var PrimaryKey = TableControl.PrimaryKey;

            if (propertyType == typeof(long) || propertyType == typeof(int) || propertyType == typeof(short) || propertyType == typeof(byte))
            {
                UniqueIntegralCache = new Tuple<Dictionary<long, T>, Func<T, long>, string>
                    (new Dictionary<long, T>(), t => t.ID, PrimaryKey);
                return;
            }
            UniqueObjectCache = new Tuple<Dictionary<object, T> , Func<T, object>, string>
                (new Dictionary<object, T>(), t => t.ID, PrimaryKey);
        }

        /// <summary>
        /// Each key category has exactly one slot. A second unique cache of the same category
        /// throws, so when the primary ID is integral, only a non-integral property can get a
        /// unique cache, and the reverse. On success, a unique database index is also requested for
        /// the column.
        /// </summary>
        public void CreateUniqueCache(string propertyName)
        {
            var pInfo = DBObject.GetPropertyInfo<T>(propertyName);
            var propertyType = pInfo.PropertyType;

            if (propertyType == typeof(long) || propertyType == typeof(int) || propertyType == typeof(short) || propertyType == typeof(byte))
            {
                if (UniqueIntegralCache == null)
                {
                    var accessor = GetIntegralAccessor(pInfo);

                    if (accessor != null)
                    {
                        UniqueIntegralCache = new Tuple<Dictionary<long, T>, Func<T, long>, string>
                            (new Dictionary<long, T>(), accessor, propertyName);
                        TableControl.CreateIndex(propertyName, unique: true);
                    }
                    else
                        throw new ArgumentException("ZCache -> CreateUniqueCache(" + propertyName + "): No property exists with this name in " + typeof(T) + ".");
                }
                else
                    throw new ArgumentException("ZCache -> CreateUniqueCache(" + propertyName + "): A unique cache for the type " + propertyType + " already exists.");
            }
            else
            {
                if (UniqueObjectCache == null)
                {
                    var accessor = GetObjectAccessor(pInfo);

                    if (accessor != null)
                    {
                        UniqueObjectCache = new Tuple<Dictionary<object, T>, Func<T, object>, string>
                            (new Dictionary<object, T>(), accessor, propertyName);
                        TableControl.CreateIndex(propertyName, unique: true);
                    }
                    else
                        throw new ArgumentException("ZCache -> CreateUniqueCache(" + propertyName + "): No property exists with this name in " + typeof(T) + ".");
                }
                else
                    throw new ArgumentException("ZCache -> CreateUniqueCache(" + propertyName + "): A unique cache for the type " + propertyType + " already exists.");
            }
        }

        /// <summary>
        /// The grouped map starts empty and is filled only as objects pass through CacheObject.
        /// Dictionary.Add throws if a grouped cache with this property name already exists in the
        /// same category.
        /// </summary>
        public void CreateNonUniqueCache(string propertyName)
        {
            var pInfo           = DBObject.GetPropertyInfo<T>(propertyName);
            var propertyType    = pInfo.PropertyType;

            Func<T, long> intAccessor;
            Dictionary<long, HashSet<T>> intCache;
            if (propertyType == typeof(long) || propertyType == typeof(int) || propertyType == typeof(short) || propertyType == typeof(byte))
            {
                intAccessor = GetIntegralAccessor(pInfo);

                if (intAccessor != null)
                {
                    intCache = new Dictionary<long, HashSet<T>>();
                    GroupedIntegralCaches.Add(propertyName, new Tuple<Dictionary<long, HashSet<T>>, Func<T, long>>
                        (intCache, intAccessor));
                }
                else
                    throw new ArgumentException("ZCache -> CreateUniqueCache(" + propertyName + "): No property exists with this name in " + typeof(T) + ".");
            }
            else
            {
                Func<T, object> objAccessor;
                Dictionary<object, HashSet<T>> objCache;

                objAccessor = GetObjectAccessor(pInfo);

                if (objAccessor != null)
                {
                    objCache = new Dictionary<object, HashSet<T>>();
                    GroupedObjectCaches.Add(propertyName, new Tuple<Dictionary<object, HashSet<T>>, Func<T, object>>
                        (objCache, objAccessor));
                }
                else
                    throw new ArgumentException("ZCache -> CreateUniqueCache(" + propertyName + "): No property exists with this name in " + typeof(T) + ".");
            }
        }

        #endregion

        #region Cache Retreival

        /// <summary>
        /// Callers get the live set held by the index, not a copy, so it changes as objects are
        /// cached or removed. A value that has never been seen yields a fresh empty set that is not
        /// stored. A string argument binds to this overload, while an int or long argument binds to
        /// the long overload below.
        /// </summary>
        public HashSet<T> GetFilteredCache(string propertyName, object id)
        {
            // Only grouped caches for non-integral properties are searched. An unknown name, or
            // one registered as integral, throws instead of returning an empty set.
            if (GroupedObjectCaches.TryGetValue(propertyName, out var aggregateCache))
            {
                // The collection's CacheAll runs before the read, so the index reflects every
                // object the collection loads rather than only those cached so far.
                TableControl.CacheAll();

                aggregateCache.Item1.TryGetValue(id, out var filteredCache);

                return filteredCache ?? new HashSet<T>();
            }

            throw new ArgumentException("DBCollection -> GetFilteredAggregateCache(" + propertyName + ", " + id + "): The requested property cache does not exist.");
        }

        public HashSet<T> GetFilteredCache(string propertyName, long id)
        {
            if (GroupedIntegralCaches.TryGetValue(propertyName, out var aggregateCache))
            {
                TableControl.CacheAll();

                aggregateCache.Item1.TryGetValue(id, out var filteredCache);

                return filteredCache ?? new HashSet<T>();
            }

            throw new ArgumentException("DBCollection -> GetFilteredAggregateCache(" + propertyName + ", " + id + "): The requested property cache does not exist.");
        }

        /// <summary>
        /// Returns the whole live grouped map for this property, not a copy, after the collection's
        /// CacheAll has run.
        /// </summary>
        public Dictionary<object, HashSet<T>> GetObjectCache(string propertyName)
        {
            if (GroupedObjectCaches.TryGetValue(propertyName, out var aggregateCache))
            {
                TableControl.CacheAll();

                return aggregateCache.Item1;
            }

            throw new ArgumentException("DBCollection -> GetAggregateCache(" + propertyName + "): The requested property cache does not exist.");
        }

        public Dictionary<long, HashSet<T>> GetIntegralCache(string propertyName)
        {
            if (GroupedIntegralCaches.TryGetValue(propertyName, out var aggregateCache))
            {
                TableControl.CacheAll();

                return aggregateCache.Item1;
            }

            throw new ArgumentException("DBCollection -> GetAggregateCache(" + propertyName + "): The requested property cache does not exist.");
        }

        /// <summary>
        /// The overload is picked by which category registered the property. For an integral group,
        /// the value is converted to long first, so a value of int 3 looks up key 3L. Any other
        /// name goes to the object overload, which throws if no object group has that name.
        /// </summary>
        public void ClearFilteredCache(string propertyName, object propertValue)
        {
            var targets = GroupedIntegralCaches.ContainsKey(propertyName) ? GetFilteredCache(propertyName, Convert.ToInt64(propertValue)) : GetFilteredCache(propertyName, propertValue);

            // clear it backwards
            for (int i = targets.Count() - 1; i >= 0; i--)
                RemoveCachedObject(targets.ElementAt(i).ID);
        }

        #endregion

        #region Cache Modification

        /// <summary>
        /// Only contents are emptied. Every registered grouped property stays registered, so new
        /// objects are indexed by the same properties afterwards.
        /// </summary>
        public void Clear()
        {
            if (UniqueIntegralCache != null)
                UniqueIntegralCache.Item1.Clear();
            if (UniqueObjectCache != null)
                UniqueObjectCache.Item1.Clear();

            foreach (var cachePair in GroupedIntegralCaches)
                cachePair.Value.Item1.Clear();

            foreach (var cachePair in GroupedObjectCaches)
                cachePair.Value.Item1.Clear();
        }

        /// <summary>
        /// The unique caches use Dictionary.Add, so an object whose key is already present throws
        /// ArgumentException before any grouped set is touched. Callers remove an object before
        /// re-adding it for that reason.
        /// </summary>
        public void CacheObject(T obj)
        {
            if (UniqueIntegralCache != null)
                UniqueIntegralCache.Item1               .Add(UniqueIntegralCache.Item2(obj), obj);
            if (UniqueObjectCache != null)
                UniqueObjectCache.Item1                 .Add(UniqueObjectCache.Item2(obj), obj);

            foreach (var aggregateCache in GroupedIntegralCaches)
            {
                var cache           = aggregateCache.Value.Item1;
                var aggregateKey    = aggregateCache.Value.Item2(obj);

                // A group's set is created the first time its value appears. Because the sets are
                // HashSets, adding the same object twice leaves it listed once.
                if (!cache.TryGetValue(aggregateKey, out var subcache))
                {
                    subcache        = new HashSet<T>();
                    cache.Add(aggregateKey, subcache);
                }
                subcache            .Add(obj);
            }

            foreach(var aggregateCache in GroupedObjectCaches)
            {
                var cache           = aggregateCache.Value.Item1;
                var aggregateKey    = aggregateCache.Value.Item2(obj);

                if (!cache.TryGetValue(aggregateKey, out var subcache))
                {
                    subcache        = new HashSet<T>();
                    cache.Add(aggregateKey, subcache);
                }
                subcache            .Add(obj);
            }
        }

        /// <summary>
        /// The object found under its integral key is used to compute its key in every other index,
        /// so it is removed from all of them. An ID that is not cached does nothing at all.
        /// </summary>
        public void RemoveCachedObject(long objId)
        {
            if (UniqueIntegralCache.Item1.Remove(objId, out var obj))
            {
                // if there exists a mapping between an integral and an object, remove its mapped object
                if (UniqueObjectCache != null)
                {
                    var objKey = UniqueObjectCache.Item2(obj);
                    UniqueObjectCache.Item1.Remove(objKey);
                }

                foreach (var aggregateCache in GroupedIntegralCaches)
                {
                    var cache           = aggregateCache.Value.Item1;
                    var aggregateKey    = aggregateCache.Value.Item2(obj);

                    // Grouped sets are located with the object's current property value. After
                    // emptying, a set stays in its map under that key.
                    cache.TryGetValue(aggregateKey, out var subcache);
                    subcache            ?.Remove(obj);
                }
                foreach (var aggregateCache in GroupedObjectCaches)
                {
                    var cache           = aggregateCache.Value.Item1;
                    var aggregateKey    = aggregateCache.Value.Item2(obj);

                    cache.TryGetValue(aggregateKey, out var subcache);
                    subcache            ?.Remove(obj);
                }
            }
        }

        /// <summary>
        /// Mirrors the integral overload, starting from the object-keyed unique cache and then
        /// clearing the integral entry and every grouped set for the object that was found.
        /// </summary>
        public void RemoveCachedObject(object objId)
        {
            if (UniqueObjectCache.Item1.Remove(objId, out var obj))
            {
                // if there exists a mapping between an integral and an object, remove its mapped object
                if (UniqueIntegralCache != null)
                {
                    var objKey = UniqueIntegralCache.Item2(obj);
                    UniqueIntegralCache.Item1.Remove(objKey);
                }

                foreach (var aggregateCache in GroupedIntegralCaches)
                {
                    var cache           = aggregateCache.Value.Item1;
                    var aggregateKey    = aggregateCache.Value.Item2(obj);

                    cache.TryGetValue(aggregateKey, out var subcache);
                    subcache            ?.Remove(obj);
                }
                foreach (var aggregateCache in GroupedObjectCaches)
                {
                    var cache           = aggregateCache.Value.Item1;
                    var aggregateKey    = aggregateCache.Value.Item2(obj);

                    cache.TryGetValue(aggregateKey, out var subcache);
                    subcache            ?.Remove(obj);
                }
            }
        }

        #endregion
    }
}
