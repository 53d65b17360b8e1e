/*
 * Chooses which of the configured file screens is visible. On enable, each screen is given this
 * controller and asked in array order whether it wants to be active; the first to accept is shown
 * and every later one is hidden. ForceActivateScreen shows one chosen screen without asking the
 * others, BackToMainScreen cancels the running screen capture and clears its last result, and
 * disabling tells the data controller to deactivate finished files.
 */
using Elrelio.Client.Services.Capture;
using Elrelio.Client.Services.Contexts;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.UI.Controllers;
using UnityEngine;

namespace Elrelio.Client.Services.Controllers;

public class FilesUIController : MonoBehaviour
{
    [field: SerializeField]
    public FilesDataController DataController { get; private set; }

    [field: SerializeField]
    public FilesContext FilesContext { get; private set; }

    [SerializeField]
    private FileScreenController[] screens;

    public void UpdateActiveScreen()
    {
        // Once a screen has claimed activity, later screens are hidden without being queried, so
        // array order sets priority; if no screen accepts, all of them end up hidden.
        bool gotActive = false;
        foreach (var s in screens)
        {
            // Every screen gets the controller reference, including those skipped by the query.
            s.SetUIController(this);
            if (gotActive)
            {
                s.UpdateScreenActive(active: false);
            } 
            else
            {
                gotActive = s.HandleActiveQuery();
                s.UpdateScreenActive(active: gotActive);
            }   
        }
    }

    public void ForceActivateScreen(FileScreenController activeScreen)
    {
        // The others are hidden first: showing a screen can change the capture state, which
        // switches the screens again, and that switch must not be undone here.
        foreach (var s in screens)
        {
            if (activeScreen != s)
                s.UpdateScreenActive(active: false);
        }
        foreach (var s in screens)
        {
            if (activeScreen == s)
                s.UpdateScreenActive(active: true);
        }
    }

    public void BackToMainScreen()
    {
        CaptureService.Instance.CancelScreenCapture();
        CaptureService.Instance.LastResult = null;
    }

    private void OnEnable()
    {
        UpdateActiveScreen();
    }

    private void OnDisable()
    {
        // The data controller may be left unassigned, and then nothing is deactivated.
        if (DataController != null)
        {
            DataController.DeactivateFinishedFiles();
        }
    }
}
