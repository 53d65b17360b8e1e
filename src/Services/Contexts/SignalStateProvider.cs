/*
 * Shared base for anything that supplies a signal state and tray tooltip. It provides two one-shot
 * flags. ForceEffect is cleared when read through UseEffect. EnforceActivity marks a frame, and
 * UseEnforceActivity reports it once and then resets.
 */
using Elrelio.Client.Data;
using UnityEngine;

namespace Elrelio.Client.Services.Contexts
{
    [DefaultExecutionOrder(-1)]
    public abstract class SignalStateProvider : MonoBehaviour
    {
        /// <summary>
        /// Frame of the last EnforceActivity call. The -1000 sentinel keeps UseEnforceActivity
        /// false until the first call.
        /// </summary>
        private int enforceActivity = -1000;

        public abstract SignalState SignalState { get; }

        public abstract string GetTrayIconTooltip();

        public bool ForceEffect { get; protected set; }

        public bool UseEffect()
        {
            bool oldForceEffect = ForceEffect;
            ForceEffect = false;
            return oldForceEffect;
        }

        public virtual ActivityState ActivityState => ActivityState.NotApplicable;

        public virtual bool UseEnforceActivity()
        {
            // True only when enforcement was set this frame or the previous one. For example, if
            // it was set at frame 50, a read at frame 51 gives 1, which is true, and a read at
            // frame 52 gives false.
            bool result = Time.frameCount - enforceActivity < 2;
            enforceActivity = -1000;

            return result;
        }

        public void EnforceActivity()
        {
            enforceActivity = Time.frameCount;
        }
    }
}
