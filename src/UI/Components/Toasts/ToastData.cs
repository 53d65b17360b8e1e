/*
 * Inspector-configured settings for one kind of toast. Display hands this instance and format args
 * to the ToastManager singleton and does nothing when no manager exists. The instance itself is
 * what the manager compares to find an existing toast.
 */
using System;
using UnityEngine;

namespace Elrelio.Client.UI.Components.Toasts;

[Serializable]
public class ToastData
{
    [Tooltip("Text displayed in the toast")]
    public string Description = "";

    [Tooltip("Semantic toast type, used for styling")]
    public ToastType Type;

    [Tooltip("Maximum amount of time (seconds) to display the toast for, if the user doesn't close it")]
    public float Duration = 5;

    /// <summary>
    /// Matching is by this object's reference, so two separate ToastData assets with identical text
    /// count as different toasts.
    /// </summary>
    [Tooltip("Whether multiple toasts with the same ToastData can exist on screen at the same time")]
    public bool AllowMultiple;

    [Tooltip("Whether this toast's timer starts when it's created (true) or when it's first visible (false)")]
    public bool CanExpireBeforeDisplaying;

    public void Display(params object[] args)
    {
        if (ToastManager.Instance != null)
        {
            ToastManager.Instance.DisplayToast(this, args);
        }
    }
}
