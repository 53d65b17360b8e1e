/*
 * Spins its RectTransform clockwise about z at spinSpeed degrees per second, using unscaled delta
 * time so it keeps turning while Time.timeScale is 0.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components
{
    public sealed class UILoadingSpinner : MonoBehaviour
    {
        [SerializeField] private float spinSpeed = 180f;

        private RectTransform rt;

        private void Awake()
        {
            rt = (RectTransform)transform;
        }

        private void Update()
        {
            rt.Rotate(0f, 0f, -spinSpeed * Time.unscaledDeltaTime);
        }
    }
}
