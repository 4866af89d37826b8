using UnityEngine;

namespace BluePrinceNotes.Util;

/// <summary>A configurable keyboard shortcut, for example <c>F9</c> or <c>Ctrl+Shift+B</c>.</summary>
internal readonly struct Hotkey
{
    private readonly KeyCode _key;
    private readonly bool _shift, _ctrl, _alt;

    public Hotkey(KeyCode key, bool shift = false, bool ctrl = false, bool alt = false)
    {
        _key = key;
        _shift = shift;
        _ctrl = ctrl;
        _alt = alt;
    }

    /// <summary>The base key, without the modifiers.</summary>
    public KeyCode Key => _key;

    /// <summary>
    /// Tokens may come in any order and case, e.g. " ctrl + F9 " gives F9 with Ctrl. When several
    /// tokens are not modifiers, the last one decides the key.
    /// </summary>
    public static Hotkey Parse(string? text, Hotkey fallback, string feature)
    {
        bool shift = false, ctrl = false, alt = false;
        KeyCode key = KeyCode.None;

        foreach (string part in (text ?? "").Split('+', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "shift": shift = true; break;
                case "ctrl" or "control": ctrl = true; break;
                case "alt": alt = true; break;
                default:
                    // An unknown token leaves the key as None, so "Ctrl+Foo" falls back rather
                    // than binding Ctrl alone. So does a number, which names no key but a raw value.
                    if (int.TryParse(part, out _) || !System.Enum.TryParse(part, ignoreCase: true, out key)) key = KeyCode.None;
                    break;
            }
        }

        // Empty, null or modifier-only text also gets here, so there is always a usable key.
        if (key == KeyCode.None)
        {
            Core.Log.Warning($"[{feature}] can't parse hotkey '{text}', using the default");
            return fallback;
        }
        return new Hotkey(key, shift, ctrl, alt);
    }

    /// <summary>True on the frame the key (with its modifiers) went down.</summary>
    public bool Down()
    {
        // Modifiers are only required, not excluded: F9 bound alone also fires on Shift+F9.
        if (_key == KeyCode.None || !Input.GetKeyDown(_key)) return false;
        if (_shift && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)) return false;
        if (_ctrl && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)) return false;
        if (_alt && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt)) return false;
        return true;
    }

    /// <summary>True while the base key is being held. The modifiers are not checked.</summary>
    public bool Held() => _key != KeyCode.None && Input.GetKey(_key);
}
