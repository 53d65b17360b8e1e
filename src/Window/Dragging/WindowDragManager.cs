/*
 * Places the app window on a monitor so its drag targets follow the cursor, dock to work-area
 * edges and keep their place across runs. BeginDrag records a global anchor and the pivot point's
 * offset from the cursor. Drag moves the anchor and updates per-side dock flags from edge
 * distances. EndDrag saves the anchor as a work-area fraction plus a dock bitmask in PlayerPrefs.
 * Update registers for a layout rebuild each frame, and LayoutComplete then runs Reposition.
 * Reposition picks the monitor, loads the saved position once, animates docks, and moves the
 * window and each target inside it. Anchor, dock state and current monitor are shared by all of
 * these steps.
 */
using Elrelio.Client.Services;
using Elrelio.Client.UI.Animations;
using Elrelio.Client.UI.Utility;
using Elrelio.Client.Window.Controllers;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrelio.Client.Window.Dragging;

public class WindowDragManager : UIBehaviour, ICanvasElement
{
    [Header("References")]
    [SerializeField]
    protected RectTransform root;
    [SerializeField]
    private WindowDragTarget[] dragTargets;

    [Header("Settings")]
    [Tooltip("Distance (in DPI-scaled pixels) that the drag rect must be from an edge before docking")]
    [SerializeField]
    private float dockDistance = 20;
    [Tooltip("Distance (in DPI-scaled pixels) that the drag rect must be from an edge before undocking")]
    [SerializeField]
    private float undockDistance = 50;
    [Tooltip("Duration (seconds) that the drag rect will take to dock to/undock from an edge")]
    [SerializeField]
    private float dockAnimationDuration = 0.2f;
    [Tooltip("Smoothing curve to apply to docking/undocking animations")]
    [SerializeField]
    private AnimationCurve dockAnimationCurve = AnimationCurve.Linear(0, 0, 1, 1);
    [Tooltip("Distance (in pixels) that the mouse must move onto another monitor before switching to it")]
    [SerializeField]
    private float switchMonitorCursorBuffer = 20;
    [Tooltip("Amount (0-1) of the vertical work area to spawn the window at by default")]
    [SerializeField, Range(0, 1)]
    private float defaultWorkAreaSpawnHeight = 0.4f;
    [Tooltip("Empty padding (DPI-scaled) that is kept around the drag targets where possible")]
    [SerializeField]
    private float idealPadding = 25;
    [Tooltip("Pivot that all drag targets use")]
    [SerializeField]
    private float2 pivot = new(1);

    private const string KeySaveX = "WindowDragRect.X";
    private const string KeySaveY = "WindowDragRect.Y";
    /// <summary>
    /// Holds the dock flags packed as a bitmask: 1 left, 2 right, 4 bottom, 8 top.
    /// </summary>
    private const string KeySaveDocks = "WindowDragRect.A";

    /// <summary>
    /// Anchor in global system points; while dragging it tracks the cursor, after loading it is the
    /// restored point.
    /// </summary>
    private float2 dragAnchorGlobal;
    /// <summary>
    /// Stored in root-local units and scaled back to points in desiredAnchorGlobal; LoadPosition
    /// zeroes it so the anchor itself is the pivot point.
    /// </summary>
    private float2 anchorOffsetLocal;
    private bool hasLoadedPosition;

    public WindowDragTarget DraggingTarget { get; private set; }

    /// <summary>
    /// Per side, in the order left, right, bottom, top, the Time.time of the last dock change; -1
    /// makes TimeSinceDockChange at least one second, past the default 0.2 s animation.
    /// </summary>
    private float4 dockChangeTimes = -1;
    private bool4 dockState;

    public MonitorInfo CurrentMonitor { get; private set; }

    public float IdealPadding => idealPadding;
    public bool4 DockState => dockState;
    public float4 TimeSinceDockChange => Time.time - dockChangeTimes;

    private const int MonitorSwitchBuffer = 3;

    /// <summary>
    /// A far-past frame so the first monitor check is not held back by the frame buffer.
    /// </summary>
    private int lastMonitorSwitch = -10000;
    /// <summary>
    /// A far-off value so the first computed window position always differs enough to be applied.
    /// </summary>
    private float2 lastWindowPos = -100000;
    
