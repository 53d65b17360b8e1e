using System;
using System.Collections.Generic;

namespace Elrelio.Client.Window.Tray.Utils
{
    /// <summary>
    /// One entry of the tray icon's context menu: an item with an action, a submenu, a separator
    /// or a greyed-out label.
    /// </summary>
    public class TrayMenuItem
    {
        public string Label { get; private set; }
        public Action Action { get; private set; }
        public bool IsChecked { get; private set; }
        public bool IsSeparator { get; private set; }
        public bool IsDisabled { get; private set; }
        public IReadOnlyList<TrayMenuItem> Children { get; private set; }
        public bool IsSubmenu => Children != null;

        public static TrayMenuItem Item(string label, Action action, bool isChecked) =>
            new TrayMenuItem { Label = label, Action = action, IsChecked = isChecked };

        public static TrayMenuItem Submenu(string label, IReadOnlyList<TrayMenuItem> children) =>
            new TrayMenuItem { Label = label, Children = children };

        public static TrayMenuItem Separator() => new TrayMenuItem { IsSeparator = true };

        public static TrayMenuItem Disabled(string label) => new TrayMenuItem { Label = label, IsDisabled = true };
    }
}
