/*
 * Keeps the settings permissions panel up to date: while it is enabled, the permissions data
 * controller runs fast queries. Each permission change passes the current notification and
 * location permissions to their handlers.
 */
using Elrelio.Client.Data;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.UI.Components;
using UnityEngine;

namespace Elrelio.Client.UI.Controllers
{
  /// <summary>
  /// Updates and handles the permissions panel in the settings screen.
  /// </summary>
  public class PermissionsPanelController : MonoBehaviour
  {
    [SerializeField] private PermissionsDataController dataController;
    [SerializeField] private PermissionHandler notificationHandler;
    [SerializeField] private PermissionHandler locationHandler;

    public void OnPermissionsChange()
    {
      if (!isActiveAndEnabled)
      {
        return;
      }
      notificationHandler.Setup(dataController.NotificationPermission);
      locationHandler.Setup(dataController.LocationPermission);
    }

    private void OnEnable()
    {
      // Fast querying is turned on before the first refresh, and turned off again on disable.
      dataController.EnableFastQuery(true);
      OnPermissionsChange();
    }

    private void OnDisable()
    {
      dataController.EnableFastQuery(false);
    }
  }
}
