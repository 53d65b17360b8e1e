using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Services.Sentry;
using Elrelio.Start;
using Sentry.Unity;
using UnityEngine;

namespace Elrelio.Client.Tests
{
    /// <summary>
    /// The start's scene, built once for all tests and run by the frame loop on its own thread, as
    /// the player runs it. Tests act between frames on that thread.
    /// </summary>
    public sealed class ScenePlayer
    {
        private static readonly Lazy<ScenePlayer> shared = new(() => new ScenePlayer());
        public static ScenePlayer Shared => shared.Value;

        private readonly ConcurrentQueue<Action> actions = new();
        private readonly Thread thread;
        public SceneHandles Scene { get; private set; }
        public Commands Commands { get; private set; }

        private ScenePlayer()
        {
            var built = new ManualResetEventSlim();
            thread = new Thread(() =>
            {
                SentryUnity.Init(Start.Scene.SentrySettings());
                Scene = Start.Scene.Build(Environment.GetEnvironmentVariable("ELRELIO_PIPE_NAME") ?? "elrelio");
                Commands = new Commands(Scene);
                built.Set();
                StandInPlayer.Run(() =>
                {
                    while (actions.TryDequeue(out var action)) action();
                    return false;
                });
            }) { IsBackground = true, Name = "player" };
            thread.Start();
            built.Wait();
            // A second after the start, the first run opens the permissions panel (PermissionsPanelLaunch):
            // the tests begin once it has, so that none sees the main panel open in its middle.
            WaitFor(() => { lock (TestApp.Log) return TestApp.Log.Any(l => l.Contains("Initial permission statuses")); }, 60);
        }

        /// <summary>Runs f on the main thread between frames and returns its result.</summary>
        public T Do<T>(Func<T> f)
        {
            if (Thread.CurrentThread == thread) return f();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            actions.Enqueue(() =>
            {
                try { done.SetResult(f()); }
                catch (Exception e) { done.SetException(e); }
            });
            if (!done.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The player did not run the action");
            return done.Task.Result;
        }

        public void Do(Action a) => Do(() => { a(); return true; });

        /// <summary>Checks the condition between frames until it holds, for at most the given seconds.</summary>
        public bool WaitFor(Func<bool> condition, double seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                if (Do(condition)) return true;
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>What `screen` prints: the visible UI.</summary>
        public string Screen() => Do(() => Commands.Screen(Scene.Canvas));

        /// <summary>True once the main panel is open, not while one that was closed still fades out.</summary>
        public bool MainPanelOpen() => Do(() => Scene.ActivePanel.CurrentActivePanel == Elrelio.Client.UI.Controllers.ActivePanelController.ActivePanel.Main);
    }
}
