using System;
using MelonLoader;
using UnityEngine;
using Il2CppBluePrince.UI;
using BluePrinceNotes.Game;
using BluePrinceNotes.UI;
using BluePrinceNotes.Util;
namespace BluePrinceNotes.Features;

/// <summary>
/// The notepad. Press <see cref="_key"/> during a day and you get a panel to write in.
///
/// It freezes the player with the game's own `QuickFreeze` FSM event, and sends
/// `QuickUnfreeze` when it closes. It only opens while a day is running, no game menu is up
/// and the player has been free for a moment.
///
/// The page is drawn by <see cref="NotepadView"/>; the notebook on top of it
/// (<see cref="Notebook"/>) takes the typing.
///
/// While the notepad is open the game may unfreeze or take over the player. The watchdog
/// freezes him again a limited number of times, and closes the notepad otherwise.
/// </summary>
public class NotepadFeature : Feature
{
    private const float FreeBeforeOpen = 1.1f;
    private const float MinUnfreezeDelay = 0.15f;
    private const float MaxUnfreezeDelay = 1f;
    private const int MaxRefreezes = 5;
    private const float RefreezeWindow = 3f;

    private MelonPreferences_Entry<string> _keyPref, _emergencyPref, _fontPref;
    private MelonPreferences_Entry<float> _fontScale;
    private MelonPreferences_Entry<bool> _log, _ime;

    /// Opens and closes the notepad.
    private Hotkey _key;
    /// Closes the notepad and unfreezes the player, whatever state things are in.
    private Hotkey _emergency;

    /// The phase the notepad and the player can be in.
    private enum Phase { Closed, Open, Closing }

    /// Where the notepad is.
    private static Phase _phase = Phase.Closed;

    /// Turns on debug logging, like the Notepad_Log preference.
    internal static bool Verbose;

    /// Was the player free to open the notepad, and since when (the game's unscaled clock).
    private float _freeSince = -1f;

    /// When we last sent QuickUnfreeze ourselves, to tell it from a game one.
    private float _ownUnfreezeAt = -1f;

    /// True while we have the player frozen because of the notepad, so closing
    /// unfreezes him.
    private bool _ownFreeze;

    /// True while the player was not refrozen since the notepad opened, so the free-time
    /// timer can be kept when it closes.
    private bool _clean;

    /// At what frame it opened, so the key that opened it doesn't shut it again on that frame.
    private int _openedFrame;

    /// The notepad's whole drawing (backdrop, texture, page, text).
    private readonly NotepadView _view = new();

    /// The notebook on top of it.
    private readonly Notebook _book = new();

    /// The little window that says why opening failed (not in a day, a menu is up, ...).
    private readonly Toast _toast = new();

    /// When the closing began, to wait a little before unfreezing.
    private float _closeRequestedAt;

    /// Frames with no key down while closing, so the keystroke that closed the notepad isn't
    /// still counted as a held key when it unfreezes.
    private int _releasedFrames;

    /// Times the player has been refrozen while the notepad was open, so it gives up
    /// instead of fighting the game forever.
    private int _refreezes;

    /// Start of the window those attempts are counted in; it resets once things calm down.
    private float _refreezeWindowStart;

    /// True once reading the game's UIScreen statics has failed, so that it is not retried
    /// (and not logged) every frame.
    private bool _menuCheckBroken;

    protected override void CreatePrefs()
    {
        _keyPref = Core.Prefs.CreateEntry("Notepad_Key", "F2", "Notepad: hotkey",
            "Opens and closes the notepad (e.g. F2, F3, Ctrl+F3)");
        _emergencyPref = Core.Prefs.CreateEntry("Notepad_EmergencyKey", "Ctrl+F2", "Notepad: emergency key",
            "Closes the notepad and unfreezes the player, whatever the game is doing");
        _fontPref = Core.Prefs.CreateEntry("Notepad_Font", "HandCAVE SDF - GENERIC", "Notepad: font",
            "Name of a game font (TMP font asset)");
        _fontScale = Core.Prefs.CreateEntry("Notepad_FontScale", 0.03f, "Notepad: font size",
            "Text size, as a fraction of the screen height");
        _ime = Core.Prefs.CreateEntry("Notepad_InputMethod", true, "Notepad: input method",
            "Turns the input method on while typing. Needed for accents typed with dead keys (ibus under Proton) and for IME languages");
        _log = Core.Prefs.CreateEntry("Notepad_Log", false, "Notepad: log", "Debug: log what the notepad does");

        ParseKeys();
        // Both keys are parsed again when either preference changes, so a bad value falls back to
        // its default at once.
        _keyPref.OnEntryValueChanged.Subscribe((_, _) => ParseKeys());
        _emergencyPref.OnEntryValueChanged.Subscribe((_, _) => ParseKeys());
    }

