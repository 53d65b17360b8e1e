/*
 * Shows a notification's verification status text in a color chosen by status. The text is hidden
 * when there is no VerifyData or its status text is empty.
 */
using Elrelio.Client.Data.Shared;
using TMPro;
using UnityEngine;

namespace Elrelio.Client.UI.Components;

public class VerifyNotificationDisplay : MonoBehaviour
{
    [SerializeField] private TMP_Text statusText;
    [SerializeField] private Color verifiedColor;
    [SerializeField] private Color deniedColor;
    [SerializeField] private Color expiredColor;

    public void Setup(NotificationData data)
    {
        var hasStatus = !string.IsNullOrEmpty(data.VerifyData?.StatusText);
        statusText.enabled = hasStatus;
        if (hasStatus)
        {
            statusText.text = data.VerifyData.StatusText;
            // Any status other than Verified or Denied uses expiredColor.
            statusText.color = data.VerifyData.VerificationStatus switch
            {
                VerificationStatus.Verified => verifiedColor,
                VerificationStatus.Denied => deniedColor,
                _ => expiredColor
            };
        }
    }
}
