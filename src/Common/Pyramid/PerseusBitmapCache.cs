/*
 * Holds tile sample arrays in memory by key, in a linked list ordered most recently used first,
 * with a dictionary that finds each key's node. Get moves a hit to the front, Set puts a key there
 * and then drops entries from the back until the counted bytes fit maxBytes. Get, Set and Dispose
 * take one lock.
 */
using System;
using System.Collections.Generic;

namespace Maps.Common.Pyramid
{
    // The tiles held in memory, least recently used out first once they take more than maxBytes.
    public class PerseusBitmapCache : IDisposable
    {
        private const long DefaultMaxBytes = 64 * 1024 * 1024;
        private readonly object syncObject = new object();
        private readonly long maxBytes;
        private readonly LinkedList<KeyValuePair<string, ushort[]>> recentFirst = new LinkedList<KeyValuePair<string, ushort[]>>();
        private readonly Dictionary<string, LinkedListNode<KeyValuePair<string, ushort[]>>> nodes = new Dictionary<string, LinkedListNode<KeyValuePair<string, ushort[]>>>();
        private long bytes;

        public PerseusBitmapCache() : this(DefaultMaxBytes)
        {
        }

        public PerseusBitmapCache(long maxBytes)
        {
            this.maxBytes = maxBytes;
        }

        public ushort[]? Get(string key)
        {
            lock (syncObject)
            {
                if (!nodes.TryGetValue(key, out var node))
                    return null;
                recentFirst.Remove(node);
                recentFirst.AddFirst(node);
                return node.Value.Value;
            }
        }

        public void Set(string key, ushort[] samples)
        {
            lock (syncObject)
            {
                // Removing first keeps bytes right when a key is set again, so its old array is
                // not counted twice.
                Remove(key);
                nodes[key] = recentFirst.AddFirst(new KeyValuePair<string, ushort[]>(key, samples));
                // Two bytes a sample: a 256 x 256 RGB tile is 196608 samples, 393216 bytes, so the
                // default 64 MiB holds 170 of them.
                bytes += samples.Length * sizeof(ushort);
                // An array larger than maxBytes on its own empties the list, its own entry
                // included.
                while (bytes > maxBytes && recentFirst.Last != null)
                    Remove(recentFirst.Last.Value.Key);
            }
        }

        private void Remove(string key)
        {
            if (nodes.TryGetValue(key, out var node))
            {
                nodes.Remove(key);
                recentFirst.Remove(node);
                bytes -= node.Value.Value.Length * sizeof(ushort);
            }
        }

        public void Dispose()
        {
            lock (syncObject)
            {
                nodes.Clear();
                recentFirst.Clear();
                bytes = 0;
            }
        }
    }
}
