// Stand-in for Kirurobo's UniWindowController plug-in: window flags, file drop, monitors and the open-file dialog.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Kirurobo
{
    public class UniWindowController : MonoBehaviour
    {
        public delegate void FilesDelegate(string[] files);

        /// <summary>
        /// The monitors' rectangles the start gives the stand-in desktop (bottom-up screen
        /// coordinates); by default one 1920x1080 monitor less its 25-px menu bar at the top.
        /// </summary>
        public static List<Rect> StandInMonitors { get; } = new List<Rect> { new Rect(0, 0, 1920, 1055) };

        [SerializeField] private bool _isClickThrough;
        [SerializeField] private bool _allowDropFiles;

        public event FilesDelegate OnDropFiles;

        public bool isClickThrough
        {
            get => _isClickThrough;
            set => _isClickThrough = value;
        }

        public bool allowDropFiles
        {
            get => _allowDropFiles;
            set => _allowDropFiles = value;
        }

        public bool isTopmost { get; set; }

        /// <summary>Set by Focus: the window was brought to the front.</summary>
        public bool isFocused { get; private set; }

        public Vector2 windowPosition { get; set; }

        /// <summary>The player's screen is its window.</summary>
        public Vector2 windowSize
        {
            get => new Vector2(Screen.width, Screen.height);
            set => Screen.SetResolution((int)value.x, (int)value.y, false);
        }

        public static int GetMonitorCount()
        {
            return StandInMonitors.Count;
        }

        public static Rect GetMonitorRect(int index)
        {
            return StandInMonitors[index];
        }

        public void Focus()
        {
            isFocused = true;
        }

        /// <summary>Stand-in for the OS dropping files on the window: raises OnDropFiles when drops are allowed.</summary>
        public bool StandInDropFiles(string[] files)
        {
            if (!_allowDropFiles || OnDropFiles == null)
            {
                return false;
            }
            OnDropFiles(files);
            return true;
        }
    }

    public static class FilePanel
    {
        [Flags]
        public enum Flag
        {
            None = 0,
            FileMustExist = 1,
            FolderMustExist = 2,
            AllowMultipleSelection = 4,
            CanCreateDirectories = 16,
            OverwritePrompt = 256,
            CreatePrompt = 512,
            ShowHiddenFiles = 4096,
            RetrieveLink = 8192
        }

        public struct Filter
        {
            public string title;
            public string[] extensions;

            public Filter(string title, params string[] extensions)
            {
                this.title = title;
                this.extensions = extensions;
            }
        }

        public struct Settings
        {
            public string title;
            public string initialDirectory;
            public string initialFile;
            public Filter[] filters;
            public Flag flags;
        }

        private static string[] nextFiles;

        /// <summary>The initial directory of the last dialog opened, for the start to check.</summary>
        public static string StandInLastInitialDirectory { get; private set; }

        /// <summary>The settings of the last dialog opened.</summary>
        public static Settings StandInLastSettings { get; private set; }

        /// <summary>Stand-in for the user's choice in the next dialog; no files means it is cancelled.</summary>
        public static void StandInSetNextFiles(params string[] files)
        {
            nextFiles = files;
        }

        /// <summary>Answers at once with the files set by StandInSetNextFiles (an empty array when cancelled).</summary>
        public static void OpenFilePanel(Settings settings, Action<string[]> action)
        {
            StandInLastSettings = settings;
            StandInLastInitialDirectory = settings.initialDirectory;
            string[] files = nextFiles ?? Array.Empty<string>();
            nextFiles = null;
            action?.Invoke(files);
        }
    }
}
