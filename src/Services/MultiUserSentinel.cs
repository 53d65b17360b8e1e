/*
 * Exposes a static interactive-session flag that is true by default and can be set only inside
 * this class, alongside serialized camera and failure-count settings.
 */
using UnityEngine;

namespace Elrelio.Client.Services
{
    public class MultiUserSentinel : MonoBehaviour
    {
        [SerializeField]
        private Camera renderingCamera;
        [SerializeField]
        private int requiredConsecutiveFailures = 20;

        public static bool IsRunningInInteractiveSession { get; private set; } = true;
    }
}
