/*
 * Static helpers for UI geometry, colour string parsing and platform-aware mouse and modifier-key
 * checks.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Utility
{
    public static class UIUtility
    {
        /// <summary>
        /// Builds a world-space Rect from corners 0 and 2, which are opposite corners. The minimum
        /// of the two gives the position and their absolute difference gives the size. For example,
        /// corners (10,20) and (110,70) give position (10,20) and size (100,50).
        /// </summary>
        public static Rect GetWorldRect(this RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);

            float3 bottomLeft = math.min(corners[0], corners[2]),
                   topRight = math.abs(corners[2] - corners[0]);

            return new Rect(bottomLeft.xy, topRight.xy);
        }

        /// <summary>
        /// Accepts rgb(r,g,b) or rgba(r,g,b,a) with up to three digits per channel and an optional
        /// decimal alpha. Anything else goes to Unity's HTML colour parser. On failure it returns
        /// false with color left at its default.
        /// </summary>
        public static bool TryParseColor(string raw, out Color color)
        {
            color = default;

            if (string.IsNullOrWhiteSpace(raw))
                return false;

            raw = raw.Trim();

            // Try rgb() or rgba()
            var rgbaMatch = Regex.Match(raw, @"rgba?\s*\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})(?:\s*,\s*(\d+(?:\.\d*)?|\.\d+))?\s*\)", RegexOptions.IgnoreCase);
            if (rgbaMatch.Success)
            {
                float r = int.Parse(rgbaMatch.Groups[1].Value) / 255f;
                float g = int.Parse(rgbaMatch.Groups[2].Value) / 255f;
                float b = int.Parse(rgbaMatch.Groups[3].Value) / 255f;
                // Without an alpha group, alpha is 1. The invariant culture makes a value like
                // "0.5" parse the same in every locale. For example, rgba(255, 128, 0, .5) gives
                // (1, 0.502, 0, 0.5).
                float a = rgbaMatch.Groups[4].Success ? float.Parse(rgbaMatch.Groups[4].Value, CultureInfo.InvariantCulture) : 1f;
                color = new Color(r, g, b, a);
                return true;
            }

            // Try hex (#RGB, #RRGGBB, etc.)
            return ColorUtility.TryParseHtmlString(raw, out color);
        }

        /// <summary>
        /// On macOS, a left click with either Control key held counts as a right click, so it is
        /// rejected here.
        /// </summary>
        public static bool TreatAsLeftClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return false;
            }

            // Treat Left Control + Left Click as a Right Click in MacOS
            if (SystemInfo.operatingSystemFamily == OperatingSystemFamily.MacOSX)
            {
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// On macOS, holding either Control key makes any non-right button count as a right click,
        /// which is the mirror image of TreatAsLeftClick.
        /// </summary>
        public static bool TreatAsRightClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                return true;
            }
            
            // Treat Left Control + Left Click as a Right Click in MacOS
            if (SystemInfo.operatingSystemFamily == OperatingSystemFamily.MacOSX)
            {
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The primary modifier is Command on macOS and Control everywhere else; either the left or
        /// the right key counts.
        /// </summary>
        public static bool IsPressingPrimaryModifierKey()
        {
            if (SystemInfo.operatingSystemFamily == OperatingSystemFamily.MacOSX)
            {
                return Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            }
            else
            {
                return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            }
        }
    }
}