    private IEnumerable<WindowDragTarget> activeTargets => dragTargets.Where(d => d.isActiveAndEnabled);

    private float2 desiredAnchorGlobal => dragAnchorGlobal + anchorOffsetLocal * unityPointsToSystemPoints;

    private bool dragging => DraggingTarget != null;
    private float pixelsToSystemPoints => 1 / (float)BackingScaleTracker.BackingScaleFactor;
    private float unityPointsToSystemPoints => root.lossyScale.x * pixelsToSystemPoints;

    public void BeginDrag(float2 mousePos, WindowDragTarget source)
    {
        DraggingTarget = source;

        foreach (var target in dragTargets)
        {
            if (target.BorderPulseAnimation != null)
            {
                target.BorderPulseAnimation.StartAnimation();
            }
        }

        var dragAnchorGlobal = ToGlobalPosition(mousePos);
        this.dragAnchorGlobal = dragAnchorGlobal;
        var dragRect = DraggingTarget.GetWorldRect();

        // With the default pivot (1,1) this is the target rect's max corner; rect max (300,200),
        // mouse (280,190) and root scale 2 give an offset of (10,5).
        var lerped = math.lerp(dragRect.min, dragRect.max, pivot);
        anchorOffsetLocal = (lerped - mousePos) / root.lossyScale.x;
    }

    public void Drag(float2 mousePos)
    {
        using var marker = new ProfilerMarker(nameof(WindowDragManager) + "." + nameof(Drag)).Auto();
        if (CurrentMonitor == null)
        {
            return;
        }

        var dragAnchorGlobal = ToGlobalPosition(mousePos);
        // The delta's signs decide which sides may newly dock, so a side docks only while the
        // cursor moves toward it.
        var mouseDelta = dragAnchorGlobal - this.dragAnchorGlobal;
        this.dragAnchorGlobal = dragAnchorGlobal;
        var sideDistances = ComputeSideDistances();
        // ComputeSideDistances returns all zeros when no monitor is set, and such a result leaves
        // the dock flags untouched.
        if (!sideDistances.Equals(default))
        {
            SetDocks(sideDistances, (Vector2)mouseDelta);
        }
    }

    public void EndDrag()
    {
        DraggingTarget = null;

        foreach (var target in dragTargets)
        {
            if (target.BorderPulseAnimation != null)
            {
                target.BorderPulseAnimation.StopAnimation(true);
            }
        }

        // Saving only after a load keeps a drag that happens before the first Reposition from
        // overwriting stored prefs with an unset anchor.
        if (hasLoadedPosition)
        {
            SavePosition();
        }
    }

    private float2 ToGlobalPosition(float2 screenPos)
    {
        // Pixels become points, then the window origin is added; pixel (100,40) at factor 2 with
        // the window at (500,300) gives (550,320).
        screenPos *= pixelsToSystemPoints;
        screenPos += (float2)WindowControllerProvider.Controller.WindowRect.position;

        return screenPos;
    }

    private void ForceSetDocks(bool4 docks)
    {
        dockState = docks;
        // Setting every change time to -1 makes AnimateDocks treat the new flags as fully reached,
        // with no transition.
        dockChangeTimes = -1;
        foreach (var target in dragTargets)
        {
            if (target.Animator != null)
            {
                target.Animator.SnapAnimate();
            }
        }
    }

    private bool4 SetDocks(float4 sideDistances, bool4 canDockMask)
    {
        var dockDistance = this.dockDistance * unityPointsToSystemPoints;
        var undockDistance = this.undockDistance * unityPointsToSystemPoints;
        var newDockState = dockState;

        // Hysteresis: a side docks only within dockDistance and while allowed by the mask, and it
        // stays docked until its distance reaches undockDistance (20 and 50 points at a conversion
        // of 1).
        newDockState |= sideDistances < dockDistance & canDockMask;
        newDockState &= sideDistances < undockDistance;

        // If both opposite sides are docked, only the nearer one is kept; equal distances favour
        // right or top.
        if (math.all(newDockState.xy))
        {
            newDockState.xy = new(sideDistances.x < sideDistances.y, sideDistances.x >= sideDistances.y);
        }
        if (math.all(newDockState.zw))
        {
            newDockState.zw = new(sideDistances.z < sideDistances.w, sideDistances.z >= sideDistances.w);
        }

        var dockChangeMask = newDockState != dockState;
        // Only sides whose flag changed get a new time, so each side animates on its own clock.
        dockChangeTimes = math.select(dockChangeTimes, Time.time, dockChangeMask);
        dockState = newDockState;
        return dockChangeMask;
    }

