using UnityEngine;

namespace Elrelio.Client.UI.UpdateRate
{
    /// <summary>
    /// Evaluates and tracks updates to the application for one of
    /// the component systems that need updates at some frame rate.
    /// </summary>
    public abstract class UpdateRateSource : MonoBehaviour
    {
        /// <summary>
        /// Determines the max update rate required for this data source and does the
        /// processing to actually cause the render thread to pick up those updates.
        ///
        /// Returns -1 if the app would benefit from rendering a frame instead of
        /// updating only - since rendering captures device inputs early during a frame.
        /// </summary>
        public abstract int ComputeUpdateRate();
    }
}
