/*
 * Keeps one GameObject's active state in step with a SignalStateController: each frame, the object
 * is shown only while the controller's ActiveProvider is linkedProvider, and hidden otherwise.
 */
using System;
using UnityEngine;
using Elrelio.Client.Services.Contexts;
using Elrelio.Client.Services.Controllers;

namespace Elrelio.Client.UI.Components
{
public class ActiveSignalStateProviderLink : MonoBehaviour
{
    [Tooltip("Root SignalStateController")]
    [SerializeField]
    private SignalStateController rootController;
    
    [Tooltip("If the controller's singleton provider is equal to this property, then the linked object will be active")]
    [SerializeField]
    private SignalStateProvider linkedProvider;
    
    [Tooltip("Object to activate/deactivate")]
    [SerializeField]
    private GameObject linkedObject;

    private void Update()
    {
        var desiredState = rootController.ActiveProvider == linkedProvider;
        // Comparing with activeSelf first means SetActive is only called when the state actually
        // changes, not every frame.
        if (desiredState != linkedObject.activeSelf)
        {
            linkedObject.SetActive(desiredState);
        }
    }
}
}
