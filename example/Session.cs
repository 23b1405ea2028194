// One game run: starts the engine on the example's scenes, runs one typed command at a time, lets the game settle
// and describes what the screen shows. Program.cs and the tests drive the game through it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Keeps state across the frames of one command. Run refills shownBefore and clears meanwhile,
    /// Frame adds to meanwhile, and Run then reports the entries that are gone once the game has
    /// settled.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Each Frame advances the engine by this much game time, so "wait 0.5" runs about 30
        /// frames.
        /// </summary>
        public const float Step = 1f / 60f;
        /// <summary>
        /// Settle adds 0.1 s per pass, so it gives up after about 100 passes (600 frames) and
        /// returns without an error even if the screen never went quiet.
        /// </summary>
        public const float SettleCap = 10f;     // seconds of game time a command may take to settle
        /// <summary>
        /// Settle adds 0.1 s of quiet for each unchanged, idle check, so about 15 checks in a row
        /// must match the one before.
        /// </summary>
        public const float QuietTime = 1.5f;    // the screen must stay the same this long to count as settled
        /// <summary>
        /// Set only by the quit command; Program stops reading input once it is true.
        /// </summary>
        public bool Quit { get; private set; }
        // what a command showed and hid again before it settled: each panel or text with the lines it showed
        HashSet<GameObject> shownBefore = new HashSet<GameObject>();
        /// <summary>
        /// Contains compares pairs by value, so the same object showing the same line is stored
        /// once, while a changed text on it is stored as another entry.
        /// </summary>
        readonly List<KeyValuePair<GameObject, string>> meanwhile = new List<KeyValuePair<GameObject, string>>();

        /// <summary>
        /// The scene builder and count are set on the engine before EngineLoop.Start is called, and
        /// Settle runs afterwards so the first Screen shows a settled game.
        /// </summary>
        public void Start()
        {
            EngineLoop.Reset();
            EngineLoop.SceneBuilder = Scenes.Build;
            EngineLoop.SceneCount = Scenes.Count;
            EngineLoop.Start();
            Settle();
        }

        // Runs one command line; returns the screen afterwards, or what was wrong with the command.
        public string Run(string line)
        {
            // Snapshot of what is up before the command; Frame skips these objects, so only
            // newcomers are noted.
            shownBefore = new HashSet<GameObject>(Shown(UIManager.instance).Select(s => s.Key));
            meanwhile.Clear();
            // A null line becomes "" and is reported as "empty command".
            string error = Do((line ?? "").Trim());
            // An error skips Settle and the screen printout.
            if (error != null) return "error: " + error + "\n";
            // Quit ends the run without settling or describing the screen.
            if (Quit) return "quit\n";
            Settle();
            HashSet<GameObject> shownAfter = new HashSet<GameObject>(Shown(UIManager.instance).Select(s => s.Key));
            // Only panels that came and went are reported, such as a popup that hid itself before
            // settling. Their lines keep the order in which they first appeared.
            return string.Concat(meanwhile.Where(s => !shownAfter.Contains(s.Key)).Select(s => "shown meanwhile: " + s.Value + "\n")) + Screen();
        }

        // one frame, noting the panels and texts that come up during the command
        void Frame()
        {
            EngineLoop.Frame(Step);
            foreach (KeyValuePair<GameObject, string> shown in Shown(UIManager.instance, shownBefore))
                if (!meanwhile.Contains(shown)) meanwhile.Add(shown);
        }

        string Do(string line)
        {
            // Only spaces separate words. rest is everything after the first word with its inner
            // spacing kept, so "input a  b" sets the text "a  b".
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "empty command";
            string rest = line.Substring(words[0].Length).Trim();
            // Command names are case-sensitive: "Left" is an unknown command.
            switch (words[0])
            {
                case "left": return Key(KeyCode.LeftArrow, words);
                case "right": return Key(KeyCode.RightArrow, words);
                case "up": return Key(KeyCode.UpArrow, words);
                case "down": return Key(KeyCode.DownArrow, words);
                case "back": return Key(KeyCode.Escape, words);
                case "swipe":
                    // Enum.TryParse also accepts numbers, so a leading digit is rejected to keep
                    // "swipe 1" from parsing. Names match in any case, and None is refused.
                    if (words.Length != 2 || char.IsDigit(words[1][0]) || !Enum.TryParse(words[1], true, out EasyTouch.SwipeType swipe) || swipe == EasyTouch.SwipeType.None)
                        return "usage: swipe left|right|up|down";
                    if (!EasyTouch.RaiseSwipe(swipe)) return "no swipe listener (touches are off)";
                    return null;
                case "press": return Press(words);
                case "toggle": return Toggle(words);
                case "input":
                    FeedbackDialogScript dialog = Live<FeedbackDialogScript>();
                    // The dialog component may exist on a hidden object, so it must also be active
                    // in the hierarchy.
                    if (dialog == null || !dialog.gameObject.activeInHierarchy) return "the feedback dialog is not shown";
                    dialog.feedbackInputField.text = rest;
                    return null;
                case "cmd":
                    if (words.Length < 2) return "usage: cmd <name> [args]";
                    // Whatever the handler returns is passed back as the command's error; null
                    // means success.
                    return Opencoding.CommandHandlerSystem.CommandHandlers.Run(words[1], words.Skip(2).ToArray());
                case "wait":
                    // Invariant culture makes "0.5" parse the same everywhere. The range 0 to 3600
                    // bounds the frame loop, and "wait 0" runs no frames.
                    if (words.Length != 2 || !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds < 0 || seconds > 3600)
                        return "usage: wait <seconds>";
                    // Accumulating in floats can give one frame more or fewer than seconds/Step.
                    for (float t = 0; t < seconds; t += Step) Frame();
                    return null;
                case "pause": return Plain(words, () => EngineLoop.ApplicationPause(true));
                case "resume": return Plain(words, () => EngineLoop.ApplicationPause(false));
                // The engine's quit handling runs before Quit is set, so Run reports "quit" and
                // Program stops.
                case "quit": return Plain(words, () => { EngineLoop.ApplicationQuit(); Quit = true; });
                default: return "unknown command: " + words[0];
            }
        }

        /// <summary>
        /// Null means success; extra words are refused before the action runs.
        /// </summary>
        static string Plain(string[] words, Action action)
        {
            if (words.Length != 1) return words[0] + " takes no argument";
            action();
            return null;
        }

        static string Key(KeyCode key, string[] words) { return Plain(words, () => EngineLoop.PressKey(key)); }

        // press <Component>.<method> [arg]: a button's OnClick, called on the live component
        // the components the scenes' buttons call; a purchase's reward (Main, CounterLives) is no button
        static readonly Type[] ButtonHolders = { typeof(UIManager), typeof(BackEndManager), typeof(LevelButtonScript) };

        /// <summary>
        /// Calls a public method by reflection on the live component, the same way a button's
        /// OnClick would.
        /// </summary>
        static string Press(string[] words)
        {
            if (words.Length < 2 || words.Length > 3 || !words[1].Contains('.')) return "usage: press <Component>.<method> [arg]";
            // The split is at the last dot: "UIManager.LoadLevelFromMap" gives type "UIManager"
            // and method "LoadLevelFromMap". The type is matched by short name only.
            string typeName = words[1].Substring(0, words[1].LastIndexOf('.')), methodName = words[1].Substring(typeName.Length + 1);
            Type type = Array.Find(ButtonHolders, t => t.Name == typeName);
            if (type == null) return "no buttons on " + typeName + " (buttons are on " + string.Join(", ", ButtonHolders.Select(t => t.Name)) + ")";
            Component target = Live(type);
            if (target == null) return "no live " + typeName;
            int argCount = words.Length - 2;
            // a level button's argument is its map level: the shown button of that number is the one pressed
            if (type == typeof(LevelButtonScript) && argCount == 1)
            {
                // For "press LevelButtonScript.OnPress 3", the target becomes the first active
                // button whose child Text reads exactly "3". The argument is then used up, so a
                // method with no parameters is looked up.
                target = Objects().Where(o => o.activeInHierarchy).Select(o => o.GetComponent<LevelButtonScript>())
                    .FirstOrDefault(b => b != null && b.gameObject.GetComponentInChildren<Text>().text == words[2]);
                if (target == null) return "no level button " + words[2] + " shown";
                argCount = 0;
            }
            // If overloads share the name and argument count, the first one reflection returns is
            // used.
            MethodInfo method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == argCount);
            if (method == null) return typeName + " has no public " + methodName + " taking " + argCount + " argument(s)";
            object[] args = new object[argCount];
            if (argCount == 1)
            {
                // Converts the typed word to the parameter's type, such as int or bool. A failed
                // conversion becomes an error instead of an exception.
                try { args[0] = Convert.ChangeType(words[2], method.GetParameters()[0].ParameterType, CultureInfo.InvariantCulture); }
                catch (Exception) { return "bad argument: " + words[2]; }
            }
            // Invoke wraps the method's own exception, so the inner one's type and message are
            // reported.
            try { method.Invoke(target, args); }
            catch (TargetInvocationException e) { return methodName + " threw " + e.InnerException.GetType().Name + ": " + e.InnerException.Message; }
            return null;
        }

        static string Toggle(string[] words)
        {
            if (words.Length != 3 || (words[2] != "on" && words[2] != "off")) return "usage: toggle <name> on|off";
            // With duplicate names, the first shown toggle in SceneObjects order is used.
            GameObject go = Objects().FirstOrDefault(o => o.name == words[1] && o.activeInHierarchy && o.GetComponent<Toggle>() != null);
            if (go == null) return "no toggle shown named " + words[1];
            // Setting isOn runs the toggle's value-changed listeners when the value actually
            // changes.
            go.GetComponent<Toggle>().isOn = words[2] == "on";
            return null;
        }

        /// <summary>
        /// The parameterless GetComponent is the generic GetComponent&lt;T&gt;(); Live closes it
        /// over a Type at run time with MakeGenericMethod.
        /// </summary>
        static readonly MethodInfo GetComponentOf = typeof(GameObject).GetMethod("GetComponent", Type.EmptyTypes);

        static IEnumerable<GameObject> Objects() { return EngineLoop.SceneObjects(); }

        static T Live<T>() where T : Component { return (T)Live(typeof(T)); }

        // the component of that type, on a shown object if there is one
        static Component Live(Type type)
        {
            // An inactive match is kept as a fallback while the scan looks for an active one. The
            // result is null only if no object has the component.
            Component first = null;
            foreach (GameObject go in Objects())
            {
                Component c = (Component)GetComponentOf.MakeGenericMethod(type).Invoke(go, null);
                if (c == null) continue;
                if (go.activeInHierarchy) return c;
                first = first ?? c;
            }
            return first;
        }

        // Runs frames until no game tween plays, no level load waits, and the screen has stayed the same a while.
        public void Settle()
        {
            string last = null;
            float quiet = 0, time = 0;
            // Frames keep running until the quiet test passes or SettleCap is reached.
            while (time < SettleCap)
            {
                // the screen is looked at every sixth frame (0.1 s)
                for (int i = 0; i < 6; i++) Frame();
                time += 6 * Step;
                // the lives countdown ticks every second and the idle hint comes and goes: neither counts as a change
                string now = Regex.Replace(Screen(), "TxtcounterObject=\"[^\"]*\"|state showHint", "");
                // TweensById returns a list only when at least one tween with that id is playing;
                // null means none is.
                bool busy = DOTween.TweensById("Game_tween", true) != null || Loading();
                // Being busy or showing a changed screen starts the quiet count again from zero.
                quiet = (!busy && now == last) ? quiet + 6 * Step : 0;
                last = now;
                Main main = Live<Main>();
                // While Main is in showHint, Settle does not return even when quiet, and runs on
                // until SettleCap.
                if (quiet >= QuietTime && (main == null || main.gameState != Main.GameState.showHint)) return;
            }
        }

        // a level still initialising, or a loading screen up (they wait for the back end, with time-outs)
        static bool Loading()
        {
            Main main = Live<Main>();
            UIManager ui = UIManager.instance;
            // Any one of these is enough: Main still initialising or in its loading state, or any
            // of the three loading panels active.
            return (main != null && (!main.initializationIsComplete || main.gameState == Main.GameState.loading))
                || (ui != null && (ui.loadingScreen.activeInHierarchy || ui.loadingScreenToGame.activeInHierarchy || ui.LoadingDialogDuringPurchase.activeInHierarchy));
        }

        // ---- the screen ----
        public string Screen()
        {
            StringBuilder sb = new StringBuilder();
            UIManager ui = UIManager.instance;
            Main main = Live<Main>();
            // The first line always names the loaded scene; without a UIManager it is the whole
            // printout.
            sb.Append("scene ").Append(Application.loadedLevel).AppendLine();
            if (ui == null) return sb.ToString();
            foreach (KeyValuePair<GameObject, string> shown in Shown(ui)) sb.AppendLine(shown.Value);
            if (main != null) Board(main, sb);
            return sb.ToString();
        }

        // each shown screen or loose text on the canvas, with its printout line; those in skip are passed over
        static IEnumerable<KeyValuePair<GameObject, string>> Shown(UIManager ui, HashSet<GameObject> skip = null)
        {
            if (ui == null) yield break;
            BackEndManager backEnd = ui.GetComponent<BackEndManager>();
            // Screens are the UIManager's public GameObject fields whose objects carry no
            // Renderer, which leaves out world sprites; the no-connection dialog is added below.
            HashSet<GameObject> screens = new HashSet<GameObject>(typeof(UIManager).GetFields().Where(f => f.FieldType == typeof(GameObject))
                .Select(f => (GameObject)f.GetValue(ui)).Where(go => go != null && go.GetComponent<Renderer>() == null));
            if (backEnd != null && backEnd.noConnectionDialog != null) screens.Add(backEnd.noConnectionDialog);
            // Only direct children of the UIManager are looked at; deeper objects appear only
            // through their screen's line.
            foreach (Transform child in ui.transform)
            {
                GameObject screen = child.gameObject;
                if (!screen.activeInHierarchy || (skip != null && skip.Contains(screen))) continue;
                Text label = screen.GetComponent<Text>();
                // A shown child that is not a screen but carries a non-empty Text prints as
                // name="text".
                if (label != null && label.text != "" && !screens.Contains(screen)) yield return new KeyValuePair<GameObject, string>(screen, Quote(label));
                if (!screens.Contains(screen)) continue;
                // The map gets a summary line instead of its many button texts.
                if (screen == ui.sagaMap) { yield return new KeyValuePair<GameObject, string>(screen, MapLine(ui)); continue; }
                List<string> texts = screen.GetComponentsInChildren<Text>()
                    .Where(t => !string.IsNullOrEmpty(t.text)).Select(Quote).ToList();
                texts.AddRange(screen.GetComponentsInChildren<Toggle>().Select(t => t.name + "=" + (t.isOn ? "on" : "off")));
                int stars = screen.GetComponentsInChildren<Image>().Count(i => i.sprite != null && i.sprite.name == "filledStar");
                if (stars > 0) texts.Add("stars=" + stars);
                // For example: [panel] title="Level 3" music=on stars=2.
                yield return new KeyValuePair<GameObject, string>(screen, "[" + screen.name + "]" + (texts.Count > 0 ? " " + string.Join(" ", texts) : ""));
            }
        }

        /// <summary>
        /// Line breaks become \n so each entry stays on one printout line.
        /// </summary>
        static string Quote(Text t) { return t.name + "=\"" + t.text.Replace("\n", "\\n") + "\""; }

        static string MapLine(UIManager ui)
        {
            // the level buttons: how many are unlocked, and the stars shown on them
            LevelButtonScript[] buttons = ui.sagaMap.GetComponentsInChildren<LevelButtonScript>();
            int unlocked = buttons.Count(b => b.isUnlocked);
            List<string> stars = new List<string>();
            foreach (LevelButtonScript b in buttons)
            {
                // activeSelf is used, so a star counts even while its button's parent is hidden.
                int shown = new[] { b.star1, b.star2, b.star3 }.Count(s => s != null && s.activeSelf);
                // For example "3:**" for level 3 with two stars shown.
                if (shown > 0) stars.Add(b.gameObject.GetComponentInChildren<Text>().text + ":" + new string('*', shown));
            }
            // the player's own picture on the indicator; the buttons friends' pictures sit beside
            SagaMapScript saga = ui.sagaMap.GetComponent<SagaMapScript>();
            Sprite own = saga.mapIndicatorImage.sprite;
            List<GameObject> frames = (saga.fbFriendPictureFrames ?? new List<GameObject>()).Where(f => f != null && f.activeSelf).ToList();
            // A friend sits beside a button when an active frame has exactly the same local y; the
            // float comparison is exact.
            List<string> friends = buttons.Where(b => frames.Any(f => f.transform.localPosition.y == b.transform.localPosition.y))
                .Select(b => b.gameObject.GetComponentInChildren<Text>().text).ToList();
            // For example: [sagaMap] 20 levels, 3 unlocked, next available 4, stars 1:*** 2:*.
            return "[sagaMap] " + buttons.Length + " levels, " + unlocked + " unlocked, next available " + ui.nextAvailableLevel
                + (stars.Count > 0 ? ", stars " + string.Join(" ", stars) : "")
                + (own != null && own != saga.defaultProfileSprite ? ", your picture" : "")
                + (friends.Count > 0 ? ", friends beside " + string.Join(" ", friends) : "");
        }

        // the board, top row first: gem codes, "." empty, "_" gap, "#" blocker
        static void Board(Main main, StringBuilder sb)
        {
            GameObject[,] gems = main._arrayOfShapes;
            // The grid is read by reflection from a private field and is null if that field does
            // not hold a 2-D array.
            GameObject[,] tiles = typeof(Main).GetField("gridBackground", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main) as GameObject[,];
            if (gems == null || !main.initializationIsComplete) return;
            bool shown = false;
            StringBuilder rows = new StringBuilder();
            // y runs from the highest index down so the top row prints first; x runs left to
            // right.
            for (int y = gems.GetLength(1) - 1; y >= 0; y--)
            {
                rows.Append("  ");
                for (int x = 0; x < gems.GetLength(0); x++)
                {
                    GameObject gem = gems[x, y];
                    // The bounds check lets a tile grid smaller than the gem grid read as no tile.
                    BackgroundTileScript tile = tiles != null && x < tiles.GetLength(0) && y < tiles.GetLength(1) && tiles[x, y] != null
                        ? tiles[x, y].GetComponent<BackgroundTileScript>() : null;
                    // If no gem or tile in the grid is active, the board is left out, for instance
                    // while the map covers it.
                    shown |= (gem != null && gem.activeInHierarchy) || (tiles != null && tiles[x, y] != null && tiles[x, y].activeInHierarchy);
                    // "Empty(Clone)" counts as no gem, so the cell falls through to its tile's
                    // type.
                    string code = gem != null && gem.name != "Empty(Clone)" ? Code(gem.GetComponent<GemScript>())
                        : tile != null && tile.type == BackgroundTileScript.TileType.Gap ? "_"
                        : tile != null && tile.type == BackgroundTileScript.TileType.Blocker ? "#" : ".";
                    // Each cell is padded to three columns.
                    rows.Append(code.PadRight(3));
                }
                // Earlier rows end in a line break, so only the current row's trailing spaces are
                // cut.
                rows.Length = rows.ToString().TrimEnd(' ').Length;
                rows.AppendLine();
            }
            if (!shown) return;
            sb.AppendLine("board " + gems.GetLength(0) + "x" + gems.GetLength(1) + ", state " + main.gameState + ":");
            sb.Append(rows);
            // The preview gem is read from a private field and printed only when set.
            GameObject next = typeof(Main).GetField("nextGem", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main) as GameObject;
            if (next != null) sb.AppendLine("next: " + Code(next.GetComponent<GemScript>()));
        }

        // colour letter (B R Y P G T; none for colourless) after a type mark: "" plain, "c" colour bomb,
        // "a" area bomb, "b" bolted, "r" rock, "br" bolted rock, "ba" bolted area bomb
        public static string Code(GemScript gem)
        {
            if (gem == null) return "?";
            // For example, gemColor "red" gives "R", and an empty colour gives "".
            string colour = string.IsNullOrEmpty(gem.gemColor) ? "" : gem.gemColor == "turquoise" ? "T" : gem.gemColor.Substring(0, 1).ToUpperInvariant();
            switch (gem.type)
            {
                case GemScript.gemType.ColorBomb: return "c" + colour;
                case GemScript.gemType.AreaBomb: return "a" + colour;
                case GemScript.gemType.Bolted: return "b" + colour;
                case GemScript.gemType.Rock: return "r" + colour;
                case GemScript.gemType.BoltedRock: return "br" + colour;
                case GemScript.gemType.BoltedAreaBomb: return "ba" + colour;
                // A simple gem with no colour gives "", which prints as a blank cell.
                default: return colour;
            }
        }
    }
}