    private void ParseKeys()
    {
        _key = Hotkey.Parse(_keyPref.Value, new Hotkey(KeyCode.F2), Name);
        // The fallback is F2 with the second flag set, which is the default Ctrl+F2 if that flag
        // is Ctrl.
        _emergency = Hotkey.Parse(_emergencyPref.Value, new Hotkey(KeyCode.F2, false, true), Name);
    }

    public override string Name => "Notepad";

    protected override string Description => "In-game notepad, opened with a hotkey during a day";

    /// <summary>True while the notepad is on the screen.</summary>
    internal static bool IsOpen => _phase == Phase.Open;

    /// <summary>True if the notepad is open or still closing, so other features leave the player and menus alone.</summary>
    internal static bool Active => _phase != Phase.Closed;

    public override void OnSceneLoaded(string sceneName)
    {
        // Nothing is unfrozen here. The state is only dropped, and the page is saved.
        if (_phase != Phase.Closed)
        {
            // The page is saved and the state forgotten, so the player is not left frozen.
            Debug($"scene '{sceneName}' loaded while active; forgetting the freeze");
        }
        // Saving errors are logged and swallowed, so the rest of the reset still runs.
        try { _book.Closed(); }
        catch (Exception ex) { Core.Log.Warning($"[{Name}] saving notes on scene load: {ex.Message}"); }
        _phase = Phase.Closed;
        _ownFreeze = false;
        _freeSince = -1f;
        CodeGuard.Forget();
        InputMethodRestore();
        GamePointer.Restore();
        _toast.Destroy();
        Player.Reset();
        Estate.Reset();
        _view.Destroy();
    }

    protected override void OnTurnedOff()
    {
        if (_phase == Phase.Closed) return;
        Debug("turned off while active");
        FinishClose();
    }

    public override void OnQuit() => _book.Closed();

    public override void OnUpdate()
    {
        _book.Tick();
        _toast.Tick();
        var focused = Application.isFocused;
        // Only the edges are passed on, once when focus is lost and once when it comes back.
        if (_wasFocused && !focused) _book.FocusLost();
        if (!_wasFocused && focused) _book.FocusGained();
        _wasFocused = focused;
        try { Step(); }
        catch { FailSafe(); throw; }
    }

    private bool _wasFocused = true;

    public override void OnLateUpdate()
    {
        // Runs after the game's own update for the frame, as well as before it in WhileOpen and
        // WhileClosing.
        if (_phase != Phase.Closed) CodeGuard.Tick(afterGame: true);
    }

    /// <summary>Opens, closes and unfreezes, according to the keys and the phase.</summary>
    private void Step()
    {
        // Checked before the phase switch, so it works in every phase, including Closing.
        if (_emergency.Down())
        {
            Emergency();
            return;
        }

        switch (_phase)
        {
            case Phase.Closed:
                TrackFree();
                if (_key.Down()) TryOpen();
                break;
            case Phase.Open:
                WhileOpen();
                break;
            case Phase.Closing:
                WhileClosing();
                break;
        }
    }

    private void TrackFree()
    {
        if (Estate.DayRunning() && Player.IsFree() && !MenuOpen())
        {
            if (_freeSince < 0f) _freeSince = Time.unscaledTime;
        }
        else if (!(_freeSince >= 0f && Time.unscaledTime - _ownUnfreezeAt < 0.5f && Player.IsUnfreezing(Player.State)))
        {
            _freeSince = -1f;
        }
    }

    /// <summary>Why the notepad can't open right now, or null when it can.</summary>
    private string CantOpenReason(out string message)
    {
        message = "Notes can't open right now";
        // Returns two texts: the detail for the log, and a short message for the player. The
        // generic message is used for the two cases that leave it as is.
        if (!Estate.DayRunning()) { message = "Notes only open during a day"; return "no day is running"; }
        if (MenuOpen()) { message = "Close the menu to open your notes"; return "a game menu is open"; }
        if (!Player.IsFree()) return $"the player is busy (state '{Player.State}')";
        // The player must have been free for 1.1 s without a break, as FreeBeforeOpen says, so a
        // key pressed just as a cutscene or a freeze ends is refused.
        if (_freeSince < 0f || Time.unscaledTime - _freeSince < FreeBeforeOpen) return "the player only just got free";
        message = null;
        return null;
    }

