// Builds the scenes Unity's editor would have made: scene 0 (the boot scene with the UI, kept across loads) and
// scenes 1..67 (one level each, with the specials the practice and map levels hold). Inspector fields are wired here, most of them by reflection.
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static class Scenes
    {
        /// <summary>
        /// One boot scene plus LastTutorialLevel tutorial scenes plus MapLevels map scenes: 1 + 7 +
        /// 60 = 68, so the scene numbers run from 0 to 67.
        /// </summary>
        public const int Count = 68;
        /// <summary>
        /// Scene n is map level n - LastTutorialLevel, so scene 8 is map level 1 and scene 67 is
        /// map level 60.
        /// </summary>
        public const int LastIntroTutorialLevel = 4, LastTutorialLevel = 7, MapLevels = 60;
        /// <summary>
        /// The order is shared by index: gem i of Main's gem list and goal slot i of the goal
        /// scripts and their icons all mean Colours[i]; the length also sizes every component array
        /// Wire builds.
        /// </summary>
        public static readonly string[] Colours = { "blue", "red", "yellow", "purple", "green", "turquoise" };

        public static void Build(int n)
        {
            // Any nonzero n, including one past 67, builds a level scene.
            if (n == 0) BuildBoot(); else BuildLevel(n);
        }

        // ---- scene 0 ----
        static void BuildBoot()
        {
            // The name matters: LevelButtonScript.OnPress finds this object with
            // GameObject.Find("UIManager").
            GameObject canvas = new GameObject("UIManager");
            UIManager ui = canvas.AddComponent<UIManager>();
            BackEndManager backEnd = canvas.AddComponent<BackEndManager>();
            ui.lastIntroTutorialLevel = LastIntroTutorialLevel;
            ui.lastTutorialLevel = LastTutorialLevel;
            // Set by hand because Wire never fills UIManager-typed fields.
            backEnd.uiManager = ui;
            backEnd.connectString = "Connect to Facebook";
            backEnd.disconnectString = "Disconnect from Facebook";
            backEnd.waitingString = "Waiting...";

            // the saga map first, so its level buttons exist before anything looks for them
            ui.sagaMap = Child(canvas, "sagaMap");
            BuildMap(ui.sagaMap);

            // Wire gives each still-empty UIManager field a child of the canvas named after it, so
            // sagaMap, already set, is kept; the Move calls below then re-parent the ones that
            // belong elsewhere.
            Wire(ui);
            Wire(backEnd);
            // Wire made the friend picture a child of the canvas; it is detached before
            // EngineLoop.MakePrefab takes it.
            MakePrefab(backEnd.fbFriendImagePrefab.gameObject);

            // dialogs sit inside their screens, the preview and score inside the bottom bar
            Move(ui.startScreenDialog, ui.startScreen);
            Move(ui.winScreenInteriorDialog, ui.winScreen);
            Move(ui.loseScreenInteriorDialog, ui.loseScreen);
            Move(ui.buyMovesScreenInteriorDialog, ui.buyMovesScreen);
            Move(ui.winScreenLeaderboardPanelScript.gameObject, ui.winScreen);
            Move(ui.startScreenLeaderboardPanelScript.gameObject, ui.startScreen);
            Move(ui.topUIMenuButton, ui.topUI);
            Move(ui.topUINumMoves, ui.topUI);
            Move(ui.nextImageA, ui.nextArea);
            Move(ui.nextImageB, ui.nextArea);
            Move(ui.scorePanel, ui.nextArea);
            Move(ui.TxtcounterObject, ui.counterObject);
            Move(ui.tutorialSwipingHandImage, ui.tutorialUI);
            // Wire made these as bare objects, so they only get their Image here.
            foreach (GameObject image in new[] { ui.nextImageA, ui.nextImageB, ui.tutorialSwipingHandImage })
                image.AddComponent<Image>();
            ui.backgroundQuadImage.AddComponent<SpriteRenderer>();
            ui.backgroundQuadObject.AddComponent<SpriteRenderer>();
            ui.fpsObject.AddComponent<Text>();
            ui.fpsObject.AddComponent<FPSScript>();
            ui.TxtcounterObject.AddComponent<Text>();

            // the scripts each screen carries
            Add<ScoreScript>(ui.scorePanel);
            Add<NumMovesScript>(ui.topUI);
            Add<GoalStatusScript>(ui.topUI);
            Add<GoalScript>(ui.startScreen);
            Add<WinScript>(ui.winScreen);
            Add<BuyMovesScript>(ui.buyMovesScreen);
            Add<FbButtonScript>(ui.playMenuScreen);
            // Add wires the script first, so warningText already points at a child Text when it is
            // read here.
            Text warning = Add<FeedbackDialogScript>(ui.feedbackDialog).warningText;
            warning.text = "Please write your feedback first.";
            warning.gameObject.SetActive(false);
            Add<CounterLives>(ui.counterObject);
            Add<EncouragementScript>(ui.encouragementPanel);
            foreach (GameObject menu in new[] { ui.menuScreen, ui.mapMenuScreen })
            {
                // uiManager is set by hand since Wire skips UIManager fields; the Wire that
                // follows creates the three toggles, and each then gets a wired
                // ToggleButtonScript.
                MenuScript script = menu.AddComponent<MenuScript>();
                script.uiManager = ui;
                Wire(script);
                foreach (Toggle toggle in new[] { script.musicToggle, script.sfxToggle, script.colorBlindToggle })
                    Add<ToggleButtonScript>(toggle.gameObject);
            }
            Label(ui.menuScreen, "btn_toMap", "Map");
            // the menus' Facebook buttons say what FbButtonScript reads from the back end, as the play menu's does
            foreach (GameObject menu in new[] { ui.menuScreen, ui.mapMenuScreen })
            {
                // A new child, separate from anything Wire made for MenuScript; the FbButtonScript
                // added next is not wired, so its fbButton is assigned directly.
                GameObject fbButton = Child(menu, "btn_connectToFB_light");
                fbButton.AddComponent<Text>().text = "Connect to Facebook";
                menu.AddComponent<FbButtonScript>().fbButton = fbButton;
            }
            Label(ui.menuScreen, "btn_restart", "Restart");
            Label(ui.ConfirmExitLevelDialog, "btn_toMap", "Exit to Map");
            Label(ui.playMenuScreen, "btn_play", "Play");
            // The play menu's FbButtonScript was wired by Add, which made fbButton a bare child;
            // FbButtonScript.Update only rewrites the label when that object has a Text, so one is
            // added.
            ui.playMenuScreen.GetComponent<FbButtonScript>().fbButton.AddComponent<Text>().text = "Connect to Facebook";

            // what the boot scene shows before UIManager.Start sorts it out
            foreach (FieldInfo field in typeof(UIManager).GetFields())
                if (field.FieldType == typeof(GameObject) && field.Name != "sagaMap" && field.Name != "counterObject")
                    ((GameObject)field.GetValue(ui)).SetActive(false);
            // These sit inside screens hidden above, so switching them back on only makes them
            // show once their screen is activated.
            foreach (GameObject shown in new[] { ui.nextImageA, ui.nextImageB, ui.scorePanel, ui.fpsObject, ui.TxtcounterObject,
                ui.topUIMenuButton, ui.topUINumMoves, ui.startScreenDialog, ui.winScreenInteriorDialog, ui.loseScreenInteriorDialog,
                ui.buyMovesScreenInteriorDialog })
                shown.SetActive(true);
            // noConnectionDialog is a BackEndManager field, so the UIManager loop above never
            // reached it.
            backEnd.noConnectionDialog.SetActive(false);
        }

        static void BuildMap(GameObject map)
        {
            SagaMapScript saga = map.AddComponent<SagaMapScript>();
            GameObject content = Child(map, "content");
            // Each button sits 100 higher than the last and the sides alternate: level 3 is at
            // (-100, 300), level 4 at (100, 400).
            for (int level = 1; level <= MapLevels; level++)
            {
                GameObject button = Child(content, "level" + level);
                button.tag = "LevelBtn";
                button.transform.localPosition = new Vector3(level % 2 == 0 ? 100 : -100, level * 100, 0);
                // Wired before the label, so Wire's lock and star objects carry no Text and the
                // number label is the only Text LevelButtonScript.LevelNumber can find under the
                // button.
                Add<LevelButtonScript>(button);
                Label(button, "number", level.ToString());
            }
            // Assigned before Wire(saga), so Wire keeps this MapIndicator instead of making
            // another child.
            saga.mapIndicator = Child(content, "mapIndicator").AddComponent<MapIndicator>();
            Wire(saga.mapIndicator);
            Wire(saga);
            saga.mapScrollRect.content = content.AddComponent<RectTransform>();
            // The height covers every button: 60 * 100 + 200 = 6200, with the top button at y
            // 6000.
            saga.mapScrollRect.content.sizeDelta = new Vector2(720, MapLevels * 100 + 200);
            // Wire(saga) created the frame as a child of the map; it gets its profile Image, then
            // is detached and made a prefab.
            Child(saga.friendPictureFrame, "img_Profile").AddComponent<Image>();
            MakePrefab(saga.friendPictureFrame);
        }

        // ---- scene n ----
        static void BuildLevel(int n)
        {
            GameObject camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            Camera cam = camera.AddComponent<Camera>();
            cam.orthographic = true;
            camera.transform.position = new Vector3(0, 0, -10);

            GameObject mainObject = new GameObject("Main");
            // GoalStatusScript.InitializeGoalStatus finds Main through this tag to read the gem
            // sprites for its icons.
            mainObject.tag = "MainGameObject";
            Main main = mainObject.AddComponent<Main>();
            mainObject.AddComponent<EasyTouch>();
            mainObject.AddComponent<AudioSource>();
            new GameObject("Receiver").AddComponent<TouchManager>();

            GameObject[] gems = new GameObject[Colours.Length];
            // One simple gem per colour, in Colours order, so index 1 is Simple_red.
            for (int i = 0; i < Colours.Length; i++) gems[i] = Gem(GemScript.gemType.Simple, Colours[i]);
            // Indices follow insertion: 0 is the area bomb, 1 to 6 the colour bombs and 7 to 12
            // the bolted gems in Colours order, then 13 rock, 14 bolted rock and 15 bolted area
            // bomb.
            var specials = new System.Collections.Generic.List<GameObject> { Gem(GemScript.gemType.AreaBomb, "") };
            foreach (string colour in Colours) specials.Add(Gem(GemScript.gemType.ColorBomb, colour));
            foreach (string colour in Colours) specials.Add(Gem(GemScript.gemType.Bolted, colour));
            specials.Add(Gem(GemScript.gemType.Rock, ""));
            specials.Add(Gem(GemScript.gemType.BoltedRock, ""));
            specials.Add(Gem(GemScript.gemType.BoltedAreaBomb, ""));
            main._listOfGems = gems;
            main._listOfSpecialGems = specials.ToArray();
            main._emptyGameobject = Prefab("Empty");
            main._emptyGameobject.AddComponent<GemScript>().gemColor = "";
            main._indicator = Prefab("Indicator");
            main._indicator.AddComponent<SpriteRenderer>();
            main.explosionEffect = Prefab("Explosion");
            main.explosionEffect.AddComponent<SpriteRenderer>();
            main.backgroundTile = Tile("Tile", BackgroundTileScript.TileType.Normal);
            main.blockingBackgroundTile = Tile("BlockerTile", BackgroundTileScript.TileType.Blocker);
            main.gapBackgroundTile = Tile("GapTile", BackgroundTileScript.TileType.Gap);

            // A fixed 6 by 6 grid with random moves, goal counts and layout; the empty arrays
            // below list no gaps, blockers or no-spawn cells.
            main._gridWidth = 6;
            main._gridHeight = 6;
            main._scoreIncrement = 10;
            main.randomWidthHeight = false;
            main.randomGoalNumGems = true;
            main.randomNumMoves = true;
            main.randomGridConfig = true;
            main.randomGridFillPercentage = 0.25f;
            main.gapsInTheGrid = new GridCoordinate[0];
            main.blockersInTheGrid = new GridCoordinate[0];
            main.noSpawnsInTheGrid = new GridCoordinate[0];
            // the specials as the editor sets them: rocks in the rock practice (scene 7) and map levels 21-40, bolted
            // gems in map levels 41-60, and one red colour bomb among the bomb practice's (scene 6) starting gems
            int mapLevel = n - LastTutorialLevel;
            main.includeRockGems = n == 7 || (mapLevel >= 21 && mapLevel <= 40);
            main.includeBoltedGems = mapLevel >= 41;
            main.startingOverride = n == 6
                ? new[] { new StartingOverride { gemType = GemScript.gemType.ColorBomb, gemColor = "red", x = 0, y = 0 } }
                : new StartingOverride[0];
            main.tutorialAllowedDirections = new[] { Main.Direction.up, Main.Direction.down, Main.Direction.left, Main.Direction.right };
            // Only scenes 1 to 7 get a tutorial text, so scene 3 reads "Tutorial 3: swipe...";
            // every other scene gets an empty string.
            main.tutorialString = n <= LastTutorialLevel ? "Tutorial " + n + ": swipe to slide the tiles; line up 3 of a colour." : string.Empty;
        }

        static GameObject Gem(GemScript.gemType type, string colour)
        {
            // Names join kind and colour, with none for colourless kinds, as in ColorBomb_red or
            // Rock_none; the sprite and the symbol sprite are loaded under that name.
            GameObject gem = Prefab(type + "_" + (colour == "" ? "none" : colour));
            gem.tag = "Gem";
            // A name with no matching sprite in Resources leaves the renderer's sprite null.
            gem.AddComponent<SpriteRenderer>().sprite = Sprite(gem.name);
            GemScript script = gem.AddComponent<GemScript>();
            script.type = type;
            script.gemColor = colour;
            // the colour-blind symbol: hidden until the game shows it on the gems it makes in that mode
            GameObject symbol = Child(gem, "symbol");
            symbol.AddComponent<SpriteRenderer>().sprite = Sprite("symbol_" + gem.name);
            symbol.SetActive(false);
            return gem;
        }

        static GameObject Tile(string name, BackgroundTileScript.TileType type)
        {
            GameObject tile = Prefab(name);
            tile.AddComponent<SpriteRenderer>().sprite = Sprite(name);
            tile.AddComponent<BackgroundTileScript>().type = type;
            return tile;
        }

        // ---- helpers ----
        static GameObject Prefab(string name)
        {
            GameObject go = new GameObject(name);
            EngineLoop.MakePrefab(go);
            return go;
        }

        /// <summary>
        /// Unlike Prefab, this takes an object already placed in the UI and detaches it, keeping
        /// its local values, before EngineLoop.MakePrefab receives it.
        /// </summary>
        static void MakePrefab(GameObject go) { go.transform.SetParent(null, false); EngineLoop.MakePrefab(go); }

        static GameObject Child(GameObject parent, string name)
        {
            GameObject go = new GameObject(name);
            // With worldPositionStays false, the new child keeps its local position at its
            // parent's origin.
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        static void Move(GameObject go, GameObject parent) { go.transform.SetParent(parent.transform, false); }

        static void Label(GameObject parent, string name, string text) { Child(parent, name).AddComponent<Text>().text = text; }

        static T Add<T>(GameObject go) where T : Component
        {
            // Wire runs right after AddComponent, so the fields are filled before the caller reads
            // them.
            T c = go.AddComponent<T>();
            Wire(c);
            return c;
        }

        /// <summary>
        /// A missing asset, or one that is not a Sprite, gives null.
        /// </summary>
        static Sprite Sprite(string name) { return Resources.Load("example/" + name, typeof(Sprite)) as Sprite; }

        // Fills the component's empty inspector fields: an object named after the field (a child of the component's
        // object) carrying the component the field's type asks for; sprites and clips get placeholders.
        static void Wire(Component c)
        {
            // Public instance fields only, so private and static fields are never filled.
            foreach (FieldInfo field in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                Type t = field.FieldType;
                object current = field.GetValue(c);
                // A field counts as set when it holds a live Unity object, a non-empty array or
                // any other non-null value; Unity's == treats a destroyed object as null, so it
                // gets replaced. Value-type fields are never null, so they are always kept; a null
                // string matches no branch below and stays null.
                if (current is UnityEngine.Object o ? o != null : current is Array a ? a.Length > 0 : current != null) continue;
                if (t == typeof(Sprite)) field.SetValue(c, Sprite(field.Name));
                else if (t == typeof(AudioClip)) field.SetValue(c, Clip(field.Name));
                else if (t == typeof(GameObject)) field.SetValue(c, Child(c.gameObject, field.Name));
                else if (t == typeof(Transform)) field.SetValue(c, Child(c.gameObject, field.Name).transform);
                else if (t.IsArray && typeof(Component).IsAssignableFrom(t.GetElementType()))
                {
                    // six: the goals' are one per colour, parallel to Main's gem list; the leaderboards' six rows
                    Array array = Array.CreateInstance(t.GetElementType(), Colours.Length);
                    for (int i = 0; i < Colours.Length; i++)
                    {
                        // GoalScript derives from GoalStatusScript, so both name their rows by
                        // colour (goalTexts_blue to goalTexts_turquoise); any other array is
                        // numbered, as in rankTexts_1 to rankTexts_6.
                        string suffix = c is GoalScript || c is GoalStatusScript ? Colours[i] : (i + 1).ToString();
                        array.SetValue(Child(c.gameObject, field.Name + "_" + suffix).AddComponent(t.GetElementType()), i);
                    }
                    field.SetValue(c, array);
                }
                else if (typeof(Component).IsAssignableFrom(t) && !typeof(UIManager).IsAssignableFrom(t) && !typeof(Main).IsAssignableFrom(t))
                {
                    // A Renderer field gets a SpriteRenderer; any other abstract type is left
                    // empty.
                    Type made = t == typeof(Renderer) ? typeof(SpriteRenderer) : t;
                    if (made.IsAbstract) continue;
                    Component added = Child(c.gameObject, field.Name).AddComponent(made);
                    field.SetValue(c, added);
                    // A script made here is wired in turn, so a LeaderboardPanelScript field also
                    // gets its six rows of Texts and Images.
                    if (added is MonoBehaviour) Wire(added);
                }
            }
        }

        static AudioClip Clip(string name) { return new AudioClip { name = name }; }
    }
}
