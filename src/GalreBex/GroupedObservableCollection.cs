using System.Collections.ObjectModel;

namespace GalreBex
{
    /// <summary>
    /// This class sequentially stores group key objects and all objects that are a part of it.
    /// </summary>
    /// <typeparam name="K">The type of the key used to group objects.</typeparam>
    /// <typeparam name="T">The type of the objects being grouped.</typeparam>
    public class GroupedObservableCollection<K, T>: ObservableCollection<KeyGrouping<K, T>>
    {
        /// <summary>
        /// Delegate to read the grouping key given an object of type T.
        /// </summary>
        private readonly Func<T, K> ReadKey;

        /// <summary>
        /// Delegate to later obtain the key to read off the dictionary.
        /// </summary>
        private Func<K, K> AggregateKey;

        /// <summary>
        /// A filter that determines whether to show items or not.
        /// </summary>
        Func<K, bool> CurrentFilter;

        /// <summary>
        /// The key objects originally instantiated in the ObservableCollection, then those of groups created later, used to filter and recall groups if necessary.
        /// </summary>
        K[] OriginalOrdering;

        /// <summary>
        /// Dictionary with which to store grouped objects.
        /// </summary>
        Dictionary<K, KeyGrouping<K, T>> KeyGroups { get; set; }

        /// <summary>
        /// Constructs an ObservableCollection which groups items using the given key object.
        /// </summary>
        /// <param name="readKey">A delegate to obtain the grouping key.</param>
        /// <param name="items">The item list with which to initialize the collection.</param>
        /// <param name="keyObjects">The key objects used to compartmentalize the collection with.</param>
        public GroupedObservableCollection(Func<T, K> readKey, Func<K, K> aggregationRule, IEnumerable<T> items, params K[] keyObjects) : this(readKey, aggregationRule, keyObjects)
        {
            // Each item goes through Add, so it lands in its aggregated group; a key not among
            // keyObjects gets a new group appended after the fixed ones.
            foreach (var item in items)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Only MoveRange takes this lock, so other edits are not serialised against it.
        /// </summary>
        object EditLock = new();

        /// <summary>
        /// Constructs an ObservableCollection which groups items using the given key object.
        /// </summary>
        /// <param name="readKey">A delegate to obtain the grouping key.</param>
        /// <param name="aggregationRule">A tile to aggregation key delegate.</param>
        /// <param name="keyObjects">The key objects used to compartmentalize the collection with.</param>
        public GroupedObservableCollection(Func<T, K> readKey, Func<K, K> aggregationRule, params K[] keyObjects)
        {

            // keyObjects are stored as given, not passed through the aggregation rule; later
            // lookups aggregate first, so they only find these groups if the rule maps each key to
            // itself.
            ReadKey = readKey;
            KeyGroups = new Dictionary<K, KeyGrouping<K, T>>();
            OriginalOrdering = keyObjects;
            AggregateKey = aggregationRule;
            // Groups are appended in keyObjects order and all start visible, since no filter is
            // set yet.
            foreach (K key in keyObjects)
            {
                KeyGrouping<K, T> grouping = new KeyGrouping<K, T>(key);
                if (KeyGroups.TryAdd(key, grouping))
                {
                    base.Add(grouping);
                }
                else
                {
                    // A duplicate key would give one group two positions in OriginalOrdering, so
                    // construction fails instead.
                    throw new ArgumentException("Multiple of the same category have been added to the list. Ordering is ambiguous.");
                }
            }
        }

        /// <summary>
        /// Exposes the key groups by their group key, lazily evaluated.
        /// </summary>
        public IEnumerable<K> Keys { get => KeyGroups.Select(i => i.Key); }

        /// <summary>
        /// Used primarily for unit testing, exposes the ordering of keys with data in this GroupedObservableCollection.
        /// </summary>
        public IEnumerable<K> VisibleKeys { get => this.Select(i => i.Key); }

        /// <summary>
        /// Computes the group key of a given object, then aggregates it using the base collection's aggregation rule.
        /// </summary>
        /// <param name="obj">The object of interest.</param>
        /// <returns>The aggregated key of the object.</returns>
        private K GetKey(T obj)
        {
            // The raw key is read first, then aggregated. For example, if ReadKey gives a
            // sub-category and the rule maps it to its parent, the item is grouped under the
            // parent.
            return AggregateKey(ReadKey(obj));
        }

        /// <summary>
        /// Determines whether the specified key object is contained within the collection.
        /// </summary>
        /// <param name="item">The item with which to compare.</param>
        /// <returns>Whether the item is in the list or not.</returns>
        public bool Contains(T item)
        {
            return Contains(item, (T a, T b) => a.Equals(b));
        }

        /// <summary>
        /// Determines whether the specified key object is contained within the collection and determines whether the objects are the same according to a comparison function.
        /// </summary>
        /// <param name="item">The item for which to look.</param>
        /// <param name="compare">A delegate which tests whether two objects are the same.</param>
        /// <returns>If the second object is the same as the first object.</returns>
        public bool Contains(T item, Func<T, T, bool> compare)
        {
            // Only the item's own aggregated group is searched, so an item placed under another
            // key with Add(T, K) is not found here.
            K key = GetKey(item);
            KeyGrouping<K, T> grouping = TryGetGroup(key);
            if (grouping == null)
            {
                return false;
            }
            else
            {
                return grouping.Any(i => compare(item, i));
            }
        }

        /// <summary>
        /// Initializes a key group if it doesn't already exist, then returns it.
        /// </summary>
        /// <param name="grpkey">The key object.</param>
        /// <returns>A KeyGrouping object which contains all objects with the given key.</returns>
        private KeyGrouping<K, T> GetGroup(K grpkey)
        {
            // Callers such as Add(T, K) and Remove(T, K) pass keys that are already aggregated, so
            // the rule is applied twice and must give the same result on an aggregated key.
            grpkey = AggregateKey(grpkey);
            KeyGrouping<K, T> grouping;
            if (!this.KeyGroups.TryGetValue(grpkey, out grouping))
            { // The key does not exist, we have to add a new collection
                grouping = new KeyGrouping<K, T>(grpkey);
                KeyGroups.Add(grpkey, grouping);
                // The key joins the end of OriginalOrdering, so Filter hides and shows it too.
                OriginalOrdering = OriginalOrdering.Append(grpkey).ToArray();
                // A new group is always registered in KeyGroups but shown only if the current
                // filter allows it. It is appended at the end, as in OriginalOrdering.
                if (CurrentFilter == null || CurrentFilter(grpkey))
                    base.Add(grouping);
            }
            return grouping;
        }

        // returns null if the whole group doesn't exist
        private KeyGrouping<K, T> TryGetGroup(K grpkey)
        {
            // This is a linear scan with Equals. Unlike GetGroup it never creates a group, and it
            // yields null when no key matches.
            return KeyGroups.FirstOrDefault(g => g.Key.Equals(AggregateKey(grpkey))).Value;
        }

        /// <summary>
        /// Adds an object and assigns it to the given group key.
        /// </summary>
        /// <param name="objectToAdd">The object to add.</param>
        /// <param name="addTo">The object indicating which group to add it to.</param>
        public void Add(T objectToAdd, K addTo)
        {
            GetGroup(AggregateKey(addTo)).Add(objectToAdd);
        }

        /// <summary>
        /// Adds an object to the collection by its key group value.
        /// </summary>
        /// <param name="objectToAdd">The object to add.</param>
        public new void Add(T objectToAdd)
        {
            // This hides the base Add(KeyGrouping), so code inside this class uses base.Add to
            // append groups.
            GetGroup(GetKey(objectToAdd)).Add(objectToAdd);

        }

        /// <summary>
        /// Adds multiple the specified objects to the collection.
        /// </summary>
        /// <param name="objectListToAdd">The objects to add.</param>
        public void AddRange(IEnumerable<T> objectListToAdd)
        {
            foreach (T item in objectListToAdd)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Attempts to loop through objects in the list to remove the object given some comparison function.
        /// </summary>
        /// <param name="objectToRemove">The object to find and delete from the list.</param>
        /// <returns>True if the item was found and removed, false otherwise.</returns>
        public bool Remove(T objectToRemove)
        {
            // Only visible groups are searched, so items in hidden groups are not found. Only the
            // first match is removed, and true is returned even if RemoveAt threw.
            for (int i = 0; i < this.Count; i++)
            {
                for (int j = 0; j < this[i].Count; j++)
                {
                    if (objectToRemove.Equals(this[i][j]))
                    {
                        try
                        {
                            this[i].RemoveAt(j);
                        }
                        catch(Exception e)
                        {
                            Logger.Error(e, "Remove() -> WTF!!!!");
                        }
                        return true;
                    }
                }
            }
            return false;

        }

        /// <summary>
        /// Removes the specified object from the collection.
        /// </summary>
        /// <param name="objectToRemove">The object to remove.</param>
        /// <param name="removeFrom">The object indicating which key to search for to retrieve the key group from which to remove the object.</param> 
        /// <returns>True if the object was found and removed, false if it could not be found in the list.</returns>
        public bool Remove(T objectToRemove, K removeFrom)
        {
            // GetGroup creates the group if it does not exist yet. On a miss the full scan over
            // visible groups runs.
            if (GetGroup(AggregateKey(removeFrom)).Remove(objectToRemove))
            {
                return true;
            }
            // Just in case the object moved in between functions
            return Remove(objectToRemove);
        }

        /// <summary>
        /// Attempts to loop through objects in the list to remove the objects given some comparison function.
        /// </summary>
        /// <param name="objectListToRemove">The object to find and delete from the list.</param>
        public void RemoveRange(IEnumerable<T> objectListToRemove)
        {
            for (int i = 0; i < this.Count; i++)
            {
                // Every match in the visible groups is removed. The list is checked with its own
                // Contains for each element, so large lists cost more per item.
                for (int j = 0; j < this[i].Count; j++)
                {
                    if (objectListToRemove.Contains(this[i][j]))
                    {
                        try
                        {
                            this[i].RemoveAt(j);
                            // Removing shifts the next item into index j, so j is stepped back to
                            // check it.
                            j--;
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e, "RemoveRange() -> WTF!!!!");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes all groups that match the key objects.
        /// </summary>
        /// <param name="keys">A list of keys to remove from the list.</param>
        public void HideGroups(params K[] keys)
        {
            // Groups leave the visible collection but stay in KeyGroups with their items, so
            // Filter can show them again.
            HashSet<K> keyGroups = new HashSet<K>(keys.Select(k => AggregateKey(k)));
            // Walking backwards means a removal never shifts an index still to be visited.
            for (int i = this.Count - 1; i >= 0; i--)
            {
                if (keyGroups.Contains(this[i].Key))
                {
                    try
                    {
                        this.RemoveAt(i);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "HideGroups() -> WTF!!!!");
                    }
                }
            }
        }

        /// <summary>
        /// Filters items for shows based on key values.
        /// </summary>
        /// <param name="shouldShow">A delegate which tells whether to show the group with this key value.</param>
        public void Filter(Func<K, bool> shouldShow)
        {
            // The filter takes effect at once for groups GetGroup creates later, but the visible
            // list is only rebuilt on the main thread.
            CurrentFilter = shouldShow;
            Device.BeginInvokeOnMainThread(() =>
            {
                // This is a merge walk: i follows OriginalOrdering and j follows the visible
                // groups, so shown groups keep their original order. Example: ordering A,B,C with
                // A,C visible and everything shown. A matches (j=1), B is missing so it is
                // inserted at 1 (j=2), C matches (j=3), giving A,B,C.
                for (int i = 0, j = 0; i < OriginalOrdering.Length && j <= this.Count; i++)
                {
                    // Either past the end or the group at j is not OriginalOrdering[i], so that
                    // key is currently hidden.
                    if (j == this.Count || !OriginalOrdering[i].Equals(this[j].Key))
                    { // We're at a point where we should be showing things
                        if (shouldShow(OriginalOrdering[i]))
                        {
                            try
                            {
                                // GetGroup returns the existing group for a constructor key, so
                                // its items come back with it.
                                this.InsertItem(j, GetGroup(OriginalOrdering[i]));
                                j++;
                            }
                            catch(Exception e)
                            {
                                Logger.Error(e, "Filter() (line 229) -> WTF!!!!");
                            }
                        }
                    }
                    else if (!shouldShow(this[j].Key))
                    {
                        try
                        {
                            // j is not advanced because the next group shifts into position j.
                            this.RemoveAt(j);
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e, "Filter() (line 210) -> WTF!!!!");
                        }
                    }
                    else
                        j++;

                }
            });
        }

        /// <summary>
        /// Removes all groups matching a set of key objects.
        /// </summary>
        /// <param name="keys">The key objects.</param>
        private void RemoveGroups(params K[] keys)
        {
            // Unlike HideGroups, keys are matched as given, without the aggregation rule.
            HashSet<K> keyGroups = new HashSet<K>(keys);
            for (int i = this.Count - 1; i >= 0; i--)
            {
                if (keyGroups.Contains(this[i].Key))
                {
                    try
                    {
                        this.RemoveAt(i);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "RemoveGroups() -> WTF!!!!");
                    }
                }
            }
        }

        /// <summary>
        /// Moves a range of objects from one key group to another one.
        /// </summary>
        /// <param name="objectListToRemove">The objects which need changing.</param>
        /// <param name="from">Key object from which these objects may have once belonged.</param>
        /// <param name="to">The new key group with which to associate these object.</param>
        public void MoveRange(IEnumerable<T> objectListToRemove, K from, K to)
        {
            // Both groups are created if missing. Keys that aggregate to the same group make the
            // move a no-op.
            var fromGroup = GetGroup(from);
            var toGroup = GetGroup(to);

            if (fromGroup != toGroup)
            {
                // The list is enumerated later on the main thread, so changes to it before then
                // are seen; it is copied first, as it may be a selection taken from fromGroup. An
                // item not found in fromGroup is still added to toGroup.
                Device.BeginInvokeOnMainThread(() =>
                {
                    lock (EditLock)
                    {
                        foreach (var item in objectListToRemove.ToList())
                        {
                            try
                            {
                                fromGroup.Remove(item);
                                toGroup.Add(item);
                            }
                            catch (Exception e)
                            {
                                Logger.Error(e, "MoveRange() -> WTF!!!!");
                            }

                        }
                    }


                });
            }
        }

        /// <summary>
        /// Retrieves the number of items stored in a key group.
        /// </summary>
        /// <param name="key">The key of the desired group.</param>
        /// <returns>The number of objects stored in a key group.</returns>
        public int CountKeyGroup(K key)
        {
            // An absent key gets a new empty group, which may also become visible, so this is not
            // read-only.
            return GetGroup(key).Count();
        }
    }

    /// <summary>
    /// A grouping object useful for storing key objects as the group key, e.g. stores a key object and a list of items in a custom class
    /// </summary>
    /// <typeparam name="K">The group key type.</typeparam>
    /// <typeparam name="T">The type of objects stored in the grouping.</typeparam>
    public class KeyGrouping<K, T> : ObservableCollection<T>
    {
        /// <summary>
        /// Identifier property for the grouping.
        /// </summary>
        public K Key { get; }

        /// <summary>
        /// Creates a new key group with a given key.
        /// </summary>
        /// <param name="key">The group key.</param>
        public KeyGrouping(K key)
        {
            Key = key;
        }

        /// <summary>
        /// Creates a new KeyGrouping object using the specified key and grouping list.
        /// </summary>
        /// <param name="key">The categorizing key for these objects.</param>
        /// <param name="items">The object list grouped by key.</param>
        public KeyGrouping(K key, IEnumerable<T> items) : this(key)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }
    }
}
