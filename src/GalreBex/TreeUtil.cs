namespace GalreBex
{
    /// <summary>
    /// Walks the download tree (GetDownloadables) level by level; a level is one tile further from the root.
    /// Null entries and records already seen are skipped.
    /// </summary>
    public static class TreeUtil
    {
        public static List<Resource> GetDownloadPriorityList(IDownloadable root, int levels)
        {
            return GetDownloadPriorityList(new[] { root }, levels);
        }

        public static List<Resource> GetDownloadPriorityList(IEnumerable<IDownloadable> roots, int levels)
        {
            var seen = new HashSet<IDownloadable>();
            var resources = new List<Resource>();
            var level = roots.Where(r => r != null && seen.Add(r)).ToList();
            for (int depth = 0; level.Count > 0 && depth <= levels; depth++)
            {
                var next = new List<IDownloadable>();
                foreach (var node in level)
                    resources.AddRange(Walk(node, seen, next).OfType<Resource>());
                level = next;
            }
            return resources.Distinct().ToList();
        }

        /// <summary>
        /// Level 0 holds the tiles one link below the root, level 1 the tiles below those, and so on.
        /// </summary>
        public static List<List<IDownloadable>> GetDownloadLevels(IDownloadable root)
        {
            var levels = new List<List<IDownloadable>>();
            var seen = new HashSet<IDownloadable>();
            var level = root == null || !seen.Add(root) ? new List<IDownloadable>() : new List<IDownloadable> { root };
            while (level.Count > 0)
            {
                var next = new List<IDownloadable>();
                foreach (var node in level)
                    Walk(node, seen, next).Count();
                if (next.Count > 0)
                    levels.Add(next);
                level = next;
            }
            return levels;
        }

        /// <summary>
        /// The records of type T that each level of tiles needs, starting with the root tile itself.
        /// </summary>
        public static List<List<T>> GetTreeLevels<T>(Tile root)
        {
            var levels = new List<List<T>>();
            var seen = new HashSet<IDownloadable>();
            var level = root == null || !seen.Add(root) ? new List<IDownloadable>() : new List<IDownloadable> { root };
            while (level.Count > 0)
            {
                var next = new List<IDownloadable>();
                levels.Add(level.SelectMany(node => Walk(node, seen, next)).OfType<T>().Distinct().ToList());
                level = next;
            }
            return levels;
        }

        /// <summary>
        /// Yields the start and what it needs, stopping at tiles: those go into nextTiles for the next level.
        /// </summary>
        private static IEnumerable<IDownloadable> Walk(IDownloadable start, HashSet<IDownloadable> seen, List<IDownloadable> nextTiles)
        {
            var stack = new Stack<IDownloadable>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                yield return node;
                foreach (var child in node.GetDownloadables().Reverse())
                {
                    if (child == null || !seen.Add(child))
                        continue;
                    if (child is Tile)
                        nextTiles.Add(child);
                    else
                        stack.Push(child);
                }
            }
        }
    }
}
