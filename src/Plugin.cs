using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("KrokoshaCasualtiesMP", BepInDependency.DependencyFlags.SoftDependency)]
[DefaultExecutionOrder(500)]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string PluginGuid = "com.ixralix.playercustomizer";
    internal const string PluginName = "Player Customizer";
    internal const string PluginVersion = "1.9.0";

    internal static ManualLogSource Log { get; private set; }

    private Harmony _harmony;
    private SpriteService _sprites;
    private CharacterMenuWindow _window;
    private PngEditorWindow _pngEditor;
    private InGameOverlay _overlay;
    private SpriteHotkeyStore _hotkeys;
    private ConfigEntry<string> _lastCharacter;

    private bool _mpInitDone;
    private bool _mpGaveUp;
    private float _mpRetryUntil;

    /// <summary>
    /// Entry point of the plugin. Awake builds the sprite service, restores the last chosen
    /// character from config, creates the windows, hotkey listener, pause-button injector, input
    /// guards and Harmony patches, then tries to start multiplayer skin sync. For up to 120
    /// seconds, Update keeps retrying that sync until the multiplayer side is found. Each frame
    /// Update publishes which mod windows are open, routes Escape and F4, and gives the PNG editor
    /// priority over the character menu. OnGUI follows the same priority to draw exactly one of PNG
    /// editor, menu or overlay.
    /// </summary>
    private void Awake()
    {
        Log = Logger;

        // Hidden and kept across scene loads, so Update and OnGUI keep running for the whole
        // session.
        gameObject.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(gameObject);

        _lastCharacter = Config.Bind(
            "General",
            "LastCharacter",
            "st1",
            "Последний выбранный набор спрайтов (st1–st9).");

        _sprites = new SpriteService(Logger);
        _sprites.Initialize();

        var saved = _lastCharacter.Value;
        // If no saved character exists or switching to it fails, config is overwritten with
        // whatever character the service ended up on, if any.
        if (string.IsNullOrEmpty(saved) || !_sprites.TrySwitchCharacter(saved, true))
        {
            if (!string.IsNullOrEmpty(_sprites.CurrentCharacter))
                _lastCharacter.Value = _sprites.CurrentCharacter;
        }

        _hotkeys = new SpriteHotkeyStore(Logger);
        // Both the hotkey listener and the menu persist the chosen character id through these
        // callbacks, so a switch from either one is remembered at the next launch.
        gameObject.AddComponent<SpriteInputListener>().Init(_sprites, _hotkeys, id =>
        {
            _lastCharacter.Value = id;
        });

        var creator = new SpriteSetCreator(Logger);
        var deleter = new SpriteSetDeleter(Logger);
        _pngEditor = new PngEditorWindow();
        _pngEditor.Init(_sprites);
        _window = new CharacterMenuWindow(
            _sprites, creator, deleter, _hotkeys, _pngEditor, id =>
            {
                _lastCharacter.Value = id;
            });

        _overlay = new InGameOverlay();
        // The same Toggle action drives the injected pause button, the overlay in OnGUI and F4, so
        // all three open or close one window.
        PauseMenuButtonInjector.Setup(() => _window.Toggle());
        gameObject.AddComponent<PauseMenuInputGuard>();
        gameObject.AddComponent<ImGuiInputSwallower>();
        // The swallower receives the rectangles of whichever mod window is currently drawn.
        ImGuiInputSwallower.GetProtectedScreenRects = GetProtectedScreenRects;
        PauseMenuInputGuard.EnsureEventSystemHealthy();

        _harmony = new Harmony(PluginGuid);
        try
        {
            _harmony.PatchAll(typeof(Plugin).Assembly);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Harmony PatchAll failed: {ex}");
        }

        // Worked example: if Awake runs at realtime 3 s, sync is retried every frame until 123 s
        // and then abandoned with a log message.
        _mpRetryUntil = Time.realtimeSinceStartup + 120f;
        TryInitMultiplayer();

        Logger.LogInfo($"{PluginName} v{PluginVersion} · ESC → sprite · F4 · NumPad 1-9");
    }

    private void TryInitMultiplayer()
    {
        if (_mpInitDone) return;
        // Initialization happens at most once; _mpInitDone is set before the call, so a throwing
        // Initialize is not retried.
        if (!MpSkinSync.IsAvailable()) return;
        _mpInitDone = true;
        MpSkinSync.Initialize(Logger, _harmony, _sprites);
    }

    private void Update()
    {
        if (!_mpInitDone && !_mpGaveUp)
        {
            TryInitMultiplayer();
            if (!_mpInitDone && Time.realtimeSinceStartup >= _mpRetryUntil)
            {
                _mpGaveUp = true;
                Logger.LogInfo("KrokoshaCasualtiesMP not detected — single-player skins only.");
            }
        }

        // Open flags are published every frame before any input handling, so the listener and
        // guards read this frame's window state or at worst the previous frame's.
        ModUiState.Sync(_window.Open, _pngEditor.IsOpen);
        GameplayFreeze.OnModUiOpenChanged();

        // While the PNG editor is open, it alone gets Escape, and F4 is ignored so the menu cannot
        // toggle underneath it.
        if (_pngEditor.IsOpen)
        {
            if (Input.GetKeyDown(KeyCode.Escape))
                _pngEditor.HandleEscape();
            return;
        }

        if (_window.Open)
        {
            // Read before HandleInput, which cancels the modal on this same Escape press.
            var modalWasOpen = _window.HasModalOpen;
            _window.HandleInput();
            if (Input.GetKeyDown(KeyCode.Escape) && !modalWasOpen)
                _window.Close();
        }
        // F4 is checked even when the menu is open, so it both opens and closes the window.
        if (Input.GetKeyDown(KeyCode.F4))
            _window.Toggle();
    }

    private void OnGUI()
    {
        if (_pngEditor.IsOpen)
        {
            _pngEditor.Draw();
            return;
        }

        if (_window.Open)
        {
            _window.Draw();
            return;
        }

        // The overlay is drawn only when neither window is open, and it receives the same toggle
        // action.
        _overlay.Draw(() => _window.Toggle());
    }

    /// <summary>
    /// Mirrors OnGUI's priority so the protected area always matches the window actually drawn, and
    /// the array is empty when none is.
    /// </summary>
    private Rect[] GetProtectedScreenRects()
    {
        if (_pngEditor.IsOpen)
            return new[] { _pngEditor.ScreenRect };
        if (_window.Open)
            return new[] { _window.ScreenRect };
        return Array.Empty<Rect>();
    }

    private void OnDestroy()
    {
        // Each cleanup has its own try so a failed unpatch still lets the sprite service be
        // disposed.
        try { _harmony?.UnpatchSelf(); }
        catch { }
        try { _sprites?.Dispose(); }
        catch { }
    }
}