    private bool4 SetDocks(float4 sideDistances, Vector2 mouseDelta)
    {
        // Moving left (negative x) allows the left side and moving right allows the right;
        // negative y allows the bottom, positive y the top.
        var canDockMask = new bool4(mouseDelta.x < 0, mouseDelta.x > 0, mouseDelta.y < 0, mouseDelta.y > 0);
        return SetDocks(sideDistances, canDockMask);
    }

    private float4 ComputeSideDistances()
    {
        if (CurrentMonitor == null)
        {
            return default;
        }

        // The anchor is where the pivot point should sit; subtracting pivot times size gives the
        // rect's min corner.
        var highestPoint = desiredAnchorGlobal;

        var rtWorldSize = (float2)(DraggingTarget.GetWorldRect().size * pixelsToSystemPoints);
        var pivotAdjust = pivot * rtWorldSize;
        var dragRect = new Rect((Vector2)(highestPoint - pivotAdjust), (Vector2)rtWorldSize);

        var globalSafeArea = CurrentMonitor.WorkArea;

        // Positive distances mean the rect is inside the work area on that side; negative ones
        // mean it extends past the edge.
        var leftDist = dragRect.xMin - globalSafeArea.xMin;
        var rightDist = globalSafeArea.xMax - dragRect.xMax;
        var bottomDist = dragRect.yMin - globalSafeArea.yMin;
        var topDist = globalSafeArea.yMax - dragRect.yMax;

        return new(leftDist, rightDist, bottomDist, topDist);
    }

    public void ResetToDefaults()
    {
        PlayerPrefs.DeleteKey(KeySaveX);
        PlayerPrefs.DeleteKey(KeySaveY);
        PlayerPrefs.DeleteKey(KeySaveDocks);
        PlayerPrefs.Save();
        // Uses the primary monitor, keeping the current one if the list is null or has no primary;
        // with the keys deleted, LoadPosition then takes its default branch.
        SetCurrentMonitor(WindowControllerProvider.Controller.Monitors?.FirstOrDefault(m => m.IsPrimary) ?? CurrentMonitor);
        LoadPosition();
    }

    private void LoadPosition()
    {
        if (CurrentMonitor == null)
        {
            return;
        }

        anchorOffsetLocal = 0;

        if (PlayerPrefs.HasKey(KeySaveX) && PlayerPrefs.HasKey(KeySaveY) && PlayerPrefs.HasKey(KeySaveDocks))
        {
            var anchorRatio = new Vector2(PlayerPrefs.GetFloat(KeySaveX), PlayerPrefs.GetFloat(KeySaveY));
            // Ratios map onto the current work area, so ratio (1,0.4) on a 1920×1040 area at the
            // origin gives (1920,416).
            dragAnchorGlobal = math.lerp((float2)CurrentMonitor.WorkArea.min, (float2)CurrentMonitor.WorkArea.max, (float2)anchorRatio);
            var dockOrdinal = PlayerPrefs.GetInt(KeySaveDocks);
            var newDockState = new bool4((dockOrdinal & 1) != 0, (dockOrdinal & 2) != 0, (dockOrdinal & 4) != 0, (dockOrdinal & 8) != 0);
            ForceSetDocks(newDockState);
        }
        else
        {
            // By default the anchor sits at the right edge at defaultWorkAreaSpawnHeight, docked
            // right only, and this is saved at once.
            dragAnchorGlobal = math.lerp((float2)CurrentMonitor.WorkArea.min, (float2)CurrentMonitor.WorkArea.max, new float2(1, defaultWorkAreaSpawnHeight));
            ForceSetDocks(new(false, true, false, false));
            SavePosition();
        }

        hasLoadedPosition = true;
    }

