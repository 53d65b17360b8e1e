// Stand-in for the Unity engine: UnityEngine.Pool.ObjectPool.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public class ObjectPool<T> where T : class
    {
        private readonly Stack<T> free = new Stack<T>();
        private readonly Func<T> createFunc;
        private readonly Action<T> actionOnGet;
        private readonly Action<T> actionOnRelease;
        private readonly Action<T> actionOnDestroy;
        private readonly bool collectionCheck;
        private readonly int maxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null,
            Action<T> actionOnDestroy = null, bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            this.createFunc = createFunc ?? throw new ArgumentNullException(nameof(createFunc));
            this.actionOnGet = actionOnGet;
            this.actionOnRelease = actionOnRelease;
            this.actionOnDestroy = actionOnDestroy;
            this.collectionCheck = collectionCheck;
            // A maxSize of zero or less is accepted here, while Unity's ObjectPool throws
            // ArgumentException.
            this.maxSize = maxSize;
        }

        public T Get()
        {
            T element;
            if (free.Count == 0)
            {
                element = createFunc();
            }
            else
            {
                element = free.Pop();
            }
            actionOnGet?.Invoke(element);
            return element;
        }

        public void Release(T element)
        {
            if (collectionCheck && free.Contains(element))
            {
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            }
            actionOnRelease?.Invoke(element);
            if (free.Count < maxSize)
            {
                free.Push(element);
            }
            else
            {
                actionOnDestroy?.Invoke(element);
            }
        }

        public void Clear()
        {
            foreach (T element in free)
            {
                actionOnDestroy?.Invoke(element);
            }
            free.Clear();
        }
    }
}
