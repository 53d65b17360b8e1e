/*
 * Base class for each selectable module context. It holds the context's own signal state and
 * reports to a parent ISignalContextManager. Init must set that parent before any state change
 * that activates the context. The manager sets Activated through activation and deactivation, and
 * each subclass sets Accessible in UpdateFromConfig.
 */
using Elrelio.Client.Data;
using Elrelio.Client.Data.Shared;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elrelio.Client.Services.Contexts
{
    [DefaultExecutionOrder(-2)]
    public abstract class SignalContext : SignalStateProvider
    {
        public const string NikName = "NIK";

        private SignalState signalState;

        private ISignalContextManager parent;

        public abstract string DisplayName { get; }
        public abstract void UpdateFromConfig(UserConfig config, bool isConnected);

        public override SignalState SignalState => signalState;
        public bool Activated { get; private set; }

        public bool Accessible { get; protected set; }

        public virtual void Init(ISignalContextManager parent)
        {
            this.parent = parent;
        }

        public virtual void OnContextActivate()
        {
            Activated = true;
        }

        public virtual void OnContextDeactivate()
        {
            Activated = false;
        }

        public override string GetTrayIconTooltip()
        {
            // The default branch covers Loading, Undefined and any other value. For example,
            // "File" in None gives "NIK - No Active File".
            return SignalState switch
            {
                SignalState.None => $"{NikName} - No Active {DisplayName}",
                SignalState.Green => $"Green {NikName} ({DisplayName})",
                SignalState.Amber => $"Amber {NikName} ({DisplayName})",
                SignalState.Red => $"Red {NikName} ({DisplayName})",
                SignalState.Purple => $"Purple NIK - Attention Needed",
                _ => $"{NikName} - Loading {DisplayName}s"
            };
        }

        protected void SetSignalState(SignalState newState, bool forceActivate = false, bool softActivate = false)
        {
            // An unchanged state is ignored unless activation is forced, so a forced call can
            // re-activate the context without a change.
            if (!forceActivate && SignalState == newState)
            {
                return;
            }

            signalState = newState;

            // Urgent states activate the context even when not forced. softActivate is passed on
            // to decide the manager's ForceEffect.
            if (forceActivate || newState.IsUrgent())
            {
                parent.ActivateContext(this, softActivate);
            }
        }
    }
}