    private void SavePosition()
    {
        if (CurrentMonitor == null)
        {
            return;
        }

        var anchor = desiredAnchorGlobal;
        var anchorRatio = math.unlerp((float2)CurrentMonitor.WorkArea.min, (float2)CurrentMonitor.WorkArea.max, anchor);
        // Clamping to 0–1 saves an anchor outside the work area as the nearest edge position.
        anchorRatio = math.saturate(anchorRatio);

        using (new ProfilerMarker(nameof(SavePosition)).Auto())
        {
            PlayerPrefs.SetFloat(KeySaveX, anchorRatio.x);
            PlayerPrefs.SetFloat(KeySaveY, anchorRatio.y);
            PlayerPrefs.SetInt(KeySaveDocks, math.bitmask(DockState));
            PlayerPrefs.Save();
        }
    }

    private void Reposition()
    {
        if (!MultiUserSentinel.IsRunningInInteractiveSession)
        {
            return;
        }

        var windowRect = WindowControllerProvider.Controller.WindowRect;

        // The buffer enlarges the monitor area, so the anchor must pass an edge by this much
        // before another monitor is chosen.
        var buffer = Vector2.one * switchMonitorCursorBuffer * unityPointsToSystemPoints;

        // Requiring more than MonitorSwitchBuffer frames since the last pick limits how often the
        // monitor can change.
        if (Time.frameCount - lastMonitorSwitch > MonitorSwitchBuffer)
        {
            if (CurrentMonitor == null || !(WindowControllerProvider.Controller.Monitors?.Contains(CurrentMonitor) is true) ||
                !new Rect(CurrentMonitor.MonitorArea.position - buffer, CurrentMonitor.MonitorArea.size + buffer * 2).Contains((Vector2)dragAnchorGlobal))
            {
                // Before a position is loaded the anchor is unset, so the window's center is used
                // instead.
                var checkPoint = hasLoadedPosition ? dragAnchorGlobal : (float2)windowRect.center;
                if (!dragging)
                {
                    // When not dragging, the point is nudged inward from the docked edges (left
                    // docked moves it +2 in x, right −4); an anchor resting on an edge then
                    // resolves to its own monitor.
                    var dockOffset = new float2(dockState.x ? -1 : dockState.y ? 2 : 0, dockState.z ? -1 : dockState.w ? 1 : 0);
                    checkPoint -= dockOffset * 2;
                }
                // Falls back from the monitor containing the point to the primary monitor, then
                // the first one; it can still be null.
                var newMonitor = WindowControllerProvider.Controller.Monitors?.FirstOrDefault(m => m.MonitorArea.Contains((Vector2)checkPoint)) ?? WindowControllerProvider.Controller.Monitors?.FirstOrDefault(m => m.IsPrimary) ?? WindowControllerProvider.Controller.Monitors?.FirstOrDefault();
                SetCurrentMonitor(newMonitor);
                lastMonitorSwitch = Time.frameCount;
            }
        }

        if (CurrentMonitor == null)
        {
            return;
        }

        if (!hasLoadedPosition)
        {
            LoadPosition();
        }

        float2? windowPos = null;

        foreach (var target in activeTargets)
        {
            var idealPadding = this.idealPadding * unityPointsToSystemPoints;

            var rt = target.GetWorldRect();

            // Caps the target so it plus idealPadding on both sides fits in the window.
            var rtWorldSize = math.min((float2)(rt.size * pixelsToSystemPoints), (float2)windowRect.size - idealPadding * 2);

            // Anchor range that keeps the target inside the work area; with pivot (1,1) it runs
            // from work-area origin plus target size up to the work-area max.
            var overflowArea = new Rect((Vector2)((float2)CurrentMonitor.WorkArea.position + rtWorldSize * pivot), (Vector2)((float2)CurrentMonitor.WorkArea.size - rtWorldSize));

            var highestPoint = AnimateDocks(desiredAnchorGlobal, overflowArea);

            highestPoint = math.clamp(highestPoint, (float2)overflowArea.min, (float2)overflowArea.max);

            // Range of window origins that keep the whole window inside the work area.
            var safeArea = new Rect(CurrentMonitor.WorkArea.position, CurrentMonitor.WorkArea.size - windowRect.size);

            var rtPosition = highestPoint - pivot * (float2)windowRect.size;
            // Only the first active target sets the window position and later targets reuse it;
            // with pivot (1,1), pivot*2-1 is +1, which leaves idealPadding beyond the target's
            // corner before clamping.
            float2 windowPosition = windowPos ?? (windowPos = math.clamp((rtPosition + ((pivot * 2) - 1) * idealPadding), (float2)safeArea.min, (float2)safeArea.max)).Value;

            // The target's offset inside the window is converted to pixels, so it stays at
            // rtPosition even when the window is clamped.
            target.UpdateDraggingOffset((rtPosition - windowPosition) / pixelsToSystemPoints);

            if (target.Animator != null)
            {
                target.Animator.Animate();
            }
        }

        if (windowPos != null)
        {
            // Moves the window only if it differs from the last requested position by more than
            // 0.1 × backing factor points, or from the actual position by more than 2 × that,
            // which skips tiny jitter.
            if (math.cmax(math.abs(windowPos.Value - lastWindowPos)) > 0.1f / pixelsToSystemPoints ||
                math.cmax(math.abs(windowPos.Value - (float2)windowRect.position)) > 2f / pixelsToSystemPoints)
            {
                lastWindowPos = windowPos.Value;
                WindowControllerProvider.Controller.SetWindowPosition((Vector2)windowPos.Value);
            }
        }
    }

