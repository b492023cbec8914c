// The start (stands in for the game's executable with BepInEx): sets BepInEx's paths under the working
// folder, loads the plug-in assembly beside this program, adds its [BepInPlugin] class to a GameObject
// (Awake runs), sets up the least game state a run needs, then runs frames about 60 times a second
// through the Unity stand-in's EngineLoop. Its whole command line stays visible to the plug-in.
//
// Own arguments:  --frames N   stop after N frames      --seconds S   stop after S seconds
//                 --title       start on the game's title screen (its menu) instead of in the Foyer
// Typed lines:    key K | keydown K | keyup K   press / hold / release a KeyCode (F9, Return, Mouse0, ...)
//                 click LABEL    click the drawn control with this label      labels   list the drawn labels
//                 dfclick NAME   click the shown df control with this GameObject name or text   dflabels   list them
//                 type TEXT      type these characters (into the focused df control and the GUI's focused text field)
//                 mouse X Y | mouse LABEL   move the mouse to pixel X, Y (from the screen's top-left, as the GUI
//                                counts) or onto the centre of the control drawn with this label
//                 find NAME      where the live objects of this name are (and their health)
//                 steam-join FRIEND   the overlay's "Join Game" on a friend (id or name)
//                 quit           OnApplicationQuit and OnDestroy, then exit
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace EtgmGameHost
{
    internal static class Program
    {
        private const string PluginFile = "EtgMultiplayer.dll";
        private const double FrameSeconds = 1.0 / 60.0;

        private static readonly ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        private static readonly List<KeyCode> pressed = new List<KeyCode>();
        private static volatile bool quitRequested;

        private static int Main(string[] args)
        {
            long frameLimit = -1;
            double secondsLimit = -1;
            bool title = Array.IndexOf(args, "--title") >= 0;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--frames") frameLimit = long.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--seconds") secondsLimit = double.Parse(args[i + 1], CultureInfo.InvariantCulture);
            }

            Paths.SetGameRoot(Environment.CurrentDirectory);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Say("pid " + Process.GetCurrentProcess().Id + ", game root " + Paths.GameRootPath);

            string pluginPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PluginFile);
            Type pluginType = FindPluginType(pluginPath);
            if (pluginType == null)
            {
                Console.Error.WriteLine("[GameHost] no [BepInPlugin] class in " + pluginPath);
                return 2;
            }

            GameObject holder = new GameObject(pluginType.Name);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            BaseUnityPlugin plugin = (BaseUnityPlugin)holder.AddComponent(pluginType);
            Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            Say("loaded " + plugin.Info.Metadata.Name + " " + plugin.Info.Metadata.Version + " (" + pluginType.FullName + ")");

            GameSetup.Create();
            if (title) GameSetup.CreateTitleMenu();

            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; quitRequested = true; };
            Thread reader = new Thread(ReadTyped) { IsBackground = true, Name = "stdin" };
            reader.Start();

            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            double next = 0;
            long frames = 0;
            while (!quitRequested && !Application.QuitRequested)
            {
                if (frameLimit >= 0 && frames >= frameLimit) break;
                if (secondsLimit >= 0 && clock.Elapsed.TotalSeconds >= secondsLimit) break;
                RunTyped();
                if (quitRequested) break;
                double now = clock.Elapsed.TotalSeconds;
                EngineLoop.RunFrame((float)Math.Min(Math.Max(now - last, 0.0), 1.0 / 3.0));
                last = now;
                frames++;
                ReleasePressed();
                // A late frame moves the schedule instead of being made up with a burst of frames.
                next += FrameSeconds;
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                else next = clock.Elapsed.TotalSeconds;
            }

            Say("quitting after " + frames + " frames");
            EngineLoop.Quit();
            return 0;
        }

        private static Type FindPluginType(string path)
        {
            if (!File.Exists(path)) return null;
            Type[] types;
            try { types = Assembly.LoadFrom(path).GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (Type type in types)
            {
                if (type != null && !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type)
                    && Attribute.IsDefined(type, typeof(BepInPlugin)))
                    return type;
            }
            return null;
        }

        private static void ReadTyped()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) typed.Enqueue(line);
        }

        private static void RunTyped()
        {
            string line;
            while (typed.TryDequeue(out line))
            {
                line = line.Trim();
                int space = line.IndexOf(' ');
                string verb = space < 0 ? line : line.Substring(0, space);
                string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
                switch (verb)
                {
                    case "":
                        break;
                    case "quit":
                        quitRequested = true;
                        return;
                    case "key":
                    case "keydown":
                    case "keyup":
                        KeyCode key;
                        if (!TryKey(rest, out key)) { Say("unknown key '" + rest + "'"); break; }
                        if (verb == "keyup") Input.SimulateKeyUp(key);
                        else Input.SimulateKeyDown(key);
                        if (verb == "key") pressed.Add(key);
                        break;
                    case "click":
                        GUI.QueueClick(rest);
                        break;
                    case "labels":
                        Say("drawn: " + string.Join(" | ", GUI.DrawnLabels.ToArray()));
                        break;
                    case "dfclick":
                        Say(DfClick(rest));
                        return; // one click a frame: the lines after it wait for the next frame
                    case "type":
                        Say(TypeText(rest));
                        break;
                    case "mouse":
                        Say(MoveMouse(rest));
                        break;
                    case "dflabels":
                        Say("shown: " + string.Join(" | ", ShownDfControls().ConvertAll(DfLabel).ToArray()));
                        break;
                    case "find":
                        Say(Find(rest));
                        break;
                    case "steam-join":
                        Say(Steamworks.SteamOverlayStandIn.JoinFriendGame(rest));
                        break;
                    default:
                        Say("unknown command '" + line + "' (key, keydown, keyup, click, labels, dfclick, dflabels, type, mouse, find, steam-join, quit)");
                        break;
                }
            }
        }

        // Where the live objects of this name are, with their health where they have one.
        private static string Find(string name)
        {
            List<string> found = new List<string>();
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>())
            {
                if (go.name != name) continue;
                Vector3 p = go.transform.position;
                HealthHaver health = go.GetComponent<HealthHaver>();
                found.Add(string.Format(CultureInfo.InvariantCulture, "{0} at ({1:F2}, {2:F2})", name, p.x, p.y)
                    + (health == null ? "" : string.Format(CultureInfo.InvariantCulture, " health {0:0.##}/{1:0.##}", health.GetCurrentHealth(), health.GetMaxHealth())));
            }
            return found.Count == 0 ? "no object '" + name + "'" : string.Join(" | ", found.ToArray());
        }

        // A user clicks a df control that is shown (it and the controls holding it are visible), enabled and, while a
        // modal control is up, inside that one; the click focuses it first. Found by GameObject name, else by text.
        private static string DfClick(string name)
        {
            List<dfControl> shown = ShownDfControls();
            dfControl target = shown.Find(c => c.name == name) ?? shown.Find(c => DfText(c) == name);
            if (target == null) return "no shown df control '" + name + "'";
            if (!target.IsEnabled) return "df control '" + name + "' is disabled";
            dfControl modal = dfGUIManager.GetModalControl();
            if (modal != null && !target.transform.IsChildOf(modal.transform)) return "df control '" + name + "' is behind " + modal.name;
            if (target.CanFocus) target.Focus();
            target.OnClick(new dfMouseEventArgs(target));
            return "clicked " + target.name;
        }

        // Typed characters go where a keyboard sends them: as key presses to the focused df control, and to the GUI,
        // whose text field that has the keyboard takes them in the next frame.
        private static string TypeText(string text)
        {
            GUI.QueueText(text);
            dfControl focused = dfGUIManager.ActiveControl;
            if (focused == null) return "typed '" + text + "'";
            foreach (char character in text)
                focused.OnKeyPress(new dfKeyEventArgs(focused, KeyCode.None, false, false, false) { Character = character });
            return "typed '" + text + "' into " + focused.name;
        }

        // The mouse moves to a pixel counted from the screen's top-left, as the GUI places its controls, or onto the
        // centre of the control drawn with the label in the last frame.
        private static string MoveMouse(string where)
        {
            string[] parts = where.Split(' ');
            float x, y;
            Rect drawn;
            if (parts.Length != 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
            {
                if (!GUI.TryGetDrawnRect(where, out drawn)) return "no drawn control '" + where + "'";
                x = drawn.center.x;
                y = drawn.center.y;
            }
            Input.SimulateMouseMove(new Vector3(x, Screen.height - y, 0f));
            return "mouse at " + x.ToString(CultureInfo.InvariantCulture) + ", " + y.ToString(CultureInfo.InvariantCulture);
        }

        private static List<dfControl> ShownDfControls()
        {
            List<dfControl> shown = new List<dfControl>();
            foreach (dfControl control in UnityEngine.Object.FindObjectsOfType<dfControl>())
            {
                bool visible = true;
                for (Transform t = control.transform; t != null && visible; t = t.parent)
                {
                    dfControl holder = t.GetComponent<dfControl>();
                    visible = holder == null || holder.IsVisible;
                }
                if (visible && (control is dfButton || control is dfLabel || control is dfTextbox)) shown.Add(control);
            }
            return shown;
        }

        private static string DfText(dfControl control)
        {
            if (control is dfButton) return ((dfButton)control).Text;
            if (control is dfLabel) return ((dfLabel)control).Text;
            if (control is dfTextbox) return ((dfTextbox)control).Text;
            return "";
        }

        private static string DfLabel(dfControl control)
        {
            string text = DfText(control).Replace("\n", " / ");
            return control.name + (text.Length == 0 ? "" : "=" + text) + (control.IsEnabled ? "" : " (disabled)");
        }

        // A "key" press lasts one frame: down in the frame after it was typed, up in the next.
        private static void ReleasePressed()
        {
            foreach (KeyCode key in pressed) Input.SimulateKeyUp(key);
            pressed.Clear();
        }

        private static bool TryKey(string name, out KeyCode key)
        {
            key = KeyCode.None;
            if (name.Length == 1 && char.IsLetterOrDigit(name[0]))
                name = char.IsDigit(name[0]) ? "Alpha" + name : name.ToUpperInvariant();
            try
            {
                key = (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
                return Enum.IsDefined(typeof(KeyCode), key);
            }
            catch (ArgumentException) { return false; }
        }

        private static void Say(string text) { Console.Out.WriteLine("[GameHost] " + text); }
    }
}
