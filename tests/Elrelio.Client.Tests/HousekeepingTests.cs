using System;
using System.Linq;
using System.Threading.Tasks;
using Elrelio.Client.UI.Components;
using Elrelio.Client.UI.Controllers;
using Elrelio.Client.Utility;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;
using Xunit;

namespace Elrelio.Client.Tests
{
    /// <summary>Job 16: the GPU sentinel's restart rule and the profile pictures.</summary>
    public class HousekeepingTests
    {
        private readonly ScenePlayer player = ScenePlayer.Shared;

        [Fact]
        public void GpuFailuresAfterASuccessDontRestartWithRecoveryOff()
        {
            // The test config turns GpuFaultRecovery off.
            Assert.True(player.WaitFor(() => Logged("[GpuSentinel] GPU check succeeded!")));
            // Set only once a success is logged, so the failures follow a success; every GPU check
            // fails until the finally clears it.
            ComputeBuffer.StandInFail = true;
            try
            {
                Assert.True(player.WaitFor(() => Logged("[GpuSentinel] GPU check failed 3 times!")));
                Assert.True(Logged("GpuFaultRecovery is not enabled, so the app will not restart."));
                Assert.False(Logged("[AppRestart] Restarting the app"));
                Assert.False(StandInPlayer.QuitRequested);
            }
            finally
            {
                // Cleared in finally so later tests' GPU checks succeed even when an assert above
                // throws.
                ComputeBuffer.StandInFail = false;
            }
        }

        [Fact]
        public void ProfilePicturesAreDownloadedCachedAndShownAndABrokenOneIsReported()
        {
            const string images = "https://localhost:59776/images/";
            // An avatar of its own, which no participant list rebinds, and URLs of its own, so no
            // earlier request (made while another test had the Sensor stopped) is reused.
            string test = "?test=" + Guid.NewGuid().ToString("N");
            string url = images + "5d1c0a52-7f3e-4b8a-9c21-0a1b2c3d4e03.png" + test;
            var go = player.Do(() => new GameObject("TestAvatar", typeof(RectTransform), typeof(Image)));
            try
            {
                UriImage avatar = player.Do(() => go.AddComponent<UriImage>());
                player.Do(() => avatar.SetUrl(url));
                // The sprite's name carries the URL, so the wait holds only once this URL's image
                // is bound, not any earlier sprite.
                Assert.True(player.WaitFor(() => avatar.GetComponent<Image>().sprite?.name == "Sprite " + url));
                Sprite shown = player.Do(() => avatar.GetComponent<Image>().sprite);

                var again = Request(new Uri(url));
                var broken = Request(new Uri(images + "removed.png" + test));

                // Same instance, not merely equal: the second request must be served from the
                // cache.
                Assert.Same(shown, again.Sprite);
                // A failed download yields null; ReportErrors makes the cache log the result and
                // status code checked next.
                Assert.Null(broken);
                Assert.True(Logged($"[ImageCache] Error retrieving image from {images}removed.png{test}: Result ProtocolError, Code 404"));
            }
            finally
            {
                // Destroyed on the player thread, since scene objects are only touched between
                // frames.
                player.Do(() => Object.Destroy(go));
            }
        }

        private Texture2DSpritePair Request(Uri uri)
        {
            Task<Texture2DSpritePair> request = player.Do(() => ImageCache.RequestImageAsync(uri, new ImageRequestOptions { ReportErrors = true }));
            // A bounded wait, so a hung download fails the test instead of blocking the run;
            // Result is read only after it completed.
            Assert.True(request.Wait(TimeSpan.FromSeconds(20)));
            return request.Result;
        }

        private static bool Logged(string text)
        {
            // Same lock as the Recorder, which adds lines from the player thread.
            lock (TestApp.Log) return TestApp.Log.Any(l => l.Contains(text));
        }
    }
}
