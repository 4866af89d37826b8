using UnityEngine;

namespace BluePrinceNotes.Game;

/// <summary>
/// The game's own pointer, drawn by CustomCursorRenderer while `DrawCursor` is set.
/// </summary>
internal static class GamePointer
{
    private const string PointerTexture = "1-CURSOR";

    private static bool _hidden;
    private static bool _before;
    private static Texture2D _tex;
    private static float _nextSearch;

    /// <summary>
    /// Switches the game's pointer off, remembering its own setting to come back to.
    /// Idempotent; safe every frame.
    /// </summary>
    public static void Hide()
    {
        try
        {
            // The setting is saved only on the first hide, so later calls don't overwrite it with
            // the false set here.
            if (!_hidden)
            {
                _before = Il2Cpp.CustomCursorRenderer.DrawCursor;
                _hidden = true;
            }
            Il2Cpp.CustomCursorRenderer.DrawCursor = false;
        }
        catch (System.Exception e) { Core.Log.Warning("[Notepad] hiding the game pointer: " + e.Message); }
    }

    public static void Restore()
    {
        if (!_hidden) return;
        // Cleared before the write so a throwing setter can't leave a repeat Restore retrying.
        _hidden = false;
        try { Il2Cpp.CustomCursorRenderer.DrawCursor = _before; }
        catch (System.Exception e) { Core.Log.Warning("[Notepad] restoring the game pointer: " + e.Message); }
    }

    /// <summary>
    /// The game's `1-CURSOR` texture. Null until found; searched at most every 5 seconds.
    /// </summary>
    public static Texture2D Texture
    {
        get
        {
            if (_tex != null) return _tex;
            if (Time.unscaledTime < _nextSearch) return null;
            // The full texture scan runs at most once every 5 seconds while the texture is not
            // found.
            _nextSearch = Time.unscaledTime + 5f;
            foreach (Texture2D t in Resources.FindObjectsOfTypeAll<Texture2D>())
                if (t != null && t.name == PointerTexture)
                    return _tex = t;
            return null;
        }
    }
}