    private float2 AnimateDocks(float2 anchorGlobal, Rect anchorSafeArea)
    {
        // Gives per-side progress from 0 to 1 over dockAnimationDuration, shaped by the curve and
        // inverted for undocked sides so that undocking eases back out; docked 0.1 s ago with a
        // 0.2 s linear curve gives 0.5, or halfway to the edge.
        var normalizedDockTimes = math.saturate(TimeSinceDockChange / dockAnimationDuration);
        normalizedDockTimes = new float4(dockAnimationCurve.Evaluate(normalizedDockTimes.x), dockAnimationCurve.Evaluate(normalizedDockTimes.y), dockAnimationCurve.Evaluate(normalizedDockTimes.z), dockAnimationCurve.Evaluate(normalizedDockTimes.w));
        normalizedDockTimes = math.select(1 - normalizedDockTimes, normalizedDockTimes, dockState);
        if (normalizedDockTimes.x > 0)
        {
            anchorGlobal.x = math.lerp(anchorGlobal.x, anchorSafeArea.xMin, normalizedDockTimes.x);
        }

        if (normalizedDockTimes.y > 0)
        {
            // The right side is applied after the left, so while an undocking left side still
            // animates, the right pull overrides it on the same axis.
            anchorGlobal.x = math.lerp(anchorGlobal.x, anchorSafeArea.xMax, normalizedDockTimes.y);
        }

        if (normalizedDockTimes.z > 0)
        {
            anchorGlobal.y = math.lerp(anchorGlobal.y, anchorSafeArea.yMin, normalizedDockTimes.z);
        }

        if (normalizedDockTimes.w > 0)
        {
            anchorGlobal.y = math.lerp(anchorGlobal.y, anchorSafeArea.yMax, normalizedDockTimes.w);
        }

        return anchorGlobal;
    }

    private void SetCurrentMonitor(MonitorInfo monitor)
    {
        // Changing monitor mid-drag clears every dock at once, without animation.
        if (CurrentMonitor != monitor && dragging)
        {
            ForceSetDocks(false);
        }
        CurrentMonitor = monitor;
    }

    public void GraphicUpdateComplete()
    {
    }

    public void LayoutComplete()
    {
        // The canvas update registry calls this after layout, so Reposition uses the final rects
        // from that frame.
        Reposition();
    }

    public void Rebuild(CanvasUpdate executing)
    {
    }

    private void Update()
    {
        // Registering each frame makes the registry call LayoutComplete again on every frame.
        CanvasUpdateRegistry.RegisterCanvasElementForLayoutRebuild(this);
    }

    Transform ICanvasElement.transform => transform;
}
