/*
 * Drives a small signal indicator's animations from its state. AnimateToState starts the circle
 * wipe at once and records the frame. If the next Update comes within 5 frames, it restarts the
 * looping coroutine and, when the state has data, makes the logo jump, adding a shake for Green.
 * The loop, also started on enable, plays a shimmer and a shake every loopingPeriod seconds
 * depending on the state.
 */
using System.Collections;
using Elrelio.Client.Data;
using UnityEngine;

namespace Elrelio.Client.UI.Animations
{
    public class SmallSignalAnimations : MonoBehaviour
    {
        [SerializeField]
        private CircleWipeAnimation circleAnimation;
        [SerializeField]
        private LogoAnimation logoAnimation;
        [SerializeField]
        private ShimmerAnimation shimmerAnimation;
        [SerializeField]
        private float loopingPeriod = 1.5f;

        private Coroutine loopingCrt;
        private SignalState signalState = SignalState.Undefined;
        /// <summary>
        /// Frame of the last AnimateToState call, or -1 when none is pending; Update clears it
        /// every frame.
        /// </summary>
        private int pendingStateAnimation = -1;

        public void AnimateToState(SignalState newState)
        {
            SignalState oldState = signalState;
            signalState = newState;
            circleAnimation.Animate(oldState, newState);
            pendingStateAnimation = Time.frameCount;
        }

        private void BeginLoop()
        {
            if (loopingCrt != null)
            {
                StopCoroutine(loopingCrt);
                loopingCrt = null;
            }

            if (isActiveAndEnabled)
            {
                loopingCrt = StartCoroutine(LoopingCrt());
            }
        }

        private IEnumerator LoopingCrt()
        {
            bool firstShimmer = true;

            // The first pass runs one frame after the start and never shimmers, because
            // firstShimmer is cleared there whatever the state; with period 1.5, the earliest
            // shimmer comes 1.5 s later.
            yield return null;

            while (true)
            {
                bool shimmer = ShouldShimmer(signalState);
                bool shake = ShouldShake(signalState);

                if (shimmer && !firstShimmer)
                {
                    shimmerAnimation.PlayAnimation();
                }
                else
                {
                    firstShimmer = false;
                }

                if (shake)
                {
                    logoAnimation.Shake(false);
                }

                // WaitForSeconds uses scaled time, so the loop's pace follows Time.timeScale.
                yield return new WaitForSeconds(loopingPeriod);
            }
        }

        private void OnEnable()
        {
            BeginLoop();
        }

        private void Update()
        {
            // If the state changes while the object is disabled and it is enabled 5 or more frames
            // later, the change gets no jump and no restart here, though OnEnable still restarts
            // the loop.
            if (pendingStateAnimation >= 0 && Time.frameCount - pendingStateAnimation < 5)
            {
                BeginLoop();

                if (SignalStateUtility.HasData(signalState))
                {
                    logoAnimation.Jump();

                    if (signalState == SignalState.Green)
                    {
                        logoAnimation.Shake(true);
                    }
                }
            }

            pendingStateAnimation = -1;
        }

        private static bool ShouldShimmer(SignalState state)
        {
            return state != SignalState.Green && state != default(SignalState);
        }

        private static bool ShouldShake(SignalState state)
        {
            return state == SignalState.Amber || state == SignalState.Red || state == SignalState.Purple;
        }
    }
}
