/*
 * Loads a sprite for a URI through ImageCache into a UI Image, toggling optional loading and
 * fallback objects by load state. SetUri, SetUrl and SetSprite are the entry points. SetUri
 * restarts the UpdateTexture coroutine when active; otherwise OnEnable starts it later. A loaded
 * texture and sprite are registered with ObjectMemoryTracker while held. They are released when
 * the URI changes, the component is disabled or a sprite is set directly. Each request gets its
 * own CancellationTokenSource, which is cancelled whenever a new request starts or resources are
 * released.
 */
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Utility;
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components;

public class UriImage : MonoBehaviour
{
    private static ICustomLogger logger = new PrefixedLogger("UriImage");

    private enum LoadState
    {
        Disabled,
        Loading,
        Loaded,
    }

    [Tooltip("If not null (and if deactivating this object won't disable this component), this object is used to activate the image instead of enabling the image itself")]
    [SerializeField] private GameObject imageObject;

    [Tooltip("Optional object to activate when the image is loading")]
    [SerializeField] private GameObject loadingObject;

    [Tooltip("Optional object to activate when the image is empty or failed to load")]
    [SerializeField] private GameObject fallbackObject;

    [Tooltip("Initial URL to download, if none is initialized via code")]
    [SerializeField] private string initialUrl;

    [Tooltip("Additional options for the image loading process")]
    [SerializeField] private ImageRequestOptions options;

    private Image image;
    private bool useImageObject;

    /// <summary>
    /// Stops Awake from applying initialUrl when code has already set a URI before Awake ran.
    /// </summary>
    private bool hasInitializedUri = false;

    private Uri uri;
    private Texture2DSpritePair uriResult;
    /// <summary>
    /// Lets Awake leave a sprite set through SetSprite before Awake visible instead of hiding it.
    /// </summary>
    private bool hasCustomSprite;
    private Coroutine updateCrt;

    private CancellationTokenSource updateCts;

    public void SetUri(Uri uri)
    {
        // Uri compares by value. Re-setting the same URI keeps the current texture, so the old
        // image stays visible while reloading and no loading state is shown.
        if (this.uri != uri)
        {
            TryReleaseTexture();
        }

        this.uri = uri;
        hasInitializedUri = true;

        // When inactive the URI is only stored; OnEnable starts the load.
        if (!isActiveAndEnabled)
        {
            return;
        }

        if (updateCrt != null)
        {
            StopCoroutine(updateCrt);
        }

        updateCrt = StartCoroutine(UpdateTexture());
    }

    public void SetUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            // An empty URL clears the image instead of loading.
            Clear();
            return;
        }

        Uri uriObj;
        try
        {
            uriObj = new Uri(url);
        }
        catch (Exception ex)
        {
            // An unparsable URL is logged and the current image is left unchanged.
            logger.LogError(ex);
            return;
        }

        SetUri(uriObj);
    }

    public void SetSprite(Sprite sprite)
    {
        if (!VerifyImageExists())
        {
            return;
        }

        // Stops any pending load and frees the held texture before taking the sprite. Clearing uri
        // keeps OnEnable from reloading over it.
        ReleaseResources();
        uri = null;

        image.sprite = sprite;
        SetLoadState(sprite != null ? LoadState.Loaded : LoadState.Disabled);
        hasCustomSprite = sprite != null;
    }

    public void Clear()
    {
        SetSprite(null);
    }

    private void Awake()
    {
        if (!hasCustomSprite)
        {
            SetLoadState(LoadState.Disabled);
        }

        if (!hasInitializedUri
            && !string.IsNullOrEmpty(initialUrl)
            && Uri.TryCreate(initialUrl,
                UriKind.Absolute,
                out Uri validUri))
        {
            // TryCreate with UriKind.Absolute ignores relative URLs silently.
            SetUri(validUri);
        }

        hasInitializedUri = true;
    }

    private void OnEnable()
    {
        if (uri != null)
        {
            SetUri(uri);
        }
    }

    private void OnDisable()
    {
        // Disabling frees the texture, and the stored uri lets OnEnable load it again.
        ReleaseResources();
    }

    private bool VerifyImageExists()
    {
        if (image == null)
        {
            // The lookup is cached once found and retried on each call while the Image is still
            // null.
            useImageObject = imageObject != null && !transform.IsChildOf(imageObject.transform);

            if (useImageObject)
            {
                image = imageObject.GetComponent<Image>();
            }
            else
            {
                image = GetComponent<Image>();
            }
        }

        return image != null;
    }

    private void ReleaseResources()
    {
        if (updateCrt != null)
        {
            StopCoroutine(updateCrt);
        }

        TryReleaseTexture();
    }

    private IEnumerator UpdateTexture()
    {
        hasCustomSprite = false;
        // Cancels and disposes the previous request's token before a new one is created.
        FinalizeRequest();
        updateCts = new CancellationTokenSource();

        Task<Texture2DSpritePair> req = ImageCache.RequestImageAsync(uri, options, updateCts.Token);
        // A request the cache completes at once skips the loading state, so no loading flash
        // appears.
        if (!req.IsCompleted)
        {
            // If an image is already held, it stays shown while the new one loads.
            if (uriResult == null)
            {
                SetLoadState(LoadState.Loading);
            }

            while (!req.IsCompleted)
            {
                yield return null;
            }
        }

        FinalizeRequest();
        Texture2DSpritePair result = req.Result;
        // The cache returned the pair already held, so it is kept without registering it again.
        if (result != null && result == uriResult)
        {
            SetLoadState(LoadState.Loaded);
            yield break;
        }

        // Frees the previous pair before the new result is registered, so at most one pair is
        // held.
        TryReleaseTexture();

        if (!VerifyImageExists()
            || result == null)
        {
            SetLoadState(LoadState.Disabled);
            yield break;
        }

        uriResult = result;
        ObjectMemoryTracker.RegisterObject(uriResult.Texture2D);
        ObjectMemoryTracker.RegisterObject(uriResult.Sprite);

        image.sprite = uriResult.Sprite;
        SetLoadState(LoadState.Loaded);
    }

    private void TryReleaseTexture()
    {
        FinalizeRequest();

        if (uriResult != null)
        {
            // Clears the Image only if it still shows this pair's sprite.
            if (uriResult.Sprite == image.sprite)
            {
                image.sprite = null;
            }

            ObjectMemoryTracker.ReleaseObject(uriResult.Texture2D);
            ObjectMemoryTracker.ReleaseObject(uriResult.Sprite);
            uriResult = null;
            SetLoadState(LoadState.Disabled);
        }
    }

    private void FinalizeRequest()
    {
        if (updateCts != null)
        {
            updateCts.Cancel();
            updateCts.Dispose();
            updateCts = null;
        }
    }

    /// <summary>
    /// Loaded shows only the image. Loading shows the loading object, or the fallback when there is
    /// none. Disabled shows only the fallback.
    /// </summary>
    private void SetLoadState(LoadState state)
    {
        if (VerifyImageExists())
        {
            // The image is shown through imageObject's active state when one is in use, and
            // otherwise by enabling the Image component.
            if (useImageObject)
            {
                imageObject.SetActive(state == LoadState.Loaded);
            }
            else
            {
                image.enabled = state == LoadState.Loaded;
            }
        }

        if (loadingObject != null)
        {
            loadingObject.SetActive(state == LoadState.Loading);
        }

        if (fallbackObject != null)
        {
            fallbackObject.SetActive(state == LoadState.Disabled
                || (state == LoadState.Loading
                && loadingObject == null));   // Only show fallback if we have no other loading state alternative
        }
    }
}
