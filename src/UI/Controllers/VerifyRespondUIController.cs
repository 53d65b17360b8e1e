/*
 * Shows an incoming verification request and collects the user's yes/no answer. Activate stores
 * the notification, opens the panel, shows its message and re-enables the buttons; SetChoice locks
 * the buttons, marks the chosen one as loading and forwards the answer to VerifyUIController. Each
 * frame Update draws a countdown to the request's expiry once less than maxTimerSeconds remain;
 * before that, or with no expiry, the timer shows a full fill, no number and the icon.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.UI.Components;

namespace Elrelio.Client.UI.Controllers
{
public class VerifyRespondUIController : MonoBehaviour
{
    [SerializeField]
    private VerifyUIController rootController;
    
    [SerializeField]
    private PopupPanel popupPanel;
    [SerializeField]
    private TMP_Text messageText;
    
    [SerializeField]
    private CanvasGroup buttonGroup;
    [SerializeField]
    private LoadingButton confirmButton;
    [SerializeField]
    private LoadingButton denyButton;

    [SerializeField]
    private Image timerFillImage;
    [SerializeField]
    private TMP_Text timerText;
    [SerializeField]
    private GameObject timerIcon;
    [SerializeField]
    private float maxTimerSeconds;

    private NotificationData data;

    public void Activate(NotificationData data)
    {
        this.data = data;
        
        popupPanel.Animate(true);
        
        if (messageText != null)
        {
            messageText.text = data.Message;
        }

        ResetChoice();
    }

    public void Deactivate()
    {
        popupPanel.Animate(false); 
    }
    
    /// <summary>
    /// Only the pressed button shows loading; the group stays non-interactable until the next
    /// Activate calls ResetChoice.
    /// </summary>
    public void SetChoice(bool isThisYou)
    {
        buttonGroup.interactable = false;
        confirmButton.SetLoading(isThisYou);
        denyButton.SetLoading(!isThisYou);
        rootController.SubmitResponseToCurrentRequest(isThisYou);
    }

    private void ResetChoice()
    {
        if (buttonGroup != null)
        {
            buttonGroup.interactable = true;
        }

        if (confirmButton != null)
        {
            confirmButton.SetLoading(false);
        }

        if (denyButton != null)
        {
            denyButton.SetLoading(false);
        }
    }

    private void Update()
    {
        if (data != null && data.VerifyData?.VerificationExpiresAt != null)
        {
            // Total lifetime of the request, from its creation to its expiry.
            var maxDurationSeconds =
                (float)(data.VerifyData.VerificationExpiresAt.Value - data.CreateDate).TotalSeconds;
            // Remaining time is measured against DateTime.UtcNow, so it is only correct when the
            // expiry is a UTC time.
            var durationSeconds = (float)(data.VerifyData.VerificationExpiresAt.Value - DateTime.UtcNow).TotalSeconds;

            if (durationSeconds < maxTimerSeconds)
            {
                // The fill is scaled against the shorter of the lifetime and the timer window.
                // Example: maxTimerSeconds 30, lifetime 60 and 12 s left give fill 0.4 and text
                // 12; 2.3 s left shows 3 because of rounding up, and past expiry shows 0 with an
                // empty fill.
                timerFillImage.fillAmount = Mathf.Clamp01(durationSeconds / Mathf.Min(maxDurationSeconds, maxTimerSeconds));
                timerText.text = Mathf.CeilToInt(Mathf.Max(0f, durationSeconds)).ToString();
                timerIcon.SetActive(false);
            }
            else
            {
                ResetTimer();
            }
        }
        else
        {
            ResetTimer();
        }
    }

    private void ResetTimer()
    {
        timerFillImage.fillAmount = 1f;
        timerText.text = "";
        timerIcon.SetActive(true);
    }
}
}
