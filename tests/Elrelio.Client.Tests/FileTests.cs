using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Elrelio.Client.Data;
using Elrelio.Client.Services.Contexts;
using Elrelio.Client.Services.Sensor;
using Elrelio.Client.UI.Components;
using Elrelio.Start;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Elrelio.Client.Tests
{
    /// <summary>Job 7: evaluating a file.</summary>
    public class FileTests
    {
        private readonly ScenePlayer player = ScenePlayer.Shared;

        [Fact]
        public void DroppedFileIsUploadedEvaluatedAndShowsItsVerdict()
        {
            // The Sensor's verdict is the person whose address the uploaded blob contains.
            string file = NewFile("dropped #2 %41.png", "marcus.keller@partner.example");
            OpenFilesTab();

            player.Do(() => player.Commands.Run($"drop \"{file}\""));

            // "Analyzing" is the state before the verdict, so its row must show first.
            Assert.True(player.WaitFor(() => Row("dropped #2 %41.png", "Analyzing")));
            Assert.True(player.WaitFor(() => Row("dropped #2 %41.png", "Impersonation suspected")));
            Assert.Equal(SignalState.Red, player.Do(() => player.Scene.Root.GetComponentsInChildren<FilesContext>(true)[0].SignalState));
            // The user's earlier file, from GetResultsByUser.
            Assert.Contains("\"board-call.mp4\"", player.Screen());

            // Its open button, in the opened row, opens the file itself, whatever its name holds.
            Assert.True(player.WaitFor(() =>
            {
                // Matched by full path, as other tests may leave rows with similar names.
                var row = player.Scene.Canvas.GetComponentsInChildren<FileConfidenceObjectHandler>(true).First(r => r.File?.LocalMetadata?.FilePath == file);
                var open = (OpenUrlButton)SceneTools.Get(row, "openFileButton");
                // The button is only reachable in an expanded row; expand, then retry until it is
                // active and interactable.
                if (!row.ConfidenceObjectHandler.CollapseElement.IsExpanded)
                {
                    StandInInput.Click(row.ConfidenceObjectHandler.CollapseElement.gameObject);
                }
                if (!open.isActiveAndEnabled || !open.Interactable)
                {
                    return false;
                }
                StandInInput.Click(open.gameObject);
                return true;
            }));
            // LocalPath unescapes the URL once, so a name escaped too often or too little gives
            // back a path other than the file, for example "%41" coming back as "A".
            Assert.Equal(file, player.Do(() => new Uri(StandInPlayer.OpenedUrls.Last()).LocalPath));
        }

        [Fact]
        public void DroppedVideoShowsAFrameOfItAsItsPicture()
        {
            // A folder per run keeps every test's clip apart.
            string file = Path.Combine(TestApp.Root, "files", Guid.NewGuid().ToString("N"), "clip.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The npm package ships one binary per architecture; Arm64 picks arm64, anything else
            // x64.
            string ffmpeg = Path.Combine(TestApp.RepositoryRoot, "node_modules", "@ffmpeg-installer",
                "linux-" + (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64"), "ffmpeg");
            // One second of a 64x48 test pattern at 5 frames per second; its size is what the
            // frame is checked against.
            using (Process process = Process.Start(ffmpeg, new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=1:size=64x48:rate=5", "-pix_fmt", "yuv420p", file }))
            {
                process.WaitForExit();
            }
            OpenFilesTab();

            player.Do(() => player.Commands.Run($"drop \"{file}\""));

            // The picture's sprite is named after the file's URI.
            string sprite = "Sprite " + new Uri(file);
            Assert.True(player.WaitFor(() => player.Screen().Contains($"[image {sprite}]")));
            Texture2D frame = player.Do(() => player.Scene.Canvas.GetComponentsInChildren<Image>(true).First(i => i.sprite != null && i.sprite.name == sprite).sprite.texture);
            Assert.Equal((64, 48), (frame.width, frame.height));
        }

        [Fact]
        public void DeniedCaptureShowsThePermissionScreenAndRetryCapturesAfterTheNotice()
        {
            OpenFilesTab();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The stubs' bin folder goes first, so its commands are found before any system ones
            // of the same name.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestApp.RepositoryRoot, "stubs", "bin") + ":" + path);
            try
            {
                player.Do(() => player.Commands.Run("permission screencapture no"));
                player.Do(() => player.Commands.Run("click CaptureScreen"));
                Assert.True(player.WaitFor(() => player.Screen().Contains("CapturePermissionScreen")));

                player.Do(() => player.Commands.Run("permission screencapture yes"));
                player.Do(() => player.Commands.Run("click Retry"));
                Assert.True(player.WaitFor(() => player.Screen().Contains("CaptureNoticeScreen")));
                player.Do(() => player.Commands.Run("click Continue"));

                // Capture names start with "Screenshot ", and Row matches on that prefix.
                Assert.True(player.WaitFor(() => Row("Screenshot ", "Not in directory")));
                Assert.Contains("FilesMainScreen", player.Screen());
            }
            finally
            {
                // Leaves capture denied and PATH as it was, however far the test got.
                player.Do(() => player.Commands.Run("permission screencapture no"));
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        private void OpenFilesTab()
        {
            Assert.True(player.WaitFor(() => SensorServiceProvider.IsConnected));
            // The small signal opens the main panel; once open, the signal is hidden.
            Assert.True(player.WaitFor(() =>
            {
                player.Commands.Run("click Signal");
                return player.MainPanelOpen() && player.Screen().Contains("FilesTab");
            }));
            player.Do(() => player.Commands.Run("click FilesTab"));
            Assert.True(player.WaitFor(() => player.Screen().Contains("FilesMainScreen")));
        }

        /// <summary>True when the files list shows a row whose name starts so, with that status.</summary>
        private bool Row(string name, string status)
        {
            string screen = Elrelio.Start.Commands.Screen(player.Scene.Canvas);
            int at = screen.IndexOf($"Name: \"{name}", StringComparison.Ordinal);
            if (at < 0)
            {
                return false;
            }
            // Only this row's text up to the next name counts, so a later row's status cannot
            // match.
            int next = screen.IndexOf("Name: \"", at + 1, StringComparison.Ordinal);
            return screen.Substring(at, (next < 0 ? screen.Length : next) - at).Contains($"Status: \"{status}\"");
        }

        /// <summary>A new PNG in its own folder, with the text in a chunk the Sensor reads.</summary>
        private static string NewFile(string name, string text)
        {
            string folder = Path.Combine(TestApp.Root, "files", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            byte[] png = Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");
            File.WriteAllBytes(path, png);
            // The text is appended after the image bytes as they stand.
            File.AppendAllText(path, text);
            return path;
        }
    }
}
