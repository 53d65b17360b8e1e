/*
 * Combines the signal states of the providers that are direct children of this object into one
 * state, chosen again in every LateUpdate. Children are checked in the order returned at Awake,
 * and the first one with a defined state becomes ActiveProvider. That provider supplies the
 * tooltip, the activity state and the enforce-activity choice. onNewState fires, along with
 * onUrgentState for urgent states, when the chosen state changes or when the chosen provider asks
 * for its effect.
 */
using System.Linq;
using Elrelio.Client.Data;
using Elrelio.Client.Services.Contexts;
using Elrelio.Client.UI;
using Elrelio.Client.Window;
using Elrelio.Client.Window.Tray;
using Elrelio.Client.Utility;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.Services.Controllers;

public class SignalStateController : SignalStateProvider
{
    /// <summary>
    /// Called when the state is different from the previous
    /// </summary>
    [SerializeField]
    UnityEvent<SignalState> onNewState;

    /// <summary>
    /// Called when <see cref="SignalStateUtility.IsUrgent"/> is true
    /// </summary>
    [SerializeField]
    UnityEvent<SignalState> onUrgentState;

    private SignalState signalState = SignalState.Undefined;
    private string tooltip = "NIK";
    private SignalStateProvider[] stateProviders;

    public override SignalState SignalState => signalState;
    /// <summary>
    /// With no active provider, the base class behaviour applies.
    /// </summary>
    public override ActivityState ActivityState => 
        ActiveProvider == null ? base.ActivityState : ActiveProvider.ActivityState;

    public SignalStateProvider ActiveProvider { get; private set; }

    public override bool UseEnforceActivity()
    {
        return ActiveProvider == null ? base.UseEnforceActivity() : ActiveProvider.UseEnforceActivity();
    }

    public override string GetTrayIconTooltip()
    {
        return tooltip;
    }

    private void Awake()
    {
        // GetComponentsInChildren also returns this object's own components and deeper
        // descendants. The parent filter keeps only direct children, which also keeps this
        // controller out of its own list. The list is built once, so providers added later are
        // never polled.
        stateProviders = GetComponentsInChildren<SignalStateProvider>()
            .Where(p => p.transform.parent == transform)
            .ToArray();
    }

    private void LateUpdate()
    {
        // Reset every frame. If no child has a defined state, ActiveProvider stays null while the
        // last signal state and tooltip are kept.
        ActiveProvider = null;
        foreach (var provider in stateProviders)
        {
            if (provider.SignalState != SignalState.Undefined)
            {
                // UseEffect is asked of every provider with a defined state, not just the winner.
                bool useEffect = provider.UseEffect();

                if (ActiveProvider == null)
                {
                    ActiveProvider = provider;
                    tooltip = provider.GetTrayIconTooltip();

                    // A winning provider that asks for its effect re-raises the events even when
                    // the state is unchanged.
                    if (useEffect || signalState != provider.SignalState)
                    {
                        signalState = provider.SignalState;
                        onNewState.Invoke(SignalState);
                        if (SignalStateUtility.IsUrgent(SignalState))
                        {
                            onUrgentState.Invoke(SignalState);
                        }
                    }
                }

                if (useEffect)
                {
                    // The effect is played with the combined state, not with this provider's own
                    // state.
                    PlayEffect(SignalState);
                }
            }
        }
    }

    private void PlayEffect(SignalState state)
    {
        // Only Red sends a tray notification, and only when the manager instance exists.
        if (TrayNotificationManager.Instance != null && state == SignalState.Red)
        {
            TrayNotificationManager.Instance.SendRedSignalNotification();
        }
    }
}
