using Elrelio.Client.Data;
using Elrelio.Client.Services.Controllers;
using UnityEngine;

namespace Elrelio.Client.UI.Controllers
{
  /// <summary>
  /// Displays alerts on the bottom of the home screen whenever a permission is missing.
  /// </summary>
  public class MissingPermissionAlerts : MonoBehaviour
  {
    [SerializeField] private PermissionsDataController permissionsDataController;
    [SerializeField] private GameObject alertsContainer;
    [SerializeField] private GameObject notificationAlert;

    /// <summary>
    /// Updates the visibility state of alerts.
    /// </summary>
    public void UpdateState()
    {
      // Updates are skipped while hidden; OnEnable refreshes so missed changes are caught up.
      if (!isActiveAndEnabled)
      {
        return;
      }
      bool isMissing = permissionsDataController.NotificationPermission.GrantStatus.IsMissing();
      // The container follows the only alert, so it is never shown empty.
      alertsContainer.SetActive(isMissing);
      notificationAlert.SetActive(isMissing);
    }

    private void OnEnable()
    {
      UpdateState();
    }
  }
}
