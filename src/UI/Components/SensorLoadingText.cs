/*
 * Shows its text only after timeoutSeconds have passed since SensorServiceProvider.DisconnectTime,
 * checked on enable and on every frame against real time since startup.
 */
using Elrelio.Client.Services.Sensor;
using UnityEngine;

namespace Elrelio.Client.UI.Components
{
    public class SensorLoadingText : MonoBehaviour
    {
        [SerializeField]
        private float timeoutSeconds = 120f;
        [SerializeField]
        private TMPro.TMP_Text text;
        private void OnEnable()
        {
            this.Update();
        }
        private void Update()
        {
            this.text.enabled = Time.realtimeSinceStartupAsDouble - SensorServiceProvider.DisconnectTime >= this.timeoutSeconds;
        }
    }
}
