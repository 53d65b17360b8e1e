/*
 * A placeholder context with the fixed display name "No Modules". It resets to None each time it
 * is enabled and is accessible when connected with a non-null Modules value.
 */
using Elrelio.Client.Data;
using Elrelio.Client.Data.Shared;

namespace Elrelio.Client.Services.Contexts
{
    /// <summary>
    /// The no modules "context"
    /// </summary>
    public class NoModulesContext : SignalContext
    {
        /// <inheritdoc />
        public override string DisplayName => "No Modules";

        /// <inheritdoc />
        public override string GetTrayIconTooltip()
        {
            return "NIK - No Modules";
        }

        /// <inheritdoc />
        public override void UpdateFromConfig(UserConfig config, bool isConnected)
        {
            // The null-conditional makes a missing config count as inaccessible instead of
            // throwing.
            Accessible = isConnected && config?.Modules != null;
            gameObject.SetActive(Accessible);
        }

        private void OnEnable()
        {
            SetSignalState(SignalState.None);
        }
    }
}
