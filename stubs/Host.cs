// Stand-in for the loader's and the game's running part: it loads a mod from its MelonInfo
// attribute, lays out the game's scene under the names the mod reads, and runs frames (the clock
// and the input advance one frame, then OnUpdate and OnLateUpdate). The example and the tests both
// drive a mod through it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2Cpp;
using Il2CppBluePrince.UI;
using Il2CppHutongGames.PlayMaker;
using Il2CppSummertimeMadness;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Stubs
{
    public sealed class Host
    {
        public const int FramesPerSecond = 60;

        public MelonMod Mod { get; }

        private static readonly FaceInfo Face = new() { pointSize = 100, ascentLine = 80, descentLine = -20, lineHeight = 120 };
        private static Object[] _assets;

        /// <summary>
        /// A fresh world (no objects but the engine's own, no preferences, no input), the game's
        /// scene laid out, and the mod found through the assembly's MelonInfo attribute, created
        /// and started as the loader does.
        /// </summary>
        public Host(Assembly mod)
        {
            // The game's assets (fonts, the pointer texture) are loaded once and stay, as do the
            // objects kept with HideAndDontSave.
            _assets ??= new Object[]
            {
                new TMP_FontAsset { name = "HandCAVE SDF - GENERIC", faceInfo = Face },
                new TMP_FontAsset { name = "TypeNeat SDF", faceInfo = Face },
                new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "1-CURSOR" },
            };
            foreach (Object o in Object.Live.ToList())
                if ((o.hideFlags & HideFlags.DontSave) != HideFlags.DontSave && Array.IndexOf(_assets, o) < 0) Object.Destroy(o);
            MelonPreferences.Categories.Clear();
            Input.Held.Clear(); Input.Down.Clear();
            Array.Clear(Input.Buttons); Array.Clear(Input.Pressed);
            Input.inputString = Input.compositionString = "";
            Input.mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            Input.imeCompositionMode = IMECompositionMode.Auto;
            Application.isFocused = true;
            GUIUtility.systemCopyBuffer = "";
            CustomCursorRenderer.DrawCursor = true;
            UIScreen.AnyOpened = false;

            LayScene();

            var info = mod.GetCustomAttribute<MelonInfoAttribute>()
                       ?? throw new InvalidOperationException(mod.GetName().Name + " has no MelonInfo attribute");
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Mod.HarmonyInstance = new Harmony(info.Name);
            Mod.OnInitializeMelon();
            Mod.OnSceneWasInitialized(0, "Main");
        }

        // ---- the game's scene ------------------------------------------------------------

        private static GameObject Go(string name, GameObject parent = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static PlayMakerFSM Fsm(GameObject go, string name = "FSM")
        {
            var fsm = go.AddComponent<PlayMakerFSM>();
            fsm.FsmName = name;
            return fsm;
        }

        private static void Label(GameObject parent, string name, string text)
            => Go(name, parent).AddComponent<TextMeshProUGUI>().text = text;

        private static void LayScene()
        {
            GameObject system = Go("__SYSTEM");
            GameObject hud = Go("HUD", system);
            Label(hud, "Room Text", "Foyer");
            Label(hud, "Rank Text", "Rank 3");
            GameObject grid = Go("THE GRID", system);
            Fsm(grid, "GRID DATA").FsmVariables.Add("Current Tile", new FsmInt { Value = 12 });

            GameObject prince = Go("FPSController - Prince", Go("FPS Home", system));
            Go("FirstPersonCharacter", prince).AddComponent<Camera>();
            PlayMakerFSM player = Fsm(prince);
            FsmBool frozen = player.FsmVariables.Add("currently frozen", new FsmBool());
            FsmState free = player.Fsm.State("State 1"), quick = player.Fsm.State("QUICK FROZEN");
            free.OnEnter = () => frozen.Value = false;
            quick.OnEnter = () => frozen.Value = true;
            free.Transitions["QuickFreeze"] = quick.Name;
            quick.Transitions["QuickUnfreeze"] = free.Name;
            player.Fsm.EnterState(free);

            // Active while a day runs.
            GameObject synka = Go("SYNKA PROJECT");
            PlayMakerFSM gm = Fsm(Go("Global Manager"));
            gm.FsmVariables.Add("DAY", new FsmInt { Value = 4 });
            gm.FsmVariables.Add("SYNKA PROJECT", new FsmGameObject { Value = synka });
            gm.FsmVariables.Add("HUD", new FsmGameObject { Value = hud });
            gm.FsmVariables.Add("THE GRID", new FsmGameObject { Value = grid });
            gm.Fsm.State("hold keypad enter").Transitions["0"] = "Playing";
            gm.Fsm.EnterState(gm.Fsm.State("Playing"));

            PlayMakerFSM gp = Fsm(Go("Global Persitent Manager"));
            gp.FsmVariables.Add("DAY", new FsmInt { Value = 4 });
            gp.FsmVariables.Add("SaveSlot", new FsmInt { Value = 2 });
            gp.FsmVariables.Add("RANDOMSEED", new FsmInt { Value = 58213 });

            Fsm(Go("GAME CLOCK", Go("DAY"))).FsmVariables.Add("GAME CLOCK LOAD", new FsmFloat { Value = 480f });

            GameObject codes = Go("Codes");
            codes.AddComponent<SteamHelper>();
            codes.AddComponent<StatsDisplay>();
            codes.AddComponent<UITradingPost>();
            codes.AddComponent<UIEventManager>();
        }

        // ---- frames ----------------------------------------------------------------------

        /// <summary>One frame: the clock and the input move on, then OnUpdate and OnLateUpdate.</summary>
        public void Frame()
        {
            Time.unscaledTimeAsDouble += 1.0 / FramesPerSecond;
            Time.frameCount++;
            Mod.OnUpdate();
            Mod.OnLateUpdate();
            // What happened this frame only (keys and buttons going down, typed text, the wheel).
            Input.Down.Clear();
            Array.Clear(Input.Pressed);
            Input.inputString = "";
            Input.mouseScrollDelta = Vector2.zero;
        }

        public void Wait(double seconds)
        {
            for (int i = (int)Math.Round(seconds * FramesPerSecond); i > 0; i--) Frame();
        }

        /// <summary>
        /// A key as the hotkey preferences write it ("Ctrl+Shift+Z"): down for one frame with its
        /// modifiers held, held for <paramref name="hold"/> seconds more, then let go.
        /// </summary>
        public void Key(string key, double hold = 0)
        {
            var keys = key.Split('+').Select(k => k.Trim().ToLowerInvariant() switch
            {
                "ctrl" or "control" => KeyCode.LeftControl,
                "shift" => KeyCode.LeftShift,
                "alt" => KeyCode.LeftAlt,
                _ => Enum.Parse<KeyCode>(k.Trim(), ignoreCase: true),
            }).ToList();
            KeyCode main = keys[^1];
            Input.Held.UnionWith(keys);
            Input.Down.Add(main);
            // The engine types these two as text too.
            Input.inputString = main == KeyCode.Backspace ? "\b" : main == KeyCode.Return ? "\n" : "";
            Frame();
            Wait(hold);
            Input.Held.ExceptWith(keys);
            Frame();
        }

        public void Type(string text)
        {
            Input.inputString = text;
            Frame();
        }

        /// <summary>The input method's composition, kept until changed; empty clears it.</summary>
        public void Compose(string text)
        {
            Input.compositionString = text;
            Frame();
        }

        public void Move(float x, float y)
        {
            Input.mousePosition = new Vector3(x, y, 0f);
            Frame();
        }

        public void Click(float x, float y)
        {
            Input.mousePosition = new Vector3(x, y, 0f);
            Input.Buttons[0] = Input.Pressed[0] = true;
            Frame();
            Input.Buttons[0] = false;
            Frame();
        }

        /// <summary>The button held from where the mouse is to (x, y), over a few frames.</summary>
        public void Drag(float x, float y)
        {
            Vector2 from = Input.mousePosition;
            Input.Buttons[0] = Input.Pressed[0] = true;
            Frame();
            const int steps = 6;
            for (int i = 1; i <= steps; i++)
            {
                Input.mousePosition = new Vector3(from.x + (x - from.x) * i / steps, from.y + (y - from.y) * i / steps, 0f);
                Frame();
            }
            Input.Buttons[0] = false;
            Frame();
        }

        public void Wheel(float notches)
        {
            Input.mouseScrollDelta = new Vector2(0f, notches);
            Frame();
        }

        public void Quit() => Mod.OnApplicationQuit();

        // ---- the game's state ------------------------------------------------------------

        public void Focus(bool on) => Application.isFocused = on;

        public void Day(bool on) => GameObject.Find("Global Manager").GetComponent<PlayMakerFSM>()
            .FsmVariables.FindFsmGameObject("SYNKA PROJECT").Value.SetActive(on);

        public void Menu(bool open) => UIScreen.AnyOpened = open;

        /// <summary>The player's FSM entering a state, with its "currently frozen" flag.</summary>
        public void Player(string state, bool frozen)
        {
            PlayMakerFSM fsm = GameObject.Find("__SYSTEM/FPS Home/FPSController - Prince").GetComponent<PlayMakerFSM>();
            fsm.Fsm.EnterState(fsm.Fsm.State(state));
            fsm.FsmVariables.FindFsmBool("currently frozen").Value = frozen;
        }

        /// <summary>A scene load: the scene's objects go, the scene is laid out anew.</summary>
        public void Scene(string name)
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.Persistent).ToList())
                Object.Destroy(go);
            LayScene();
            Mod.OnSceneWasInitialized(1, name);
        }

        /// <summary>A preference, as the player sets it in the loader's preference file.</summary>
        public void Set(string entry, string value)
        {
            MelonPreferences_Entry e = MelonPreferences.Categories.SelectMany(c => c.Entries).FirstOrDefault(x => x.Identifier == entry)
                                       ?? throw new ArgumentException("no preference " + entry);
            e.BoxedValue = value;
        }

        // ---- what the player sees --------------------------------------------------------

        /// <summary>
        /// Every visible line of text on the canvases, top to bottom: the screen position of the
        /// line's left and top edge (origin at the bottom left), and its text.
        /// </summary>
        public List<(int X, int Y, string Text)> Show()
        {
            var shown = new List<(int X, int Y, string Text)>();
            foreach (TMP_Text t in Object.Live.OfType<TMP_Text>())
            {
                GameObject root = t.transform.Root().gameObject;
                CanvasGroup group = root.GetComponent<CanvasGroup>();
                if (root.GetComponent<Canvas>() == null || !t.isActiveAndEnabled || t.color.a <= 0f
                    || (group != null && group.alpha <= 0f)) continue;
                (float Bottom, float Top)? clip = Clip(t.transform);
                TMP_TextInfo info = t.textInfo;
                float left = t.rectTransform.rect.xMin;
                for (int l = 0; l < info.lineCount; l++)
                {
                    TMP_LineInfo line = info.lineInfo[l];
                    string text = t.text.Substring(line.firstCharacterIndex, line.lastCharacterIndex - line.firstCharacterIndex + 1).TrimEnd('\n');
                    Vector2 top = t.rectTransform.ToScreen(new Vector2(left, line.ascender));
                    Vector2 bottom = t.rectTransform.ToScreen(new Vector2(left, line.descender));
                    if (text.Length == 0 || (clip != null && (bottom.y < clip.Value.Bottom - 0.5f || top.y > clip.Value.Top + 0.5f))) continue;
                    shown.Add(((int)Math.Round(top.x), (int)Math.Round(top.y), text));
                }
            }
            return shown.OrderByDescending(s => s.Y).ThenBy(s => s.X).ToList();
        }

        // The screen rows a RectMask2D above the text leaves visible, if there is one.
        private static (float, float)? Clip(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                if (t.gameObject.GetComponent<RectMask2D>() == null || t is not RectTransform rt) continue;
                Rect r = rt.rect;
                return (rt.ToScreen(new Vector2(0, r.yMin)).y, rt.ToScreen(new Vector2(0, r.yMax)).y);
            }
            return null;
        }
    }
}
