/*
 * Coordinates the child SignalContexts and mirrors the active one's signal, tooltip and activity.
 * On each config refresh it lets every context decide its accessibility. If the active context is
 * missing or no longer accessible, it activates the first accessible one. The list is kept
 * most-recently-activated first, so that fallback and ActivateRedContext prefer recently used
 * contexts. Listeners get the reordered array through onContextsChange.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Elrelio.Client.Data;
using Elrelio.Client.Services.Sensor;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.Services.Contexts
{
    [DefaultExecutionOrder(-1)]
    public class SignalContextManager : SignalStateProvider, ISignalContextManager
    {
        [SerializeField]
        private UnityEvent<SignalContext[]> onContextsChange;

        private List<SignalContext> contexts;

        /// <summary>
        /// Set in Awake; the last enabled instance to wake wins.
        /// </summary>
        public static SignalContextManager Instance { get; private set; }

        /// <summary>
        /// With no active context the manager reports Undefined and falls back to the base activity
        /// and enforcement.
        /// </summary>
        public override SignalState SignalState =>
            ActiveContext != null ? ActiveContext.SignalState : SignalState.Undefined;

        public override string GetTrayIconTooltip()
        {
            return ActiveContext == null
                ? SignalContext.NikName
                : ActiveContext.GetTrayIconTooltip();
        }

        public override ActivityState ActivityState =>
            ActiveContext != null ? ActiveContext.ActivityState : base.ActivityState;

        public override bool UseEnforceActivity()
        {
            return ActiveContext != null ? ActiveContext.UseEnforceActivity() : base.UseEnforceActivity();
        }

        /// <summary>
        /// Gets the currently active context.
        /// </summary>
        [CanBeNull]
        public SignalContext ActiveContext { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        private void OnEnable()
        {
            RefreshWithCurrentConfig();
        }

        public void RefreshWithCurrentConfig()
        {
            OnNewUserConfig(Controllers.ServerResourceDataController<Data.Shared.UserConfig>.Resource);
        }

        public void OnNewUserConfig(ServerResource<Data.Shared.UserConfig> resource)
        {
            InitializeContextsList();
            // Iterates over a copy, so a context that changes the list during UpdateFromConfig
            // does not break the loop.
            foreach (SignalContext context in contexts.ToArray())
            {
                context.UpdateFromConfig(resource.Value, SensorServiceProvider.IsConnected);
            }

            // The search runs in list order, so the most recently activated accessible context is
            // preferred.
            if (ActiveContext == null || !ActiveContext.Accessible)
            {
                // The currently active context is no longer accessible or null,
                // so we need to activate the next accessible context
                bool foundAccessible = false;
                foreach (SignalContext context in contexts)
                {
                    if (context.Accessible)
                    {
                        foundAccessible = true;
                        ActivateContext(context, true);
                        break;
                    }
                }

                if (!foundAccessible)
                {
                    // With nothing accessible, the active context is cleared and the effect is
                    // forced.
                    ActivateContext(null, false);
                }
            }

            onContextsChange.Invoke(contexts.ToArray());
        }

        public void ActivateContext(SignalContext context, bool softActivate = false)
        {
            // Re-activating the current context skips the deactivate and activate callbacks and
            // the list event; only ForceEffect is updated.
            if (ActiveContext != context)
            {
                if (ActiveContext != null)
                {
                    ActiveContext.OnContextDeactivate();
                }

                ActiveContext = context;
                if (ActiveContext != null)
                {
                    ActiveContext.OnContextActivate();
                    // Move the context to the front of the list
                    contexts.Remove(ActiveContext);
                    // Moving the context to the front keeps the list most-recent-first for the
                    // fallback and red-context searches.
                    contexts.Insert(0, ActiveContext);
                }

                onContextsChange.Invoke(contexts.ToArray());
            }

            // A hard activation sets ForceEffect until a consumer reads it through UseEffect.
            ForceEffect = !softActivate;
        }

        public void ActivateRedContext()
        {
            // An already urgent active context is never displaced by another urgent one.
            if (ActiveContext != null && ActiveContext.SignalState.IsUrgent())
            {
                return;
            }

            SignalContext redContext = contexts
                .Where(c => c.Accessible && c.SignalState.IsUrgent())
                .FirstOrDefault();

            if (redContext == null)
            {
                return;
            }

            ActivateContext(redContext, softActivate: true);
        }

        private void InitializeContextsList()
        {
            // Built once, including inactive children, since contexts deactivate their own
            // GameObject when inaccessible. Init is reapplied on every refresh.
            contexts ??= new List<SignalContext>(GetComponentsInChildren<SignalContext>(true));

            foreach (SignalContext context in contexts)
            {
                context.Init(this);
            }
        }
    }
}