    /// <summary>Freezes the player and shows the notepad.</summary>
    private void TryOpen()
    {
        var reason = CantOpenReason(out var message);
        if (reason != null)
        {
            // Silently ignoring the key is what looks like "the hotkey swallows input",
            // so it gets logged at least.
            Core.Log.Msg($"[{Name}] can't open now: {reason}");
            _toast.Show(message, _fontPref.Value);
            return;
        }
        _toast.Hide();

        // Nothing changes when the freeze event can't be sent, so the notepad stays closed and the
        // player free.
        if (!Player.Send("QuickFreeze")) return;
        // Set before the phase changes, so FailSafe and FinishClose know the freeze is ours to
        // undo.
        _ownFreeze = true;
        _phase = Phase.Open;
        // The opening key still reads as down on this frame, so WhileOpen ignores keys until the
        // frame count moves on.
        _openedFrame = Time.frameCount;
        _refreezes = 0;
        _clean = true;
        CodeGuard.Engage();
        InputMethodOn();
        // The game's pointer is hidden while the notepad is open.
        if (GamePointer.Texture != null) GamePointer.Hide();
        _view.ResetPointer();
        _book.Opened();
        Debug($"opened, player FSM in '{Player.State}', frozen={Player.Frozen}; code guard: {CodeGuard.Summary}");
        Render();
    }

    /// <summary>The open notepad: keeps the player frozen, takes input, and closes on a key.</summary>
    private void WhileOpen()
    {
        CodeGuard.Tick(afterGame: false);
        Estate.CancelKeypadHold();
        if (GamePointer.Texture != null) GamePointer.Hide();
        if (!Watchdog()) return;

        if (Time.frameCount != _openedFrame)
        {
            // Not on the frame it opened, so the key that opened it doesn't close it again.
            // Closing hides the page, so nothing is drawn after it.
            if (_key.Down() || _book.HandleInput(_view)) { BeginClose(); return; }
        }
        Render();
    }

    /// <summary>
    /// Keeps the freeze while it can be kept, and closes the notepad when it can't.
    /// </summary>
    /// <returns>
    /// False when the notepad was closed and there is nothing left to draw.
    /// </returns>
    private bool Watchdog()
    {
        if (Player.Fsm == null) return Drop("the player is gone");
        if (MenuOpen()) return Drop("a game menu opened");

        var state = Player.State;
        // Still quick-frozen: nothing to do. Unfrozen or back to a free state: freeze
        // again, a limited number of times. Anything else means the game took over.
        if (Player.IsQuickFrozen(state) && Player.Frozen == true) return true;
        // Every refreeze makes the close reset the free-time timer, even when the refreeze works.
        if (Player.Frozen == false || Player.IsFreeState(state) || Player.IsUnfreezing(state))
        {
            // The count restarts when more than 3 s have passed since the window began. So at most
            // five refreezes fit in one 3 s window, and the sixth closes the notepad.
            if (Time.unscaledTime - _refreezeWindowStart > RefreezeWindow)
            {
                _refreezeWindowStart = Time.unscaledTime;
                _refreezes = 0;
            }
            _clean = false;
            if (++_refreezes > MaxRefreezes) return Drop("the player keeps being unfrozen");

            Core.Log.Warning($"[{Name}] the player was unfrozen while the notepad is open (state '{state}'); freezing again");
            Player.Send("QuickFreeze");
            return true;
        }
        return Drop($"the game took over the player (state '{state}')");
    }

    /// <summary>Builds the view and draws the page in it.</summary>
    private void Render()
    {
        // Draws nothing when the view can't be built this frame.
        if (!_view.Begin(_fontPref.Value, _fontScale.Value)) return;
        _book.Render(_view, _keyPref.Value);
        _view.UpdatePointer();
    }

    /// <summary>Hides the notepad and waits a little before unfreezing, so nothing else can open on the same key.</summary>
    private void BeginClose()
    {
        _view.Hide();
        _phase = Phase.Closing;
        // Timed on the unscaled clock, so the delay still runs if the game has changed the time
        // scale.
        _closeRequestedAt = Time.unscaledTime;
        _releasedFrames = 0;
        Debug("closing");
    }

    private void WhileClosing()
    {
        CodeGuard.Tick(afterGame: false);
        Estate.CancelKeypadHold();

        // Unfreezes once the keys and mouse buttons have been released for two frames and a
        // short delay has passed, or after at most a second.
        bool held = Input.GetKey(KeyCode.Escape) || _key.Held()
                 || Input.GetMouseButton(0) || Input.GetMouseButton(1);
        _releasedFrames = held ? 0 : _releasedFrames + 1;
        var elapsed = Time.unscaledTime - _closeRequestedAt;
        // Stays in Closing until a second has passed, or until 0.15 s have passed and nothing has
        // been held for two frames in a row. For example, a key let go at 0.05 s has two clear
        // frames well before 0.15 s, so the unfreeze waits for 0.15 s; a mouse button held the
        // whole time forces the unfreeze at 1 s.
        if (elapsed < MaxUnfreezeDelay && (_releasedFrames < 2 || elapsed < MinUnfreezeDelay)) return;

        FinishClose();
    }

