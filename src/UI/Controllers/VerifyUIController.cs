/*
 * Decides which verification panel is on screen. VerifyDataController's open notifications arrive
 * through OnOpenRequestsChange; the first becomes the current request and is shown in the respond
 * panel if it is a request, or in the confirmed, denied or expired result panel by its status. The
 * child panels call back with the user's answer or acknowledgement, which is passed to the data
 * controller at most once per current request. When one request replaces another, the next panel
 * appears only after panelActivationDelay seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.UI.Components.Toasts;

namespace Elrelio.Client.UI.Controllers
{
public class VerifyUIController : MonoBehaviour
{
    [Header("References")]
    [SerializeField]
    private VerifyDataController dataController;
    
    [SerializeField]
    private VerifyRespondUIController respondPanel;
    [SerializeField]
    private VerifyResultUIController confirmedPanel;
    [SerializeField]
    private VerifyResultUIController deniedPanel;
    [SerializeField]
    private VerifyResultUIController expiredPanel;

    [Header("Settings")]
    [Tooltip("Minimum seconds after the user responds to one request before the next pops up")]
    [SerializeField]
    private float panelActivationDelay;
    
    [Tooltip("Displayed if the current request expires")]
    [SerializeField]
    private ToastData currentRequestExpireToast;
    
    private NotificationData currentRequest;
    private bool tookActionOnCurrentRequest;
    
    private Coroutine activatePanelCrt;

    public void OnOpenRequestsChange(IEnumerable<NotificationData> requests)
    {
        // Changes that arrive while disabled are ignored; OnEnable re-reads OpenRequests instead.
        if (!isActiveAndEnabled)
        {
            return;
        }

        // The current request is kept as long as it is still in the list, so new arrivals never
        // displace it; it changes only when it leaves the list or nothing is shown.
        if (currentRequest == null || !requests.Contains(currentRequest))
        {
            // If the request that just left was a verification request whose status reads Expired,
            // the expiry toast is shown.
            if (currentRequest?.NotificationType == NotificationType.VerificationRequest &&
                currentRequest?.VerifyData?.VerificationStatus == VerificationStatus.Expired)
            {
                if (currentRequestExpireToast != null)
                {
                    currentRequestExpireToast.Display();
                }
            }

            // With an empty list this passes null, which closes every panel.
            UpdateCurrentRequest(requests.FirstOrDefault());
        }
    }

    public void AcknowledgeCurrentRequest()
    {
        if (currentRequest != null && !tookActionOnCurrentRequest)
        {
            // The flag is set before the call so repeat clicks send nothing more; it is cleared
            // only when the current request changes.
            tookActionOnCurrentRequest = true;
            dataController.AcknowledgeVerifyNotification(currentRequest);
        }
    }
    
    public void SubmitResponseToCurrentRequest(bool isThisYou)
    {
        if (currentRequest != null && !tookActionOnCurrentRequest)
        {
            tookActionOnCurrentRequest = true;
            dataController.SubmitVerifyResponse(currentRequest, isThisYou);
        }
    }

    private void UpdateCurrentRequest(NotificationData request)
    {
        // Read before replacing: moving from one request to the next waits for the delay, while
        // the first request after none appears at once. Example: A leaves with B queued, all
        // panels close and B appears after panelActivationDelay.
        var hadRequest = currentRequest != null;
                
        if (currentRequest != request)
        {
            tookActionOnCurrentRequest = false;
        }
                
        currentRequest = request;
                
        // All four panels close first, so at most one is open after activation.
        respondPanel.Deactivate();
        confirmedPanel.Deactivate();
        deniedPanel.Deactivate();
        expiredPanel.Deactivate();

        if (hadRequest)
        {
            ActivatePanelDelayed();
        }
        else
        {
            ActivatePanel();
        }
    }

    private void ActivatePanel()
    {
        if (currentRequest == null)
        {
            return;
        }
        
        if (currentRequest.NotificationType == NotificationType.VerificationRequest)
        {
            respondPanel.Activate(currentRequest);
        }
        else if (currentRequest.NotificationType == NotificationType.VerificationResponse ||
                 currentRequest.NotificationType == NotificationType.VerificationExpired)
        {
            // A result with no status or any other status shows no panel.
            switch (currentRequest.VerifyData?.VerificationStatus)
            {
                case VerificationStatus.Verified:
                    confirmedPanel.Activate(currentRequest);
                    break;
                
                case VerificationStatus.Denied:
                    deniedPanel.Activate(currentRequest);
                    break;
                
                case VerificationStatus.Expired:
                    expiredPanel.Activate(currentRequest);
                    break;
                
                default:
                    break;
            }
        }
    }

    private void ActivatePanelDelayed()
    {
        // Restarting replaces a pending delay, so only the latest change activates a panel and the
        // wait starts over.
        if (activatePanelCrt != null)
        {
            StopCoroutine(activatePanelCrt);
        }
                
        activatePanelCrt = StartCoroutine(ActivatePanelDelayedCrt());
    }

    private IEnumerator ActivatePanelDelayedCrt()
    {
        // Scaled time, unlike the realtime fade waits in BackgroundBlock.
        yield return new WaitForSeconds(panelActivationDelay);
        ActivatePanel();
        // Cleared after running so OnEnable only restarts a delay that was cut short.
        activatePanelCrt = null;
    }

    private void OnEnable()
    {
        // A delayed activation was stopped with the object; it starts again.
        if (activatePanelCrt != null)
        {
            ActivatePanelDelayed();
        }
        // Runs after the restart, so if the list changed while disabled this update can replace
        // the restarted delay.
        OnOpenRequestsChange(dataController.OpenRequests);
    }
}
}
