/*
 * Singleton that spawns toasts under a container, choosing the first prefab whose Type matches the
 * data's Type. When AllowMultiple is off, a toast already showing the same ToastData instance is
 * reused: its text is redisplayed and its timer restarted instead of a new one spawning. After
 * each display, every toast found under the container beforehand is validated, so expired ones are
 * removed.
 */
using System.Linq;
using UnityEngine;
using Elrelio.Client.Services.Logging;

namespace Elrelio.Client.UI.Components.Toasts;

public class ToastManager : MonoBehaviour
{
    private static ICustomLogger logger = new PrefixedLogger("ToastManager");

    [SerializeField] private RectTransform toastContainer;
    [SerializeField] private Toast[] toastPrefabs;

    public static ToastManager Instance { get; private set; }

    private void Awake()
    {
        // The most recent Awake replaces Instance, so only one manager should exist at a time.
        Instance = this;
    }

    public void DisplayToast(ToastData toastData, params object[] args)
    {
        // Toasts with no text or a non-positive duration are dropped silently.
        if (string.IsNullOrEmpty(toastData.Description) || toastData.Duration <= 0)
        {
            return;
        }

        Toast matchingToast = null;
        // This snapshot is taken before any Instantiate, so the final validation loop covers only
        // toasts that already existed.
        var toasts = toastContainer.GetComponentsInChildren<Toast>();
        if (!toastData.AllowMultiple)
        {
            matchingToast = System.Array.Find(toasts, t => t.ToastData == toastData);
        }

        if (matchingToast == null)
        {
            Toast prefab = toastPrefabs.FirstOrDefault(t => t.Type == toastData.Type);
            if (prefab == null)
            {
                // A missing prefab for the type logs an error and shows nothing.
                logger.LogError($"Failed to find a toast prefab for type {toastData.Type}");
                return;
            }

            matchingToast = Instantiate(prefab, toastContainer, false);
        }

        matchingToast.Display(toastData, args);
        foreach (var toast in toasts)
        {
            toast.ValidateToast();
        }
    }
}
