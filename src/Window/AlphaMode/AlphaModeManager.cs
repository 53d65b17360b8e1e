using System;
using Elrelio.Client.Config;
using UnityEngine;

namespace Elrelio.Client.Window.AlphaMode
{
    /// <summary>
    /// Reads the window's alpha mode from the runtime config: "colorkey" keys out a colour
    /// instead of using per-pixel transparency; "auto" and any other value use transparency.
    /// </summary>
    public class AlphaModeManager : MonoBehaviour
    {
        public bool IsColorKeyMode =>
            string.Equals(RuntimeConfigManager.LoadedConfig?.AlphaMode, "colorkey", StringComparison.OrdinalIgnoreCase);
    }
}
