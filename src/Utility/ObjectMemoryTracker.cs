using System.Collections.Generic;
using UnityEngine;

namespace Elrelio.Client.Utility
{
    /// <summary>
    /// Counts the holders of shared objects (textures, sprites); the object is destroyed when the
    /// last holder releases it.
    /// </summary>
    public static class ObjectMemoryTracker
    {
        private static readonly Dictionary<Object, int> referenceCounts = new();

        public static void RegisterObject(Object obj)
        {
            if (obj is null) return;
            referenceCounts[obj] = GetReferenceCount(obj) + 1;
        }

        public static void ReleaseObject(Object obj)
        {
            if (obj is null) return;
            var count = GetReferenceCount(obj) - 1;
            if (count > 0)
            {
                referenceCounts[obj] = count;
                return;
            }
            referenceCounts.Remove(obj);
            Object.Destroy(obj);
        }

        public static int GetReferenceCount(Object obj)
        {
            return obj is not null && referenceCounts.TryGetValue(obj, out var count) ? count : 0;
        }
    }
}
