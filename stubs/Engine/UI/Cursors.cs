// Stand-in for Riten's native cursors plug-in: a priority stack of cursor requests.
using System.Collections.Generic;

namespace Riten.Native.Cursors
{
    public enum NTCursors
    {
        Default = 0,
        Link = 1
    }

    public static class CursorStack
    {
        private struct Entry
        {
            public int id;
            public NTCursors cursor;
            public int priority;
            public int secondaryPriority;
        }

        private static readonly List<Entry> entries = new List<Entry>();
        private static int nextId = 1;

        /// <summary>The cursor shown now: the highest-priority request (the latest among equals), else Default.</summary>
        public static NTCursors Current
        {
            get
            {
                if (entries.Count == 0)
                {
                    return NTCursors.Default;
                }
                Entry best = entries[0];
                foreach (Entry e in entries)
                {
                    if (e.priority > best.priority || (e.priority == best.priority && e.secondaryPriority >= best.secondaryPriority))
                    {
                        best = e;
                    }
                }
                return best.cursor;
            }
        }

        public static int Push(NTCursors cursor, int priority = 0, int secondaryPriority = 0)
        {
            int id = nextId++;
            entries.Add(new Entry { id = id, cursor = cursor, priority = priority, secondaryPriority = secondaryPriority });
            return id;
        }

        public static void Pop(int id)
        {
            entries.RemoveAll(e => e.id == id);
        }
    }
}
