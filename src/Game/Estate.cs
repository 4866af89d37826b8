using Il2Cpp;
using Il2CppHutongGames.PlayMaker;
using UnityEngine;
using FsmUtil = BluePrinceNotes.Util.FsmUtil;

namespace BluePrinceNotes.Game;

/// <summary>
/// Reads the Global Manager's SYNKA PROJECT object and can cancel its keypad hold.
/// </summary>
internal static class Estate
{
    private const string GlobalManager = "Global Manager";
    private const string SynkaVar = "SYNKA PROJECT";

    private const string HoldState = "hold keypad enter";
    /// <summary>
    /// Sent as an event name to leave the hold state.
    /// </summary>
    private const string HoldCancel = "0";

    private static PlayMakerFSM _gm;
    private static GameObject _synka;
    private static float _nextSearch;

    public static void Reset()
    {
        _gm = null;
        _synka = null;
        _nextSearch = 0f;
    }

    private static PlayMakerFSM Gm
    {
        get
        {
            if (_gm != null) return _gm;
            // A failed lookup is retried at most once a second, not every frame.
            if (Time.unscaledTime < _nextSearch) return null;
            _nextSearch = Time.unscaledTime + 1f;
            return _gm = FsmUtil.Find(GlobalManager, "FSM");
        }
    }

    /// <summary>
    /// Whether the SYNKA PROJECT object is active in the hierarchy.
    /// </summary>
    public static bool DayRunning()
    {
        // The cached object is kept until Reset; a missing one is looked up again on every call.
        if (_synka == null)
        {
            FsmVariables vars = Gm?.FsmVariables;
            // Contains is checked first so a missing variable yields null instead of a lookup on
            // an absent name.
            _synka = (vars != null && vars.Contains(SynkaVar)) ? vars.FindFsmGameObject(SynkaVar)?.Value : null;
            if (_synka == null) return false;
        }
        return _synka.activeInHierarchy;
    }

    /// <summary>
    /// Cancels the Global Manager's keypad hold when it is waiting in it.
    /// </summary>
    public static void CancelKeypadHold()
    {
        PlayMakerFSM gm = Gm;
        // The event is sent only while the FSM is in the hold state, so other states never receive
        // it.
        if (gm != null && gm.ActiveStateName == HoldState) gm.SendEvent(HoldCancel);
    }
}
