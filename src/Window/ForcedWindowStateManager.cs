/*
 * Keeps the set of objects that are currently forcing the window state. The state counts as locked
 * while the set is not empty. Instance is the most recently awoken component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.Window
{
    public class ForcedWindowStateManager : MonoBehaviour
    {
        public static ForcedWindowStateManager Instance { get; private set; }

        public bool IsLocked => forcingObjects.Count > 0;

        private HashSet<object> forcingObjects = new();

        [SerializeField] private UnityEvent lockWindowState;

        public void AddForcingObject(object obj)
        {
            // Adding the same object twice keeps one entry, so one Remove releases it, but
            // lockWindowState fires on every add.
            forcingObjects.Add(obj);
            lockWindowState.Invoke();
        }

        public void RemoveForcingObject(object obj)
        {
            forcingObjects.Remove(obj);
        }

        private void Awake()
        {
            Instance = this;
        }
    }
}
