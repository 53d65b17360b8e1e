using Elrelio.Client.Data;
using Elrelio.Client.Services.Controllers;
using UnityEngine;
using UnityEngine.Events;
using ICustomLogger = Elrelio.Client.Services.Logging.ICustomLogger;
using PrefixedLogger = Elrelio.Client.Services.Logging.PrefixedLogger;

namespace Elrelio.Client.UI.Controllers
{
  /// <summary>
  /// On application startup, if the permissions panel has not been seen yet, or if the permissions panel version has changed, shows the panel.
  /// </summary>
  public class PermissionsPanelLaunch : MonoBehaviour
  {
    [Tooltip("Key used to store whether the user has dismissed/acknowledged the permissions screen")]
    [SerializeField] private string playerPrefsKey;
    [Tooltip("Permissions screen version. If this changes, the permissions panel is shown to users with some non-accepted permissions again when they update")]
    [SerializeField] private string version;
    [Tooltip("Reference to the singleton permissions data conotroller")]
    [SerializeField] private PermissionsDataController permissionsDataController;
    [Tooltip("Invoked when the permissions panel should be automatically launched")]
    [SerializeField] private UnityEvent forceShowPermissions;
    [Tooltip("[Editor only] If true, this script pretends that the user has never dismissed the permissions screen (simulates a first-time startup)")]
    [SerializeField] private bool ignorePrefsInEditor;

    private static readonly ICustomLogger logger = new PrefixedLogger("PermissionsPanelLaunch");

    /// <summary>
    /// Can be tied to interaction events (e.g. close buttons) to mark the permissions panel as viewed.
    /// </summary>
    public void MarkPermissionsViewed()
    {
      logger.Log($"User marked permissions as viewed. ({playerPrefsKey}, {version})");
      // Stores the current version. Changing the version field later makes the stored value
      // mismatch, so the panel shows again.
      PlayerPrefs.SetString(playerPrefsKey, version);
    }

    private void OnEnable()
    {
      // A key that was never written reads back as the default, so a first launch shows the panel
      // unless the version equals that default.
      string prefValue = PlayerPrefs.GetString(playerPrefsKey);
      logger.Log("Current permissions viewed state: " + (string.IsNullOrEmpty(prefValue) ? "not seen" : prefValue));
      // In the editor, ignorePrefsInEditor simulates a first-time startup regardless of the stored
      // value.
      if (prefValue != version || (Application.isEditor && ignorePrefsInEditor))
      {
        StartCoroutine(ForceShowCrt());
      }
    }

    private System.Collections.IEnumerator ForceShowCrt()
    {
      GrantStatus notif = GrantStatus.Unspecified, loc = GrantStatus.Unspecified;

      // The status of permissions isn't fetched normally unless something opens the permissions screen manually,
      // So let's wait until they are.
      yield return new WaitForSeconds(1);
      yield return new WaitUntil(() =>
      {
        notif = permissionsDataController.NotificationPermission.GrantStatus;
        loc = permissionsDataController.LocationPermission.GrantStatus;
        return notif != GrantStatus.Unspecified && loc != GrantStatus.Unspecified;
      });
      logger.Log($"Initial permission statuses: Notification {notif}, Location {loc}");
      // The panel shows if notifications are not allowed, or if location is neither allowed nor
      // disabled. Nothing here marks it viewed; only MarkPermissionsViewed stores the version.
      if (notif != GrantStatus.Allowed || (loc != GrantStatus.Allowed && loc != GrantStatus.Disabled))
      {
        forceShowPermissions.Invoke();
      }
    }
  }
}
