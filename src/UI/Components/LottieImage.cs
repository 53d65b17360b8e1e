/*
 * Plays a Lottie animation by rendering it with SkiaSharp's Skottie into a CPU bitmap and copying
 * the pixels into a Texture2D shown by the required RawImage. LoadLottie parses JSON and resets
 * the time. Play, Stop and Seek only change IsPlaying and AnimationTime. LateUpdate advances time,
 * loops or clamps it at Duration, rebuilds the bitmap and texture when the pixel size changes, and
 * seeks and renders only when the time or size changed. Rendering objects live between OnEnable
 * and OnDisable, while the parsed animation is released only by OnDestroy or the next LoadLottie.
 */
using System;
using System.IO;
using System.Text;
using Elrelio.Client.UI.UpdateRate;
using Elrelio.Client.UI.Utility;
using SkiaSharp;
using SkiaSharp.Skottie;
using SkiaSharp.SceneGraph;
using UnityEngine;
using UnityEngine.UI;
using Animation = SkiaSharp.Skottie.Animation;

namespace Elrelio.Client.UI.Components
{
    [RequireComponent(typeof(RawImage))]
    public class LottieImage : MonoBehaviour
    {
        [field: SerializeField]
        [Tooltip("Whether this animation will automatically restart upon completion")]
        public bool Loop { get; set; }
        [field: SerializeField]
        [Tooltip("Whether this animation will play automatically on startup")]
        public bool PlayOnAwake { get; set; }
        [field: SerializeField]
        [Tooltip("Whether this animation should skip to the end when it's reenabled")]
        public bool SkipToEndOnDisable { get; set; }
        [field: SerializeField]
        [Tooltip("Custom DPI-scaled resolution, or auto if 0")]
        public Vector2 CustomResolution { get; set; } = Vector2.zero;
        [SerializeField]
        [Tooltip("Default lottie image to load")]
        private TextAsset defaultLottieAsset;

        public bool IsPlaying { get; private set; }
        public float AnimationTime { get; private set; }
        /// <summary>
        /// Returns -1 while no animation is loaded, so the end-of-animation check in LateUpdate
        /// treats any positive time as past the end.
        /// </summary>
        public float Duration => skAnim?.Duration.TotalSeconds is double d ? (float)d : -1;

        private RawImage rawImage;
        private CanvasChangeDetector changeDetector;
        private Canvas rootCanvas;

        private Animation skAnim;
        private SKCanvas skCanvas;
        private SKImageInfo skImageInfo;
        private SKBitmap skBitmap;
        private SKSurface skSurface;

        private Texture2D outputTex;
        /// <summary>
        /// The -1 sentinel differs from every time the animation can reach, including 0, so the
        /// first LateUpdate after a load always seeks and renders.
        /// </summary>
        private float lastAnimationTime = -1;

        public void LoadLottie(string json)
        {
            DisposeAndSetNull(ref skAnim);
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                skAnim = Animation.Create(stream);
            }
            // The new animation is seeked and rendered on the next LateUpdate, even at the same time.
            lastAnimationTime = -1;
            SeekAnimationTime(0);
        }

        public void PlayAnimation()
        {
            IsPlaying = true;
        }

        public void StopAnimation()
        {
            IsPlaying = false;
        }

        public void SeekAnimationTime(float time)
        {
            AnimationTime = time;
        }

        public void RestartAnimation()
        {
            SeekAnimationTime(0);
            PlayAnimation();
        }

        private void InitializeRendering()
        {
            DisposeRenderingObjects();

            var texSize = GetTextureSize();

            // Premultiplied RGBA8888 has the same byte layout as the RGBA32 texture below, which
            // lets RenderFrame copy the raw bitmap bytes straight into it.
            skImageInfo = new SKImageInfo(texSize.x, texSize.y, SKColorType.Rgba8888, SKAlphaType.Premul, SKColorSpace.CreateSrgb());
            skBitmap = new SKBitmap(skImageInfo);
            skSurface = SKSurface.Create(skImageInfo);
            // The canvas draws directly into skBitmap's pixel memory, which is what RenderFrame
            // reads back with GetPixels.
            skCanvas = new SKCanvas(skBitmap);

            outputTex = new Texture2D(texSize.x, texSize.y, TextureFormat.RGBA32, false);
            rawImage.texture = outputTex;
        }

