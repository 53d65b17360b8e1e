/*
 * Shows the outcome of a verification; VerifyUIController uses it for the confirmed, denied and
 * expired cases. Activate opens the panel, shows when the notification was created and its
 * message, and clears the okay button's loading state; Acknowledge hands the acknowledgement to
 * VerifyUIController, which sends it at most once per request.
 */
using UnityEngine;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.UI.Components;

namespace Elrelio.Client.UI.Controllers
{
public class VerifyResultUIController : MonoBehaviour
{
    [SerializeField]
    private VerifyUIController rootController;
    
    [SerializeField]
    private PopupPanel popupPanel;
    [SerializeField]
    private RelativeTimeText timeText;
    [SerializeField]
    private TMPro.TMP_Text messageText;
    [SerializeField]
    private LoadingButton okayButton;

    public void Activate(NotificationData data)
    {
        popupPanel.Animate(true);

        if (timeText != null)
        {
            timeText.SetTime(data.CreateDate);
        }

        if (messageText != null)
        {
            messageText.text = data.Message;
        }

        if (okayButton != null)
        {
            okayButton.SetLoading(false);
        }
    }

    public void Deactivate()
    {
        popupPanel.Animate(false); 
    }

    public void Acknowledge()
    {
        rootController.AcknowledgeCurrentRequest();
    }
}
}
