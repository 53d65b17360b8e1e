using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Kirurobo;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrelio.Start
{
    /// <summary>
    /// The user's and the OS's input, one typed command a line, run on the main thread between
    /// frames; and `screen`, the renderer's stand-in.
    /// </summary>
    public sealed class Commands
    {
        /// <summary>
        /// In this verbatim string, "" prints a single quote mark.
        /// </summary>
        private const string Help = @"Commands (names may be an object's name, a path ending like Header/Close, or a visible text; add #2 for the second match):
  screen                          print the visible UI
  click <name>                    click an object (button, row, tab...); quotes are optional
  hover <name> [off]              move the pointer onto (or off) an object
  drag <name> <dx> <dy>           drag an object by its handle that many pixels (y up) and drop it
  window                          the window's position, size and click-through
  type <name> <text>              type into an input field (replaces its text); quote a name with spaces
  pick <name> <entry>             pick a dropdown entry (its text or its index)
  drop <file>...                  drop files on the window
  choose <file>...                the files the next open-file dialog returns (none: it is cancelled)
  copy-files <file>...            put files on the pasteboard
  copy-image <png file>           put an image on the pasteboard
  cmd-v                           press Cmd+V
  tray                            show the menu bar item and its menu
  tray-click <item>               click a menu item (its index or label path, e.g. ""Show NIK Icon/Never"")
  notifications                   list the OS notifications sent
  notification-click              click the last OS notification
  permission <kind> <yes|no|reset> answer the OS prompt or change the setting (notifications, location, screencapture)
  location <latitude> <longitude> the OS delivers a location fix
  focus <on|off>                  the app gains or loses the focus
  close                           the user quits the app from the OS (Cmd+Q, the Dock): the OS asks it to quit
  urls                            the URLs opened in the browser
  gpu <ok|fail>                   the graphics device works or is lost
  stall <seconds>                 the app's main thread stops answering for a while
  wait <seconds>                  let the program run before the next command
  help                            this text
  quit                            quit the program";

        private readonly SceneHandles scene;
        /// <summary>
        /// Realtime clock value up to which Waiting stays true. It starts at 0, so nothing waits
        /// until a wait command runs.
        /// </summary>
        private double waitUntil;
        /// <summary>
        /// Keys pressed by cmd-v, released the next time Waiting is read, so they stay down for one
        /// frame.
        /// </summary>
        private readonly List<KeyCode> releaseNextFrame = new List<KeyCode>();

        public Commands(SceneHandles scene)
        {
            this.scene = scene;
        }

        /// <summary>True while a `wait` is running; the frame loop goes on.</summary>
        public bool Waiting
        {
            // Reading Waiting always releases the held keys, whatever answer it gives.
            get
            {
                foreach (KeyCode key in releaseNextFrame)
                {
                    Input.SetKey(key, false);
                }
                releaseNextFrame.Clear();
                // Uses the realtime clock, so a wait runs in wall time, unaffected by
                // Time.timeScale.
                return Time.realtimeSinceStartupAsDouble < waitUntil;
            }
        }

        public void Run(string line)
        {
            List<string> words = Split(line);
            // Blank lines, and lines whose first word starts with #, are skipped without an echo.
            if (words.Count == 0 || words[0].StartsWith("#"))
            {
                return;
            }
            // The echo shows the trimmed raw line, so quote marks appear as typed.
            Console.WriteLine("> " + line.Trim());
            string[] rest = words.Skip(1).ToArray();
            // Only CommandException, FormatException (from the number parsing) and IOException are
            // reported and let the session go on. Any other exception leaves Run.
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "screen": Console.Write(Screen(scene.Canvas)); break;
                    // Words are rejoined with single spaces, so quotes are optional here, and runs
                    // of spaces collapse to one.
                    case "click": StandInInput.Click(Find(string.Join(" ", rest))); break;
                    case "hover":
                        // "off" counts only as the last of at least two words, so "hover off"
                        // alone looks for an object named off.
                        bool off = rest.Length > 1 && rest[^1] == "off";
                        StandInInput.Hover(Find(string.Join(" ", off ? rest[..^1] : rest)), !off);
                        break;
                    case "drag":
                        GameObject handle = Find(Arg(rest, 0));
                        Vector2 from = StandInInput.WorldRect(handle).center;
                        // Example: a centre at (100, 200) with "drag Handle 10 -5" drops at (110,
                        // 195), since y points up.
                        StandInInput.Drag(handle, from, from + new Vector2(Number(Arg(rest, 1)), Number(Arg(rest, 2))));
                        break;
                    case "window":
                        Say($"window at {scene.Window.windowPosition}, size {scene.Window.windowSize}, click-through {(scene.Window.isClickThrough ? "on" : "off")}");
                        break;
                    // The name is the first word only, so a name with spaces must be quoted; the
                    // remaining words form the text.
                    case "type": TypeInto(Find(Arg(rest, 0)), string.Join(" ", rest.Skip(1))); break;
                    case "pick": Pick(Find(Arg(rest, 0)), string.Join(" ", rest.Skip(1))); break;
                    // File arguments become absolute paths against the current directory.
                    case "drop": Say(scene.Window.StandInDropFiles(Files(rest)) ? "dropped" : "the window doesn't accept drops now"); break;
                    case "choose": FilePanel.StandInSetNextFiles(Files(rest)); break;
                    // All paths go across as one newline-separated string.
                    case "copy-files": Check(Native.MNT_StandIn_SetPasteboardFiles(string.Join("\n", Files(rest)))); break;
                    case "copy-image":
                        byte[] png = File.ReadAllBytes(Files(rest)[0]);
                        Check(Native.MNT_StandIn_SetPasteboardImage(png, png.Length));
                        break;
                    case "cmd-v":
                        // Both keys are down together for this frame; the next read of Waiting
                        // releases V, then Command.
                        Input.SetKey(KeyCode.LeftCommand, true);
                        Input.SetKey(KeyCode.V, true);
                        releaseNextFrame.Add(KeyCode.V);
                        releaseNextFrame.Add(KeyCode.LeftCommand);
                        break;
                    case "tray": Console.Write(Native.Text(Native.MNT_StandIn_ListStatusItem())); break;
                    case "tray-click": Check(Native.MNT_StandIn_ClickMenuItem(string.Join(" ", rest))); break;
                    case "notifications": Console.Write(Native.Text(Native.MNT_StandIn_ListNotifications())); break;
                    case "notification-click": Check(Native.MNT_StandIn_ClickLastNotification()); break;
                    // "reset" sends -1, a yes-word sends 1, and any other word sends 0. Example:
                    // "permission location allow" sends 1.
                    case "permission": Check(Native.MNT_StandIn_AnswerPermission(Arg(rest, 0), Arg(rest, 1) == "reset" ? -1 : Yes(Arg(rest, 1)) ? 1 : 0)); break;
                    case "location":
                        // The invariant culture always wants '.' as the decimal mark, whatever the
                        // machine's locale: "48.85", not "48,85".
                        Check(Native.MNT_StandIn_DeliverLocation(double.Parse(Arg(rest, 0), System.Globalization.CultureInfo.InvariantCulture),
                            double.Parse(Arg(rest, 1), System.Globalization.CultureInfo.InvariantCulture)));
                        break;
                    case "focus": StandInPlayer.SendApplicationFocus(Yes(Arg(rest, 0))); break;
                    // Goes through Application.Quit, unlike `quit`, which calls
                    // WindowVisibilityManager.Quit.
                    case "close": Application.Quit(); break;
                    case "urls": StandInPlayer.OpenedUrls.ForEach(u => Say(u)); break;
                    case "gpu": ComputeBuffer.StandInFail = Arg(rest, 0) == "fail"; break;
                    // Sleep blocks the main thread itself, so no frame runs until it returns.
                    case "stall": System.Threading.Thread.Sleep(TimeSpan.FromSeconds(double.Parse(Arg(rest, 0), System.Globalization.CultureInfo.InvariantCulture))); break;
                    // The command returns at once; the pause is held by Waiting.
                    case "wait": waitUntil = Time.realtimeSinceStartupAsDouble + double.Parse(Arg(rest, 0), System.Globalization.CultureInfo.InvariantCulture); break;
                    case "help": Say(Help); break;
                    case "quit": Elrelio.Client.Window.WindowVisibilityManager.Quit(); break;
                    default: Say($"Unknown command '{words[0]}'. Type 'help' for the commands."); break;
                }
            }
            catch (Exception e) when (e is CommandException or FormatException or IOException)
            {
                Say(e.Message);
            }
        }

        private static void Say(string text) => Console.WriteLine(text);

        private static float Number(string word) => float.Parse(word, System.Globalization.CultureInfo.InvariantCulture);

        private static bool Yes(string word) => word is "yes" or "on" or "allow" or "1" or "true" or "granted";

        private static string Arg(string[] args, int index)
        {
            // The CommandException is caught and printed by Run, so the session continues.
            return index < args.Length ? args[index] : throw new CommandException("Missing argument. Type 'help' for the commands.");
        }

        private static string[] Files(string[] args) => args.Select(Path.GetFullPath).ToArray();

        private static void Check(int status)
        {
            // Only positive statuses are reported; 0 and negative ones pass silently.
            if (status > 0)
            {
                Say($"The OS answered error {status}.");
            }
        }

        /// <summary>
        /// Quote marks toggle quoting and are dropped, and whitespace inside quotes stays in the
        /// word. Example: `type "Search box" a  b` gives [type, Search box, a, b]. An unclosed
        /// quote runs to the end of the line.
        /// </summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line.Trim())
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    // Marks a word as started, so a bare "" still yields an empty word.
                    any = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any)
                    {
                        words.Add(word.ToString());
                    }
                    word.Clear();
                    any = false;
                }
                else
                {
                    word.Append(c);
                    any = true;
                }
            }
            if (any)
            {
                words.Add(word.ToString());
            }
            return words;
        }

        private static void TypeInto(GameObject go, string text)
        {
            var input = go.GetComponentsInChildren<TMP_InputField>().FirstOrDefault() ?? throw new CommandException($"{go.name} is not an input field.");
            input.text = text;
        }

        private static void Pick(GameObject go, string entry)
        {
            var dropdown = go.GetComponentsInChildren<TMP_Dropdown>().FirstOrDefault() ?? throw new CommandException($"{go.name} is not a dropdown.");
            // An entry's text is matched first, ignoring case; only when none matches is the entry
            // read as an index. Example: with options A, B, C, "b" picks 1, "2" picks 2, and "3"
            // fails.
            int index = dropdown.options.FindIndex(o => string.Equals(o.text, entry, StringComparison.OrdinalIgnoreCase));
            if (index < 0 && (!int.TryParse(entry, out index) || index < 0 || index >= dropdown.options.Count))
            {
                throw new CommandException($"No entry '{entry}' in {go.name}: {string.Join(", ", dropdown.options.Select(o => o.text))}");
            }
            dropdown.value = index;
        }

        // ---- Finding objects ----

        /// <summary>
        /// The visible object named so (or whose path ends so), else the one showing that text; "#n"
        /// picks the n-th match.
        /// </summary>
        private GameObject Find(string query)
        {
            if (query.Length == 0)
            {
                throw new CommandException("Missing argument. Type 'help' for the commands.");
            }
            int n = 1;
            int hash = query.LastIndexOf('#');
            // hash > 0 keeps a leading # as part of the query. Example: "Close#2" gives n 2 and
            // query "Close"; "Close#x" stays as it is.
            if (hash > 0 && int.TryParse(query.Substring(hash + 1), out int number))
            {
                n = number;
                query = query.Substring(0, hash);
            }
            var visible = new List<GameObject>();
            // Only visible objects under the canvas are searched: active, and not under an enabled
            // CanvasGroup at alpha 0.
            Collect(scene.Canvas.transform, visible);
            // The tests run from strictest to loosest, and the first one with at least n matches
            // wins, so a path or name match beats a text match. The "/" before the query keeps
            // "Close" from matching "/Header/ButtonClose".
            Func<GameObject, bool>[] tests =
            {
                g => PathOf(g).EndsWith("/" + query, StringComparison.OrdinalIgnoreCase),
                g => string.Equals(g.name, query, StringComparison.OrdinalIgnoreCase),
                g => string.Equals(Shown(g)?.Trim(), query, StringComparison.OrdinalIgnoreCase),
                g => Shown(g)?.Contains(query, StringComparison.OrdinalIgnoreCase) == true,
            };
            foreach (var test in tests)
            {
                List<GameObject> matches = visible.Where(test).ToList();
                // A test with fewer than n matches falls through to the looser tests.
                if (matches.Count >= n)
                {
                    GameObject found = matches[n - 1];
                    if (matches.Count > 1)
                    {
                        Say($"({matches.Count} matches; using {PathOf(found)}. Add #2, #3... for the others.)");
                    }
                    return found;
                }
            }
            throw new CommandException($"Nothing visible matches '{query}'. Type 'screen' to see what is shown.");
        }

        private static void Collect(Transform t, List<GameObject> list)
        {
            // An inactive or fully faded object also hides its whole subtree.
            if (!t.gameObject.activeInHierarchy || Hidden(t.gameObject))
            {
                return;
            }
            list.Add(t.gameObject);
            for (int i = 0; i < t.childCount; i++)
            {
                Collect(t.GetChild(i), list);
            }
        }

        private static string Shown(GameObject go)
        {
            var text = go.GetComponent<TMP_Text>();
            // A disabled text component shows nothing, so it is never matched by its text.
            return text != null && text.enabled ? text.text : null;
        }

        private static string PathOf(GameObject go)
        {
            string path = go.name;
            for (Transform t = go.transform.parent; t != null; t = t.parent)
            {
                path = t.name + "/" + path;
            }
            // Example: Close under Canvas/Header gives "/Canvas/Header/Close". The leading "/"
            // lets Find's suffix test match the root as well.
            return "/" + path;
        }

        private static bool Hidden(GameObject go)
        {
            var group = go.GetComponent<CanvasGroup>();
            // Only an enabled group at alpha 0 hides an object; faded parents are handled by the
            // recursion stopping at them.
            return group != null && group.enabled && group.alpha <= 0f;
        }

        // ---- screen: the renderer's stand-in ----

        /// <summary>
        /// The visible UI as indented text: each active object that would be drawn (text, image
        /// with a sprite or a colour, texture, button, input field), with its text and whether it can be
        /// clicked. Objects that draw nothing appear only as the parents of those that do.
        /// </summary>
        public static string Screen(GameObject root)
        {
            var output = new StringBuilder();
            // The root starts interactable and raycast-blocking; CanvasGroups below can only clear
            // these flags.
            Print(root.transform, 0, true, true, output);
            return output.ToString();
        }

        private static bool Print(Transform t, int depth, bool interactable, bool blocksRaycasts, StringBuilder output)
        {
            GameObject go = t.gameObject;
            if (!go.activeInHierarchy || Hidden(go))
            {
                return false;
            }
            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled)
            {
                // With &=, one non-interactable or non-blocking group affects everything beneath
                // it.
                interactable &= group.interactable;
                blocksRaycasts &= group.blocksRaycasts;
            }
            string line = Describe(go, interactable, blocksRaycasts);
            // Children print into their own buffer first, because whether this object appears
            // depends on whether any of them drew.
            var children = new StringBuilder();
            IEnumerable<Transform> order = Enumerable.Range(0, t.childCount).Select(t.GetChild);
            if (go.GetComponent<LayoutElement>() != null)
            {
                // A list's rows are placed by their offsets, not by their order among siblings.
                order = order.OrderByDescending(c => ((RectTransform)c).anchoredPosition.y);
            }
            foreach (Transform child in order)
            {
                Print(child, depth + 1, interactable, blocksRaycasts, children);
            }
            // An object that draws nothing and has no drawn descendants is left out.
            if (line == null && children.Length == 0)
            {
                return false;
            }
            output.Append(new string(' ', depth * 2)).Append(go.name);
            if (line != null)
            {
                output.Append(line);
            }
            output.AppendLine().Append(children);
            return true;
        }

        private static string Describe(GameObject go, bool interactable, bool blocksRaycasts)
        {
            var parts = new List<string>();
            var text = go.GetComponent<TMP_Text>();
            // Text at alpha 0 counts as not drawn.
            if (text != null && text.enabled && !string.IsNullOrEmpty(text.text) && text.alpha > 0)
            {
                // Newlines and <br> become " / ", so each object keeps to one line.
                parts.Add("\"" + text.text.Replace("\n", " / ").Replace("<br>", " / ") + "\"");
            }
            var image = go.GetComponent<Image>();
            if (image != null && image.enabled && (image.sprite != null || image.color.a > 0))
            {
                // Colour is shown as RGB hex of the 0–1 channels, ignoring alpha. Example: r 1, g
                // 0.5, b 0 gives #FF7F00.
                parts.Add(image.sprite != null ? "[image " + image.sprite.name + "]" : $"[image #{(int)(image.color.r * 255):X2}{(int)(image.color.g * 255):X2}{(int)(image.color.b * 255):X2}]");
            }
            var raw = go.GetComponent<RawImage>();
            // Only a readable Texture2D can be sampled; other raw images are not listed as
            // textures.
            if (raw != null && raw.enabled && raw.texture is Texture2D texture && texture.isReadable)
            {
                Color32[] pixels = texture.GetPixels32();
                // Integer percent of pixels with alpha above 0, rounded down. Example: 300 of 400
                // gives 75%. Max(1, …) keeps an empty texture from dividing by zero.
                parts.Add($"[texture {texture.width}x{texture.height}, {100 * pixels.Count(p => p.a > 0) / Math.Max(1, pixels.Length)}% painted]");
            }
            var input = go.GetComponent<TMP_InputField>();
            if (input != null)
            {
                parts.Add($"[input \"{input.text}\"]");
            }
            var dropdown = go.GetComponent<TMP_Dropdown>();
            if (dropdown != null)
            {
                // A value outside the options shows as "".
                string current = dropdown.value < dropdown.options.Count ? dropdown.options[dropdown.value].text : "";
                parts.Add($"[dropdown \"{current}\" of {string.Join(" | ", dropdown.options.Select(o => o.text))}]");
            }
            var selectable = go.GetComponent<Selectable>();
            if (selectable != null && selectable.enabled)
            {
                // A selectable with no target graphic counts as a raycast target.
                bool raycast = selectable.targetGraphic == null || selectable.targetGraphic.raycastTarget;
                // "disabled" takes precedence over "not a click target".
                string why = !selectable.IsInteractable() || !interactable ? "disabled" : !raycast || !blocksRaycasts ? "not a click target" : null;
                parts.Add(why == null ? "[button, clickable]" : $"[button, {why}]");
            }
            else if (go.GetComponent<IPointerClickHandler>() != null)
            {
                // Reached only without an enabled Selectable, e.g. a CollapseElement row.
                parts.Add(blocksRaycasts ? "[clickable]" : "[not a click target]");
            }
            return parts.Count == 0 ? null : ": " + string.Join(" ", parts);
        }

        /// <summary>
        /// Only messages of this type are meant for the user; Run prints them.
        /// </summary>
        private sealed class CommandException : Exception
        {
            public CommandException(string message) : base(message)
            {
            }
        }
    }

    /// <summary>The MacNativeTools stand-in's calls for the user and the OS.</summary>
    public static class Native
    {
        private const string Library = "MacNativeTools";

        [DllImport(Library)] public static extern IntPtr MNT_StandIn_ListStatusItem();
        [DllImport(Library)] public static extern int MNT_StandIn_ClickMenuItem([MarshalAs(UnmanagedType.LPUTF8Str)] string item);
        [DllImport(Library)] public static extern IntPtr MNT_StandIn_ListNotifications();
        [DllImport(Library)] public static extern int MNT_StandIn_ClickLastNotification();
        [DllImport(Library)] public static extern int MNT_StandIn_AnswerPermission([MarshalAs(UnmanagedType.LPUTF8Str)] string kind, int granted);
        [DllImport(Library)] public static extern int MNT_StandIn_SetPasteboardFiles([MarshalAs(UnmanagedType.LPUTF8Str)] string paths);
        [DllImport(Library)] public static extern int MNT_StandIn_SetPasteboardImage(byte[] png, int length);
        [DllImport(Library)] public static extern int MNT_StandIn_DeliverLocation(double latitude, double longitude);
        [DllImport(Library)] private static extern void MNT_StandIn_Free(IntPtr p);

        /// <summary>
        /// Copies the string, then frees the native buffer, so each returned pointer must pass
        /// through here exactly once.
        /// </summary>
        public static string Text(IntPtr p)
        {
            // A null pointer gives "".
            string text = Marshal.PtrToStringUTF8(p) ?? "";
            MNT_StandIn_Free(p);
            return text;
        }
    }
}