        private void RenderFrame()
        {
            if (!isActiveAndEnabled || skAnim == null || skCanvas == null || skSurface == null || skBitmap == null || outputTex == null) return;

            // Clearing to transparent is needed because the canvas keeps the previous frame's
            // pixels and Skottie draws over them.
            skCanvas.Clear();
            skAnim.Render(skCanvas, skImageInfo.Rect);
            // The byte count is one row's bytes times the row count; for a 100x50 texture that is
            // 400 * 50 = 20000 bytes.
            outputTex.LoadRawTextureData(skBitmap.GetPixels(), skImageInfo.RowBytes * skImageInfo.Height);
            outputTex.Apply();

            // Optional component fetched in Awake; MarkDirty is only called when one is attached.
            if (changeDetector != null)
            {
                changeDetector.MarkDirty();
            }
        }

        private Vector2Int GetTextureSize()
        {
            // Falls back to the RawImage's world-space rect when either custom axis is 0;
            // otherwise scales by the canvas scale, e.g. CustomResolution (64, 64) with a lossy
            // scale of 1.5 gives a 96x96 texture after rounding.
            var worldSize = CustomResolution.x == 0 || CustomResolution.y == 0
                ? rawImage.rectTransform.GetWorldRect().size
                : CustomResolution * rootCanvas.transform.lossyScale;
            return new Vector2Int(
                Mathf.RoundToInt(worldSize.x),
                Mathf.RoundToInt(worldSize.y)
            );
        }

        private void Awake()
        {
            rootCanvas = GetComponentInParent<Canvas>();
            rawImage = GetComponent<RawImage>();
            changeDetector = GetComponent<CanvasChangeDetector>();
            // The default asset only loads when no animation has been set yet, so a LoadLottie
            // call that comes first is kept.
            if (skAnim == null && defaultLottieAsset != null)
            {
                LoadLottie(defaultLottieAsset.text);
            }
            if (PlayOnAwake)
            {
                IsPlaying = true;
            }
        }

        private void OnEnable()
        {
            // Without an animation nothing is allocated here; RenderFrame then returns early, and
            // LateUpdate creates the objects later when the size differs from the still-zero
            // skImageInfo.
            if (skAnim != null)
            {
                InitializeRendering();
            }
            rawImage.enabled = true;
            RenderFrame();
        }

        private void OnDisable()
        {
            if (SkipToEndOnDisable)
            {
                // Seeks to the end so that the last frame is shown once the component is enabled
                // again; with nothing loaded Duration is -1.
                SeekAnimationTime(Duration);
            }
            if (rawImage != null)
            {
                rawImage.enabled = false;
                // The RawImage stops referencing the texture before DisposeRenderingObjects
                // destroys it.
                rawImage.texture = null;
            }
            DisposeRenderingObjects();
        }

        private void LateUpdate()
        {
            if (IsPlaying)
            {
                AnimationTime += Time.deltaTime;
                // Looping restarts at 0 instead of carrying the overshoot, e.g. a 2 s animation at
                // 1.98 s plus a 0.05 s frame jumps to 0, not to 0.03; without Loop the time is
                // clamped to exactly Duration.
                if (AnimationTime > Duration)
                {
                    if (Loop)
                    {
                        AnimationTime = 0;
                    }
                    else
                    {
                        IsPlaying = false;
                        AnimationTime = Duration;
                    }
                }
            }

            var needRender = false;

            var texSize = GetTextureSize();
            // skImageInfo stays zero-sized until the first initialization, so a non-zero size here
            // also covers first-time creation.
            if (texSize.x != skImageInfo.Width || texSize.y != skImageInfo.Height)
            {
                InitializeRendering();
                needRender = true;
            }

            // Seeking only on a changed time keeps a paused animation from re-rendering every
            // frame.
            if (lastAnimationTime != AnimationTime && skAnim != null)
            {
                lastAnimationTime = AnimationTime;
                skAnim.SeekFrameTime(lastAnimationTime);
                needRender = true;
            }

            if (needRender)
            {
                RenderFrame();
            }
        }

        private void OnDestroy()
        {
            DisposeAndSetNull(ref skAnim);
        }

        private void DisposeRenderingObjects()
        {
            DestroyAndSetNull(ref outputTex);
            DisposeAndSetNull(ref skBitmap);
            DisposeAndSetNull(ref skSurface);
            DisposeAndSetNull(ref skCanvas);
        }

        private static void DisposeAndSetNull<T>(ref T obj) where T : IDisposable
        {
            if (obj != null)
            {
                obj.Dispose();
                obj = default;
            }
        }

        private static void DestroyAndSetNull<T>(ref T obj) where T : UnityEngine.Object
        {
            if (obj != null)
            {
                // Destroy defers the actual destruction of the Unity object until the end of the
                // current frame.
                Destroy(obj);
                obj = default;
            }
        }
    }
}
