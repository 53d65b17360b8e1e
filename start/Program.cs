using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Elrelio.Client.Services.Sentry;
using Newtonsoft.Json.Linq;
using Sentry.Unity;
using UnityEngine;

namespace Elrelio.Start
{
    /// <summary>
    /// Starts the client as Unity's player would: the engine's settings, the start-up hooks, the
    /// Sentry layer, the scene, then the frame loop until quit. Commands typed on stdin (one a
    /// line) act as the user and the OS between frames; end of input quits.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "start.settings.json")));
            string home = Path.GetFullPath(Environment.GetEnvironmentVariable("ELRELIO_HOME") ?? ".state");
            string pipeName = Environment.GetEnvironmentVariable("ELRELIO_PIPE_NAME") ?? (string)settings["PipeName"];

            StandInPlayer.Configure(
                dataPath: Path.Combine(home, "Data"),
                persistentDataPath: Path.Combine(home, "Persistent"),
                temporaryCachePath: Path.Combine(home, "Cache"),
                streamingAssetsPath: Path.Combine(home, "Data", "StreamingAssets"),
                productName: (string)settings["ProductName"],
                companyName: (string)settings["CompanyName"],
                version: (string)settings["Version"]);
            StandInPlayer.RunStartupHooks(typeof(SentryConfig).Assembly);
            SentryUnity.Init(Scene.SentrySettings());
            SceneHandles scene = Scene.Build(pipeName);

            var commands = new Commands(scene);
            var queue = new ConcurrentQueue<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    queue.Enqueue(line);
                }
                queue.Enqueue("quit");
            }) { IsBackground = true, Name = "stdin" };
            reader.Start();
            Console.WriteLine("Started. Type 'help' for the commands.");

            StandInPlayer.Run(() =>
            {
                while (!StandInPlayer.QuitRequested && !commands.Waiting && queue.TryDequeue(out string line))
                {
                    commands.Run(line);
                }
                return false;
            });
            Console.WriteLine("Quit.");
            return 0;
        }
    }
}
