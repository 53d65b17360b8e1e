/*
 * A full-area Graphic placed behind popups to tint and block the UI under them.
 * PopupPanelsController instantiates it, calls Initialize to copy a panel's shape modifier and set
 * the drag behaviour, then Animate(true) to fade it in; Animate(false) fades it out and destroys
 * the object. Pointer presses on it are forwarded through OnClick.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Elrelio.Client.UI.Controllers;
using Elrelio.Client.UI.Utility;
using Elrelio.Client.Window;
using Elrelio.Client.Window.Dragging;

namespace Elrelio.Client.UI.Components
{
[RequireComponent(typeof(Graphic))]
public class BackgroundBlock : MonoBehaviour, IPointerDownHandler
{
    public UnityEvent<PointerEventData> OnClick;
    
    [SerializeField]
    private float fadeDuration = 0.15f;

    [SerializeField]
    private FreeModifierClone freeModifierClone;
    
    [SerializeField]
    private WindowDragHandle windowDragHandle;
    
    private Graphic graphic;
    private Coroutine animCrt;

    public void Initialize(PopupPanel panel, bool propagateDragging)
    {
        freeModifierClone.Source = panel.BackgroundBlockSource;
        // The window drag handle is enabled only when propagateDragging is true.
        windowDragHandle.enabled = propagateDragging;
    }

    public void Animate(bool active)
    {
        // Init runs here too so graphic is set even if Awake has not run yet, for example on an
        // inactive instance.
        Init();
        
        if (active)
        {
            gameObject.SetActive(true);
        }
        graphic.CrossFadeAlpha(active ? 1 : 0, fadeDuration, true);
        // Only an active block catches raycasts, so a block that is fading out already lets clicks
        // through.
        graphic.raycastTarget = active;

        if (animCrt != null)
        {
            // Stops a pending destroy, so showing a block again during its fade-out keeps it
            // alive.
            StopCoroutine(animCrt);
        }

        if (!active)
        {
            // A coroutine cannot be started on an inactive object, so in that case the block is
            // destroyed at once without a fade.
            if (isActiveAndEnabled)
            {
                animCrt = StartCoroutine(DeactivateCrt());
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }

    private IEnumerator DeactivateCrt()
    {
        // A realtime wait matches the fade above, which ignores time scale, so the object is
        // destroyed when the fade ends even if time is scaled.
        yield return new WaitForSecondsRealtime(fadeDuration);
        Destroy(gameObject);
    }

    private void Awake()
    {
        Init();
    }

    private void Init()
    {
        if (graphic == null)
        {
            graphic = GetComponent<Graphic>();
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        OnClick.Invoke(eventData);
    }
}
}
