/*
 * Drives one macOS menu bar status item through the MacNativeTools plugin. Tooltip, texture and
 * menu setters always cache their value, but they only reach native code once Init has succeeded.
 * Init then replays whatever was cached. Menu trees are flattened into parallel arrays of labels,
 * flag bits and parent indices. A matching action list lets the native click callback, which
 * reports only a flat index, find its handler. A static singleton field allows one active
 * instance, and Dispose removes the native item and clears that field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AOT;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Utility;
using Elrelio.Client.Window.Tray.Utils;
using Unity.Profiling;
using UnityEngine;

namespace Elrelio.Client.Window.Tray
{
    /// <summary>
    /// Icon that uses a macOS menu bar item (<c>NSStatusItem</c> in the macOS main menu bar).
    /// </summary>
    public class MacOSStatusItem : ISystemAppIcon
    {
        /// <summary>
        /// Assigned only after a successful Init. While it is null, IsSingleton is true for every
        /// instance, so any instance may still call the setters.
        /// </summary>
        private static MacOSStatusItem singleton;
        private bool init;

        private Texture2D iconTex;
        private string iconTooltip;
        private IReadOnlyList<TrayMenuItem> menuItems;
        // Parallel to the flattened label list sent to native; null entries mean separator/submenu/disabled.
        private List<Action> menuActions;
        /// <summary>
        /// Bits are OR-ed per item, so an item that is both disabled and checked sends 2 | 4 = 6.
        /// </summary>
        private const int MenuItemFlagSeparator = 1 << 0;
        private const int MenuItemFlagDisabled = 1 << 1;
        private const int MenuItemFlagChecked = 1 << 2;

        private static ICustomLogger logger = new PrefixedLogger(nameof(MacOSStatusItem));

        public bool Initialized => this == singleton && init;
        public bool IsSingleton => this == singleton || singleton == null;
        /// <summary>
        /// Pixel size of the rendered icon; SetTexture passes half of it, 20 x 20, as the point
        /// size.
        /// </summary>
        public Vector2Int DynamicIconRenderResolution => new(40, 40);



        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ContextMenuClickDelegate(int index);

        [DllImport("MacNativeTools", EntryPoint = "MNT_MenuBarTools_InitializeStatusItem")]
        static extern MntStatus MNT_MenuBarTools_InitializeStatusItem([MarshalAs(UnmanagedType.LPUTF8Str)] string autosaveName);
        [DllImport("MacNativeTools", EntryPoint = "MNT_MenuBarTools_RemoveStatusItem")]
        static extern MntStatus MNT_MenuBarTools_RemoveStatusItem();
        [DllImport("MacNativeTools", EntryPoint = "MNT_MenuBarTools_ModifyTooltip")]
        static extern MntStatus MNT_MenuBarTools_ModifyTooltip([MarshalAs(UnmanagedType.LPUTF8Str)] string tooltip);
        [DllImport("MacNativeTools", EntryPoint = "MNT_MenuBarTools_SetMenuItemClickHandler")]
        static extern MntStatus MNT_MenuBarTools_SetMenuItemClickHandler(IntPtr clickHandler);
        [DllImport("MacNativeTools", EntryPoint = "MNT_MenuBarTools_ModifyContextMenu")]
        static extern MntStatus MNT_MenuBarTools_ModifyContextMenu(
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] labels,
            [MarshalAs(UnmanagedType.LPArray)] int[] flags,
            [MarshalAs(UnmanagedType.LPArray)] int[] parentIndices,
            int count);
        [DllImport("MacNativeTools", EntryPoint = "MNT_MenuBarTools_ModifyIcon")]
        static extern MntStatus MNT_MenuBarTools_ModifyIcon(IntPtr rgba, int width, int height, double pointWidth, double pointHeight);

        /// <summary>
        /// The static field keeps the delegate alive while native code holds the pointer made from
        /// it in Init.
        /// </summary>
        static readonly ContextMenuClickDelegate menuClickHandler = new(OnMenuClick);

        [MonoPInvokeCallback(typeof(ContextMenuClickDelegate))]
        private static void OnMenuClick(int index)
        {
            try
            {
                // Clicks are ignored before Init succeeds and after Dispose, because Dispose sets
                // singleton to null.
                if (singleton != null && singleton.init && index >= 0)
                {
                    var actions = singleton.menuActions;
                    // Out-of-range indices are ignored, and the null entries stored for
                    // separators, submenus and disabled items do nothing.
                    if (index < (actions?.Count ?? 0))
                        actions[index]?.Invoke();
                }
            }
            catch (Exception e)
            {
                logger.LogException(e);
            }
        }

        public void Dispose()
        {
            ThrowIfNotSingleton();
            MNT_MenuBarTools_RemoveStatusItem();
            singleton = null;
        }

        /// <summary>
        /// The only check is the singleton check, which throws; otherwise the result is always
        /// true.
        /// </summary>
        public bool DoHealthCheck()
        {
            ThrowIfNotSingleton();
            return true;
        }

        public void Init(string saveId)
        {
            ThrowIfNotSingleton();
            if (Initialized)
                throw new InvalidOperationException("Icon is already initialized");
            // saveId is sent to native code as the autosave name, so a null or empty value is
            // rejected before the native call.
            if (string.IsNullOrEmpty(saveId))
                throw new InvalidOperationException("Icon texture must be set");
            init = MNT_MenuBarTools_InitializeStatusItem(saveId).Success();
            if (init)
            {
                // This must be set before the setters below run, because they only reach native
                // code when Initialized, which needs this == singleton.
                singleton = this;
                MNT_MenuBarTools_SetMenuItemClickHandler(Marshal.GetFunctionPointerForDelegate(menuClickHandler));
                if (iconTooltip != null)
                {
                    // The cached value is cleared and passed back through its setter, which stores
                    // it again and now sends it to native code; the texture below is replayed the
                    // same way.
                    string tooltip = iconTooltip;
                    iconTooltip = null;
                    SetTooltip(tooltip);
                }
                if (menuItems != null)
                    ApplyContextMenu();
                if (iconTex != null)
                {
                    Texture2D tex = iconTex;
                    iconTex = null;
                    SetTexture(tex);
                }
            }
        }

        public void SetContextMenu(IReadOnlyList<TrayMenuItem> items)
        {
            ThrowIfNotSingleton();
            if (items == null || items.Count == 0)
                throw new ArgumentException("Menu items must be non-null and non-empty", nameof(items));
            // Stored even before Init, so Init can apply it later.
            menuItems = items;
            if (!Initialized)
                return;
            ApplyContextMenu();
        }

        private void ApplyContextMenu()
        {
            var labels = new List<string>();
            var flags = new List<int>();
            var parentIndices = new List<int>();
            var actions = new List<Action>();
            FlattenMenuItems(menuItems, -1, labels, flags, parentIndices, actions);
            // Replaced before the label check, so a menu whose items are all filtered out leaves
            // no click actions while the native menu stays as it was.
            menuActions = actions;
            if (labels.Count == 0)
                return;
            MNT_MenuBarTools_ModifyContextMenu(
                labels.ToArray(),
                flags.ToArray(),
                parentIndices.ToArray(),
                labels.Count);
        }

        /// <summary>
        /// Walks the tree depth-first in preorder, with parentIndex -1 for top-level items. For
        /// example, [A, Sub{B, C}, D] gives labels A, Sub, B, C, D with parents -1, -1, 1, 1, -1.
        /// </summary>
        private static void FlattenMenuItems(IReadOnlyList<TrayMenuItem> items, int parentIndex,
            List<string> labels, List<int> flags, List<int> parentIndices, List<Action> actions)
        {
            if (items == null)
                return;
            foreach (var item in items)
            {
                if (item == null)
                    continue;
                // Left-click is the system action; don't duplicate it in the menu.
                if (!item.IsSeparator && item.Label == "LeftClick")
                    continue;
                // Read before Add, so this is the item's own position, and its children use it as
                // their parent index.
                int index = labels.Count;
                // Null labels become empty strings so the marshalled string array holds no nulls.
                labels.Add(item.Label ?? string.Empty);
                int flag = 0;
                if (item.IsSeparator)
                    flag |= MenuItemFlagSeparator;
                if (item.IsDisabled)
                    flag |= MenuItemFlagDisabled;
                if (item.IsChecked)
                    flag |= MenuItemFlagChecked;
                flags.Add(flag);
                parentIndices.Add(parentIndex);
                // An entry is always added, even a null one, so actions stay index-aligned with
                // labels for OnMenuClick.
                actions.Add(item.IsSubmenu || item.IsSeparator || item.IsDisabled ? null : item.Action);
                if (item.IsSubmenu)
                    FlattenMenuItems(item.Children, index, labels, flags, parentIndices, actions);
            }
        }

        public void SetTexture(Texture2D tex)
        {
            using ProfilerMarker.AutoScope scope = new ProfilerMarker($"{nameof(MacOSStatusItem)}.{nameof(SetTexture)}").Auto();
            ThrowIfNotSingleton();
            if (tex == null)
                throw new ArgumentNullException(nameof(tex));

            // Cached before the Initialized check so Init can replay it.
            iconTex = tex;
            if (!Initialized)
                return;

            // GetPixels32 returns rows bottom to top, and the loop below swaps each row with its
            // mirror to flip the image vertically.
            Color32[] rgba = tex.GetPixels32();
            {
                // unity to ns image orientaion
                Color32[] tempRow = new Color32[tex.width];
                // Only half the rows are visited because each swap handles two; for a height of
                // 40, row 0 swaps with 39 and row 19 with 20, and the middle row of an odd height
                // stays put.
                for (int row = 0; row < tex.height / 2; row++)
                {
                    int rowOffset = row * tex.width;
                    int backwardsRowOffset = ((tex.height - 1) - row) * tex.width;
                    Array.Copy(rgba, rowOffset, tempRow, 0, tex.width);
                    Array.Copy(rgba, backwardsRowOffset, rgba, rowOffset, tex.width);
                    Array.Copy(tempRow, 0, rgba, backwardsRowOffset, tex.width);
                }
            }
            // The array is pinned so the garbage collector cannot move it while native code reads
            // the pointer.
            GCHandle handle = GCHandle.Alloc(rgba, GCHandleType.Pinned);
            IntPtr ptr = handle.AddrOfPinnedObject();
            try
            {
                using var _ = new ProfilerMarker("Native set icon").Auto();
                // The point size is always 40 / 2 = 20 on each side, whatever the texture's pixel
                // size.
                MNT_MenuBarTools_ModifyIcon(ptr, tex.width, tex.height, DynamicIconRenderResolution.x / 2.0, DynamicIconRenderResolution.y / 2.0);
            }
            finally
            {
                if (handle.IsAllocated)
                    handle.Free();
            }
        }

        public void SetTooltip(string tooltip)
        {
            ThrowIfNotSingleton();
            if (tooltip == null)
                throw new ArgumentNullException(nameof(tooltip));

            // Cached before the Initialized check so Init can replay it.
            iconTooltip = tooltip;
            if (!Initialized)
                return;
            MNT_MenuBarTools_ModifyTooltip(iconTooltip);
        }

        private void ThrowIfNotSingleton()
        {
            if (!IsSingleton)
                throw new InvalidOperationException("At most one MacOSStatusItem is supported at a time");
        }
    }
}
