// The host's part for the plug-in: the mod loader (paths, the plug-in on a kept GameObject), the
// game's scene (the player's body, the pause menu, an EventSystem and a raycaster) and the
// player's keys and mouse, driven by one command at a time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PlayerCustomizer.Example
{
    /// <summary>
    /// One host per run: Start must come before any Run, and Stop undoes the log subscription and
    /// multiplayer state. Run turns one text command into queued input events, frame steps or a
    /// printed readout of the scene.
    /// </summary>
    public sealed class GameHost
    {
        /// <summary>Seconds of game time one frame takes.</summary>
        public const float FrameStep = 0.1f;

        /// <summary>
        /// Each name serves both as a child GameObject's name and as its sprite's name. Only the
        /// head entry also gets a FacialExpression in BuildBody.
        /// </summary>
        private static readonly string[] LimbSprites =
        {
            "experimentHead", "experimentUpTorso", "experimentDownTorso", "experimentUpArm",
            "experimentDownArm", "experimentHandF", "experimentThigh", "experimentCrus", "experimentFoot"
        };

        /// <summary>
        /// Holds lines from every ManualLogSource, through the Logged subscription made in Start,
        /// and the game's own lines from GameLog, in the order they arrived.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// The last mouse position sent. The next mouse event's delta is measured from it, and key
        /// and text events are queued at it.
        /// </summary>
        private Vector2 _mouse;
        /// <summary>
        /// -1 means no button is held. MouseDown sets it, MouseUp clears it, and it decides whether
        /// "move" or "drag" sends a drag and which button that drag carries.
        /// </summary>
        private int _heldButton = -1;

        public GameHost(string gameDir, string mpRole = null, uint clientId = 0)
        {
            GameDir = gameDir;
            MpRole = mpRole;
            ClientId = clientId;
        }

        public string GameDir { get; }
        public string MpRole { get; }
        public uint ClientId { get; }
        /// <summary>
        /// LoadScene replaces this on each "scene" command, so it always names the body built in
        /// the latest scene.
        /// </summary>
        public Body PlayerBody { get; private set; }

        /// <summary>Every log line of the plug-in and the game since the start.</summary>
        public IReadOnlyList<string> Log => _log;

        public void Start()
        {
            Engine.Reset();
            // Subscribing before LoadPlugins lets lines that the plug-ins log while they are added
            // reach Log.
            ManualLogSource.Logged += _log.Add;
            // Both paths must be set before LoadPlugins, since the BaseUnityPlugin constructor
            // combines ConfigPath into its config file's path, and Path.Combine throws on null.
            Paths.PluginPath = Path.Combine(GameDir, "BepInEx", "plugins");
            Paths.ConfigPath = Path.Combine(GameDir, "BepInEx", "config");
            // Runs before LoadScene, which adds the player's NetBody when a role is given.
            if (MpRole != null)
                MpHost.Start(MpRole, ClientId);
            LoadPlugins();
            LoadScene();
        }

        public void Stop()
        {
            Engine.Reset();
            if (MpRole != null)
                MpHost.Stop();
            // A method-group delegate with the same target and method compares equal, so this
            // removes the handler that Start added.
            ManualLogSource.Logged -= _log.Add;
        }

        /// <summary>Runs one command and returns what it prints.</summary>
        public string Run(string line)
        {
            // Empty pieces are dropped, so repeated spaces don't shift the arguments, and a blank
            // line prints nothing.
            string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0)
                return "";
            switch (a[0])
            {
                case "frame":
                    Frames(a.Length > 1 ? int.Parse(a[1]) : 1);
                    return "";
                case "wait":
                    // Seconds become whole frames, rounded up. "wait 0.25" gives 2.5 − 0.001,
                    // which rounds up to 3 frames. The 0.001 keeps a float quotient such as
                    // 3.0000002 for "wait 0.3" from rounding up to 4.
                    Frames((int)Math.Ceiling(Number(a[1]) / FrameStep - 0.001f));
                    return "";
                case "key":
                    // Case is ignored, so "key escape" works. An unknown name throws. The key is
                    // both marked pressed for Input and queued as a KeyDown event.
                    var key = Enum.Parse<KeyCode>(a[1], true);
                    Input.PressKey(key);
                    UnityEngine.Event.Queue(EventType.KeyDown, _mouse, keyCode: key);
                    return "";
                case "type":
                    // The raw line after the word "type" is used, not the split pieces, so inner
                    // spaces are sent as characters too.
                    foreach (char c in line.Trim().Substring(4).TrimStart())
                        UnityEngine.Event.Queue(EventType.KeyDown, _mouse, character: c);
                    return "";
                case "click":
                    // A click is a down and then an up at the same point. The up carries a zero
                    // delta because Mouse has already moved _mouse there.
                    Mouse(EventType.MouseDown, a);
                    Mouse(EventType.MouseUp, a);
                    return "";
                case "down":
                    Mouse(EventType.MouseDown, a);
                    return "";
                case "up":
                    Mouse(EventType.MouseUp, a);
                    return "";
                case "move":
                case "drag":
                    // Both words behave the same: the event is a drag only while a button is held.
                    Mouse(_heldButton >= 0 ? EventType.MouseDrag : EventType.MouseMove, a);
                    return "";
                case "scroll":
                    // Takes x, y and then the vertical scroll amount. It carries no button and
                    // leaves _mouse unchanged.
                    var point = new Vector2(Number(a[1]), Number(a[2]));
                    UnityEngine.Event.Queue(EventType.ScrollWheel, point, delta: new Vector2(0f, Number(a[3])));
                    return "";
                case "screen":
                    return string.Concat(GUI.LastDrawn.Select(d =>
                        $"{d.Kind} \"{d.Text}\" {d.ScreenRect}\n"));
                case "body":
                    // With an id, the body is looked up through the NetBody registry; otherwise
                    // the local player's body is described.
                    return DescribeBody(a.Length > 1 ? MpHost.FindBody(uint.Parse(a[1])) : PlayerBody);
                case "scene":
                    LoadScene();
                    return "";
                case "pause":
                    PauseHandler.main.SetPaused(!PauseHandler.main.isPaused);
                    return $"paused={PauseHandler.main.isPaused}\n";
                case "press":
                    return Press(a[1]);
                case "state":
                    return DescribeState();
                case "mp":
                    return MpHost.Run(this, a);
                default:
                    return $"unknown command: {a[0]}\n";
            }
        }

        /// <summary>
        /// The invariant culture makes "0.5" parse the same whatever the machine's locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        public void Frames(int count)
        {
            // A count of zero or below runs no frame.
            for (int i = 0; i < count; i++)
                Engine.Frame(FrameStep);
        }

        /// <summary>As the mod loader does: each BepInPlugin class goes onto one kept GameObject.</summary>
        private static void LoadPlugins()
        {
            var manager = new GameObject("BepInEx_Manager");
            // Kept across scene loads, so the "scene" command rebuilds the world without
            // recreating the plug-ins.
            UnityEngine.Object.DontDestroyOnLoad(manager);
            Assembly assembly = Assembly.Load("PlayerCustomizer");
            foreach (Type type in assembly.GetTypes())
            {
                // A type needs both the base class and the attribute. A BaseUnityPlugin subclass
                // without BepInPlugin is not added.
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                    manager.AddComponent(type);
            }
        }

        /// <summary>Loads the game's scene and runs its first frame.</summary>
        private void LoadScene()
        {
            // The callback builds the EventSystem and raycaster canvas first, then the pause menu,
            // then the body and the camera that holds it. The frame that follows runs the new
            // scene's first update.
            Engine.LoadScene("Game", () =>
            {
                new GameObject("EventSystem").AddComponent<EventSystem>();
                var canvas = new GameObject("Canvas", typeof(RectTransform));
                canvas.AddComponent<GraphicRaycaster>();
                BuildPauseMenu(canvas.transform);
                PlayerBody = BuildBody("Player");
                new GameObject("Main Camera").AddComponent<PlayerCamera>().body = PlayerBody;
                if (MpRole != null)
                    MpHost.AddNetBody(PlayerBody, ClientId, true);
            });
            Frames(1);
        }

        /// <summary>A body whose limbs, face and tail carry the game's own sprites.</summary>
        public Body BuildBody(string name)
        {
            var root = new GameObject(name);
            // The root stays inactive while limbs and components are added, so in Unity their
            // Awake and OnEnable wait until the whole body exists at SetActive(true).
            root.SetActive(false);
            var body = root.AddComponent<Body>();
            foreach (string sprite in LimbSprites)
            {
                GameObject limb = Child(root.transform, sprite);
                limb.AddComponent<SpriteRenderer>().sprite = GameSprite(sprite);
                limb.AddComponent<Limb>();
                if (sprite != "experimentHead")
                    continue;
                var face = limb.AddComponent<FacialExpression>();
                face.defaultHead = GameSprite("experimentHead");
                face.defaultHeadMouth = GameSprite("experimentHeadMouth");
                face.defaultHeadMouthHalf = GameSprite("experimentHeadMouthHalf");
                face.eyesGone = GameSprite("experimentEyesGone");
                face.eyesGoneHealed = GameSprite("experimentEyesGoneHealed");
                // One disfigured sprite and one eye each, enough for DescribeBody and sprite swaps
                // to cover every face field.
                face.disfiguredHead = new[] { GameSprite("experimentHeadDisfigured") };
                face.disfiguredHeadHeal = new[] { GameSprite("experimentHeadDisfiguredHeal") };
                face.eyeList.Add(new Eye { front = GameSprite("experimentEyeOpen"), back = GameSprite("experimentEyeBack") });
            }
            GameObject tail = Child(root.transform, "Tail");
            tail.AddComponent<SpriteRenderer>().sprite = GameSprite("experimentTail");
            tail.AddComponent<TailScript>();
            root.SetActive(true);
            return body;
        }

        private void BuildPauseMenu(Transform canvas)
        {
            GameObject menu = Child(canvas, "PauseMenu", true);
            // Inactive until the container and buttons are filled in, so PauseHandler starts with
            // its references set.
            menu.SetActive(false);
            var pause = menu.AddComponent<PauseHandler>();
            pause.pauseContainer = Child(menu.transform, "PauseContainer", true);
            var actions = new (string Name, UnityEngine.Events.UnityAction Click)[]
            {
                ("Settings", () => GameLog("Settings opened")),
                ("Return", () => pause.SetPaused(false)),
                ("Exit", () => GameLog("Exit pressed"))
            };
            for (int i = 0; i < actions.Length; i++)
            {
                GameObject button = Child(pause.pauseContainer.transform, actions[i].Name, true);
                var rect = (RectTransform)button.transform;
                rect.sizeDelta = new Vector2(120f, 120f);
                // Buttons sit 200 apart in a row: i = 0, 1, 2 gives x = -200, 0 and 200, all at y
                // = -210.
                rect.anchoredPosition = new Vector2(-200f + 200f * i, -210f);
                button.AddComponent<Image>().sprite = GameSprite("pauseMenuCircle");
                button.AddComponent<Button>().onClick.AddPersistentListener(actions[i].Click);
                var tip = button.AddComponent<UITooltip>();
                tip.tipName = actions[i].Name;
                tip.tipDesc = actions[i].Name + " of the game";
                GameObject icon = Child(button.transform, "Icon", true);
                ((RectTransform)icon.transform).sizeDelta = new Vector2(64f, 64f);
                // The icon's sprite name comes from the action, e.g. "pauseMenuSettings".
                icon.AddComponent<Image>().sprite = GameSprite("pauseMenu" + actions[i].Name);
                pause.buttons.Add(rect);
            }
            menu.SetActive(true);
        }

        private static GameObject Child(Transform parent, string name, bool rect = false)
        {
            // UI children need a RectTransform, as BuildPauseMenu's casts require. Passing false
            // to SetParent keeps the child's local position rather than its world position.
            var go = new GameObject(name, rect ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>A flat grey 4x4 sprite with the game's name for it.</summary>
        private static Sprite GameSprite(string name)
        {
            var tex = new Texture2D(4, 4) { name = name };
            // Sixteen grey pixels fill the 4x4 texture. With 8 pixels per unit the sprite is half
            // a unit wide, pivoted at its centre.
            tex.SetPixels32(Enumerable.Repeat(new Color32(128, 128, 128, 255), 16).ToArray());
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 8f);
            // Each call creates a new texture, so two calls with one name give distinct sprites
            // that share only the name.
            sprite.name = name;
            return sprite;
        }

        private void GameLog(string message)
        {
            string line = "[Game] " + message;
            Console.WriteLine(line);
            _log.Add(line);
        }

        private void Mouse(EventType type, string[] a)
        {
            var point = new Vector2(Number(a[1]), Number(a[2]));
            // An explicit fourth argument wins. Otherwise a drag uses the held button and
            // everything else uses button 0. E.g. after "move 10 10", "down 30 10" sends button 0
            // with delta (20, 0).
            int button = a.Length > 3 ? int.Parse(a[3]) : type == EventType.MouseDrag ? _heldButton : 0;
            UnityEngine.Event.Queue(type, point, button, point - _mouse);
            _mouse = point;
            if (type == EventType.MouseDown)
                _heldButton = button;
            else if (type == EventType.MouseUp)
                _heldButton = -1;
        }

        /// <summary>A uGUI click: it reaches the button only through an enabled EventSystem and raycaster.</summary>
        private static string Press(string name)
        {
            // Matches the GameObject's name and takes the first hit. In Unity, FindObjectsOfType
            // skips inactive objects, so a hidden menu's buttons report "no such button shown".
            Button button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.name == name);
            if (button == null)
                return $"press {name}: no such button shown\n";
            var raycaster = button.GetComponentInParent<GraphicRaycaster>();
            if (EventSystem.current == null || raycaster == null || !raycaster.isActiveAndEnabled || !button.interactable)
                return $"press {name}: the click did not reach it\n";
            // Once every check has passed, onClick is invoked directly; no pointer position or
            // raycast is involved.
            button.onClick.Invoke();
            return $"pressed {name}\n";
        }

        private static string DescribeBody(Body body)
        {
            if (body == null)
                return "no such body\n";
            var sb = new StringBuilder();
            // Passing true includes renderers on inactive children, one line each as "name:
            // sprite".
            foreach (SpriteRenderer r in body.GetComponentsInChildren<SpriteRenderer>(true))
                sb.Append($"{r.name}: {DescribeSprite(r.sprite)}\n");
            foreach (FacialExpression face in body.GetComponentsInChildren<FacialExpression>(true))
            {
                var fields = new List<(string, Sprite)>
                {
                    ("defaultHead", face.defaultHead), ("defaultHeadMouth", face.defaultHeadMouth),
                    ("defaultHeadMouthHalf", face.defaultHeadMouthHalf), ("eyesGone", face.eyesGone),
                    ("eyesGoneHealed", face.eyesGoneHealed)
                };
                fields.AddRange(face.disfiguredHead.Select((s, i) => ($"disfiguredHead[{i}]", s)));
                fields.AddRange(face.disfiguredHeadHeal.Select((s, i) => ($"disfiguredHeadHeal[{i}]", s)));
                // Every eye yields two lines, front and then back, indexed as in the list.
                fields.AddRange(face.eyeList.SelectMany((e, i) => new[] { ($"eyeList[{i}].front", e.front), ($"eyeList[{i}].back", e.back) }));
                foreach (var (field, sprite) in fields)
                    sb.Append($"face.{field}: {DescribeSprite(sprite)}\n");
            }
            return sb.ToString();
        }

        private static string DescribeSprite(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null)
                return "none";
            Texture2D tex = sprite.texture;
            // The centre pixel stands for the whole texture. For the 4x4 game sprites it reads
            // pixel (2, 2).
            Color32 centre = tex.GetPixel(tex.width / 2, tex.height / 2);
            return $"{sprite.name} {tex.width}x{tex.height} {centre}";
        }

        private static string DescribeState()
        {
            // timeScale prints with up to four decimals. paused is read from the static field, not
            // from the menu's instance.
            var sb = new StringBuilder($"timeScale={Time.timeScale:0.####} paused={PauseHandler.paused}\n");
            PlayerCamera cam = PlayerCamera.main;
            if (cam != null)
                sb.Append($"handlers input={cam.handleInputCalls} attacks={cam.handleAttacksCalls} " +
                          $"mouseOver={cam.handleMouseOverCalls} dragging={cam.handleDraggingCalls}\n");
            // FindObjectsOfTypeAll also finds inactive objects, so disabled EventSystems are
            // listed too. The raycaster line checks only the component's enabled flag, not its
            // GameObject.
            foreach (EventSystem es in Resources.FindObjectsOfTypeAll<EventSystem>())
                sb.Append($"EventSystem {es.name}: {(es.isActiveAndEnabled ? "enabled" : "disabled")}\n");
            foreach (GraphicRaycaster g in Resources.FindObjectsOfTypeAll<GraphicRaycaster>())
                sb.Append($"GraphicRaycaster {g.name}: {(g.enabled ? "enabled" : "disabled")}\n");
            return sb.ToString();
        }
    }
}
