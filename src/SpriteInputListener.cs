/*
 * Switches the active sprite set from the keyboard while no mod window is open. Custom bindings
 * from the hotkey store are checked first, and the first pressed bound key ends the frame's
 * handling. Otherwise, numpad keys 1 to 9 select ids st1 to st9, but only for ids without a custom
 * binding. After a successful switch, the new current character is reported through the callback
 * supplied to Init.
 */
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer;

internal sealed class SpriteInputListener : MonoBehaviour
{
    private SpriteService _sprites;
    private SpriteHotkeyStore _hotkeys;
    private System.Action<string> _onSwitched;

    internal void Init(SpriteService sprites, SpriteHotkeyStore hotkeys, System.Action<string> onSwitched)
    {
        _sprites = sprites;
        _hotkeys = hotkeys;
        _onSwitched = onSwitched;
    }

    private void Update()
    {
        if (ModUiState.IsModUiOpen)
            return;
        if (_sprites == null)
            return;
        // Returns on the first pressed binding even if the switch fails, so one key press never
        // triggers two switches.
        foreach (var kv in _hotkeys.AllBindings)
        {
            if (kv.Value != KeyCode.None && Input.GetKeyDown(kv.Value))
            {
                if (_sprites.TrySwitchCharacter(kv.Key, false))
                    _onSwitched?.Invoke(_sprites.CurrentCharacter);
                return;
            }
        }

        for (var i = 1; i <= 9; i++)
        {
            var id = "st" + i;
            // An id with its own binding gives up its default numpad key, so that key cannot
            // switch to it.
            if (_hotkeys.TryGetKey(id, out _))
                continue;
            // Keypad1 to Keypad9 follow Keypad0 in the KeyCode enum, so i = 3 gives Keypad3.
            var key = KeyCode.Keypad0 + i;
            if (!Input.GetKeyDown(key))
                continue;
            // Only the first pressed numpad key is handled, and the callback fires only when the
            // switch succeeds.
            if (!_sprites.TrySwitchByNumpad(i))
                break;
            _onSwitched?.Invoke(_sprites.CurrentCharacter);
            break;
        }
    }
}
