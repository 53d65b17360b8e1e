/*
 * Maps CaptureService's compatibility state onto a VerticalIconButton: UpdateButtonState picks an
 * interactable level and a tooltip text from the same state. Compatible gives the full level and
 * an empty tooltip; the three app-related problems (app not found, no default app, default app
 * mismatch) give the warning level; every other state disables the button. Texts come from the
 * inspector, and warning tooltips get a second line with clickForDetailsText. Nothing here calls
 * UpdateButtonState on its own, so callers must invoke it when compatibility changes.
 */
using Elrelio.Client.Services.Capture;
using UnityEngine;

namespace Elrelio.Client.UI.Components
{
public class CaptureButton : MonoBehaviour
{
    [SerializeField]
    private VerticalIconButton button;

    [SerializeField]
    private string evaluatingText;
    
    [SerializeField]
    private string incompatibleOSText;
    
    [SerializeField]
    private string incompatibleAppText;
    
    [SerializeField]
    private string incompatibleAppVersionText;
    
    [SerializeField]
    private string defaultAppUnspecifiedText;
    
    [SerializeField]
    private string appNotInstalledText;

    [SerializeField]
    private string compatibilityErrorText;

    [SerializeField]
    private string clickForDetailsText;

    public void UpdateButtonState()
    {
        var state = CaptureService.Instance.Compatibility;

        VerticalIconButton.InteractableType interactableType;
        switch (state)
        {
            case CaptureCompatibility.Compatible:
                interactableType = VerticalIconButton.InteractableType.Full;
                break;
            
            case CaptureCompatibility.AppNotFound:
            case CaptureCompatibility.DefaultAppUnspecified:
            case CaptureCompatibility.DefaultAppMismatch:
                interactableType = VerticalIconButton.InteractableType.Warning;
                break;
            
            // Every other state, including NotEvaluated, IncompatibleAppVersion and the OS
            // incompatibilities, disables the button.
            default:
                interactableType = VerticalIconButton.InteractableType.Disabled;
                break;
        }
        button.SetInteractable(interactableType, false);

        string text;
        switch (state)
        {
            case CaptureCompatibility.NotEvaluated:
                text = evaluatingText;
                break;
            
            case CaptureCompatibility.IncompatibleOS:
            case CaptureCompatibility.IncompatibleOSVersion:
                text = incompatibleOSText;
                break;
            
            case CaptureCompatibility.IncompatibleAppVersion:
                text = incompatibleAppVersionText;
                break;
            
            case CaptureCompatibility.AppNotFound:
                text = appNotInstalledText;
                break;
            
            case CaptureCompatibility.DefaultAppMismatch:
                text = incompatibleAppText;
                break;
            
            case CaptureCompatibility.DefaultAppUnspecified:
                text = defaultAppUnspecifiedText;
                break;
            
            case CaptureCompatibility.Compatible:
                text = "";
                break;
            
            // Any state not listed above falls back to the generic compatibility error text.
            default:
                text = compatibilityErrorText;
                break;
        }
        
        // Example: for AppNotFound the tooltip becomes appNotInstalledText, a newline, then
        // clickForDetailsText.
        if (interactableType == VerticalIconButton.InteractableType.Warning)
        {
            text = $"{text}\n{clickForDetailsText}";
        }
        
        button.SetTooltip(text);
    }
}
}
