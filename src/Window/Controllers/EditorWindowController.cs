/*
 * Makes a canvas RectTransform act as the app window when running in the Unity editor.
 * EditorCanvas registers itself as a static instance in Awake and moves the listed transforms
 * under it. EditorWindowController then reads and writes that RectTransform's anchored position
 * and size as the window rect. Values convert between canvas units and system points through the
 * canvas lossy scale divided by the backing scale factor. Hiding and showing only toggle the
 * canvas's enabled flag, and the one reported monitor spans the game view.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elrelio.Client.Window.Controllers;

public class EditorCanvas : MonoBehaviour
{
    public static EditorCanvas Instance { get; private set; }

    public RectTransform RectTransform { get; private set; }

    public Canvas Canvas { get; private set; }

    [SerializeField]
    private Transform[] reparent;

    private void Awake()
    {
        // Outside the editor the GameObject is destroyed before Instance is set, so Instance stays
        // null and the controller's null checks make its methods return early or do nothing.
        if (!Application.isEditor)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        RectTransform = GetComponent<RectTransform>();
        Canvas = GetComponentInParent<Canvas>();
        foreach (var o in reparent)
        {
            // Passing false keeps each child's local position, rotation and scale rather than its
            // world placement.
            o.SetParent(transform, false);
        }
    }
}

public class EditorWindowController : IWindowController
{
    private bool shown = true;

    /// <summary>
    /// Example: a canvas scale of 2 with a backing factor of 2 gives 1, so one canvas unit equals
    /// one system point.
    /// </summary>
    private float unityPointsToSystemPoints => (EditorCanvas.Instance.RectTransform.lossyScale.x) / (float)BackingScaleTracker.BackingScaleFactor;

    public void InitializeWindow()
    {
    }

    public void Update()
    {
        if (EditorCanvas.Instance != null && EditorCanvas.Instance.Canvas != null)
        {
            EditorCanvas.Instance.Canvas.enabled = shown;
        }
    }

    public void HideWindow()
    {
        shown = false;
        // Applying the flag at once means hiding or showing does not wait for the next Update
        // call.
        Update();
    }

    public void ShowWindow()
    {
        shown = true;
        Update();
    }

    public void FocusWindow()
    {
    }

    public Rect WindowRect
    {
        get
        {
            if (EditorCanvas.Instance == null)
            {
                return default;
            }
            // Position and size use the same factor, so the rect is in system points;
            // anchoredPosition (100,50) at factor 0.5 gives (50,25).
            var pos = EditorCanvas.Instance.RectTransform.anchoredPosition * unityPointsToSystemPoints;
            var size = EditorCanvas.Instance.RectTransform.sizeDelta * unityPointsToSystemPoints;
            return new Rect(pos.x, pos.y, size.x, size.y);
        }
    }

    public void SetWindowPosition(Vector2 position)
    {
        if (EditorCanvas.Instance == null)
        {
            return;
        }

        // Dividing undoes WindowRect's multiplication, so a position that is set reads back
        // unchanged.
        EditorCanvas.Instance.RectTransform.anchoredPosition = position / unityPointsToSystemPoints;
    }

    public void SetWindowSize(Vector2 size)
    {
        if (EditorCanvas.Instance == null)
        {
            return;
        }

        EditorCanvas.Instance.RectTransform.sizeDelta = size / unityPointsToSystemPoints;
    }

    public void RefreshMonitors()
    {
    }

    public IEnumerable<MonitorInfo> Monitors => new MonitorInfo[]
    {
        new()
        {
            // Both areas are the screen size in pixels divided by the backing factor; 1920 px at
            // factor 2 gives 960 points wide.
            WorkArea = new(0, 0, Screen.width / (float)BackingScaleTracker.BackingScaleFactor, Screen.height / (float)BackingScaleTracker.BackingScaleFactor),
            MonitorArea = new(0, 0, Screen.width / (float)BackingScaleTracker.BackingScaleFactor, Screen.height / (float)BackingScaleTracker.BackingScaleFactor),
            Name = "Editor Game View",
            IsPrimary = true
        }
    };
}
