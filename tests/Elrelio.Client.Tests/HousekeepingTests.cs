using System;
using System.Linq;
using System.Threading.Tasks;
using Elrelio.Client.Utility;
using UnityEngine;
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
                ComputeBuffer.StandInFail = false;
            }
        }

        [Fact]
        public void ProfilePicturesAreDownloadedCachedAndShownAndABrokenOneIsReported()
        {
            const string images = "https://localhost:59776/images/";
            Assert.True(player.WaitFor(() => Services.Sensor.SensorServiceProvider.IsConnected));
            Assert.True(LogsAndAdminPageTests.OpenMainPanel(player));
            player.Do(() => player.Commands.Run("click MeetingsTab"));
            Assert.True(player.WaitFor(() => player.Screen().Contains("[image Sprite " + images)), player.Screen());
            Sprite shown = player.Do(() => player.Scene.Canvas.GetComponentsInChildren<Image>()
                .Select(i => i.sprite).First(s => s != null && s.name.StartsWith("Sprite " + images)));

            var again = Request(new Uri(shown.name.Substring("Sprite ".Length)));
            var broken = Request(new Uri(images + "removed.png"));

            Assert.Same(shown, again.Sprite);
            Assert.Null(broken);
            Assert.True(Logged($"[ImageCache] Error retrieving image from {images}removed.png: Result ProtocolError, Code 404"));
        }

        private Texture2DSpritePair Request(Uri uri)
        {
            Task<Texture2DSpritePair> request = player.Do(() => ImageCache.RequestImageAsync(uri, new ImageRequestOptions { ReportErrors = true }));
            Assert.True(request.Wait(TimeSpan.FromSeconds(20)));
            return request.Result;
        }

        private static bool Logged(string text)
        {
            lock (TestApp.Log) return TestApp.Log.Any(l => l.Contains(text));
        }
    }
}