    /// <summary>
    /// Unfreezes the player if the notepad was the one that froze him, and restores the menu.
    /// </summary>
    private void FinishClose()
    {
        _view.Hide();
        var state = Player.State;
        var unfrozen = false;
        // Unfreezes only a freeze this notepad made, and only while the player is still
        // quick-frozen with no menu up. A freeze the game made itself, or one a menu relies on, is
        // left alone.
        if (_ownFreeze && Player.IsQuickFrozen(state) && Player.Frozen == true && !MenuOpen())
        {
            unfrozen = Player.Send("QuickUnfreeze");
            // Recorded even when the send fails, so TrackFree can still tell this unfreeze from
            // one the game makes.
            _ownUnfreezeAt = Time.unscaledTime;
            Debug($"closed, unfroze (player FSM now '{Player.State}')");
        }
        else
        {
            Debug($"closed without unfreezing (state '{state}', owned={_ownFreeze})");
        }

        // The free-time timer survives only a close that unfroze the player and that needed no
        // refreeze while open; any other close makes the player wait the full free period again.
        Reset(keepFreeTime: unfrozen && _clean);
    }

    /// <summary>Closes the notepad the fast way, used when something else takes over.</summary>
    private bool Drop(string reason)
    {
        _view.Hide();
        Core.Log.Warning($"[{Name}] closed: {reason}");
        Reset();
        return false;
    }

    /// <summary>The key that always gets out: hides it, and unfreezes the player no matter what.</summary>
    private void Emergency()
    {
        _view.Hide();
        var state = Player.State;
        // Sent whatever the phase or state, even when the notepad is closed. This is the one way
        // out that skips every check.
        var sent = Player.Send("QuickUnfreeze");
        Core.Log.Msg(sent
            ? $"[{Name}] emergency key: notepad closed, sent QuickUnfreeze (player FSM was in '{state}')"
            : $"[{Name}] emergency key: notepad closed (no player FSM)");
        Reset();
    }

    /// <summary>Hides the notepad and lets the player go, whatever happened.</summary>
    private void FailSafe()
    {
        try { _view.Hide(); } catch { }
        // Each step has its own guard, so a failure in one doesn't stop the others from running.
        try { if (_ownFreeze && Player.IsQuickFrozen(Player.State)) Player.Send("QuickUnfreeze"); } catch { }
        try { Reset(); } catch { }
    }

    /// <summary>Back to the start, so the notepad can open again and the free-time timer restarts.</summary>
    private void Reset(bool keepFreeTime = false)
    {
        // A failed save must not stop the phase from going back to Closed, or the notepad would
        // stay stuck.
        try { _book.Closed(); }
        catch (Exception ex) { Core.Log.Warning($"[{Name}] saving notes: {ex.Message}"); }
        InputMethodRestore();
        GamePointer.Restore();
        CodeGuard.Release();
        _phase = Phase.Closed;
        _ownFreeze = false;
        if (!keepFreeTime) _freeSince = -1f;
    }

    private IMECompositionMode _imeBefore;
    private bool _imeChanged;

    /// <summary>
    /// Switches the input method on while the notepad is open (see
    /// `Notepad_InputMethod`), and remembers what was there before.
    /// </summary>
    private void InputMethodOn()
    {
        // Doesn't save the mode twice, so a second call can't overwrite the mode saved the first
        // time with On.
        if (!_ime.Value || _imeChanged) return;

        _imeBefore = Input.imeCompositionMode;
        Input.imeCompositionMode = IMECompositionMode.On;
        _imeChanged = true;
        Debug($"input method on (was {_imeBefore}, selected={Input.imeIsSelected})");
    }

    private void InputMethodRestore()
    {
        if (!_imeChanged) return;

        // Cleared before the restore, so calling this again does nothing.
        _imeChanged = false;
        Input.imeCompositionMode = _imeBefore;
    }

    /// <summary>
    /// True while a game menu (anything built on `UIScreen`) is open, so the notepad doesn't
    /// freeze the player while one is up.
    /// </summary>
    private bool MenuOpen()
    {
        // After one failure, menus always count as closed, so the notepad opens and stays open
        // without menu detection.
        if (_menuCheckBroken) return false;
        try
        {
            // A static read of UIScreen.
            return UIScreen.AnyOpened;
        }
        catch (Exception ex)
        {
            _menuCheckBroken = true;
            Core.Log.Warning($"[{Name}] menu detection failed, disabling it: {ex.Message}");
            return false;
        }
    }

    private void Debug(string msg)
    {
        if (_log.Value || Verbose) Core.Log.Msg($"[{Name}] {msg}");
    }
}
