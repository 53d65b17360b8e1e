/*
 * Turns a Button into a launcher for an admin web page. A click swaps the settings icon for a
 * loading icon and disables the button, asks SensorService for the admin page address, appends
 * urlSuffix and opens the result with Application.OpenURL. If no address comes back, it logs a
 * warning and shows a toast instead. The loading state is cleared after either outcome and again
 * whenever the component is enabled.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Services.Sensor;
using Elrelio.Client.UI.Components.Toasts;

namespace Elrelio.Client.UI.Components
{
[RequireComponent(typeof(Button))]
public sealed class AdminPanelLauncher : MonoBehaviour
{
    [SerializeField]
    private GameObject settingsIconImage;

    [SerializeField]
    private GameObject loadingIconImage;
    
    [SerializeField]
    private ToastData unreachableToast;
    
    [SerializeField]
    private string urlSuffix;

    private Button btn;
    private SensorService sensorService;

    private void Awake()
    {
        btn = GetComponent<Button>();
        sensorService = new SensorService();
        
        // Hookup click listener
        btn.onClick.AddListener(OnClickOpen);
    }

    private void OnEnable()
    {
        // Resets the icons and interactability each time the object is enabled, so a launcher
        // disabled mid-request does not come back stuck in the loading state.
        SetLoading(false);
    }

    private void SetLoading(bool loading)
    {
        if (settingsIconImage != null)
        {
            settingsIconImage.SetActive(!loading);
        }

        if (loadingIconImage != null)
        {
            loadingIconImage.SetActive(loading);
        }
        
        btn.interactable = !loading;
    }

    private async void OnClickOpen()
    {
        SetLoading(true);
        
        var url = await ResolveUrl();

        // A null or whitespace answer from ResolveUrl is the unreachable case, handled in the else
        // branch.
        if (!string.IsNullOrWhiteSpace(url))
        {
            Application.OpenURL(url);
        }
        else
        {
            logger.LogWarning("[Admin] Admin portal unreachable.");
            // The toast is skipped when no ToastManager instance exists; the warning is still
            // logged.
            if (ToastManager.Instance != null)
            {
                ToastManager.Instance.DisplayToast(unreachableToast);
            }
        }
        
        SetLoading(false);
    }

    private async Task<string> ResolveUrl()
    {
        var adminPage = await sensorService.GetAdminPageAsync();

        // A null, empty or whitespace-only answer returns null, which OnClickOpen treats as
        // unreachable.
        if (string.IsNullOrWhiteSpace(adminPage))
        {
            return null;
        }
        
        // The suffix is appended as-is, with no separator added between the two strings.
        return adminPage + urlSuffix;
    }

    private static ICustomLogger logger = new PrefixedLogger(nameof(AdminPanelLauncher));
}
}
