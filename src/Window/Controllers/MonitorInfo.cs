using UnityEngine;

namespace Elrelio.Client.Window.Controllers
{
    /// <summary>
    /// One display, in system points. Compared by value, since controllers build the list anew
    /// on each read.
    /// </summary>
    public record MonitorInfo
    {
        public Rect WorkArea { get; init; }
        public Rect MonitorArea { get; init; }
        public string Name { get; init; }
        public bool IsPrimary { get; init; }
    }
}
