/*
 * Finds the player's controller FSM under a fixed path, searching at most once a second of
 * unscaled time, and caches it together with its "currently frozen" bool. The state-name sets sort
 * the active state into free, quick-frozen and unfreezing. IsFree combines the state, the frozen
 * flag and the main camera. Reset drops the cache so the next read searches again.
 */
using System.Collections.Generic;
using Il2Cpp;
using Il2CppHutongGames.PlayMaker;
using UnityEngine;
using FsmUtil = BluePrinceNotes.Util.FsmUtil;

namespace BluePrinceNotes.Game;

/// <summary>
/// The player's controller FSM and the states it is read by.
/// </summary>
internal static class Player
{
    private const string Path = "__SYSTEM/FPS Home/FPSController - Prince";
    private const string CameraName = "FirstPersonCharacter";
    private const string FrozenVar = "currently frozen";

    // States in which the body walks.
    private static readonly HashSet<string> FreeStates = new()
    {
        "State 1", "State 7", "State 14", "State 17",
        "Unfreeze FULL",
    };

    private static readonly HashSet<string> QuickFrozenStates = new() { "QUICK FROZEN", "State 6" };

    private static readonly HashSet<string> UnfreezingStates = new() { "State 8", "UNFROZEN", "State 11", "UNFROZEN 2" };

    private static PlayMakerFSM _fsm;
    private static FsmBool _frozen;
    private static float _nextSearch;

    public static void Reset()
    {
        _fsm = null;
        _frozen = null;
        _nextSearch = 0f;
    }

    public static PlayMakerFSM Fsm
    {
        get
        {
            if (_fsm != null) return _fsm;
            // Dropped whenever the cached FSM is gone, so Frozen cannot read the flag of an FSM
            // that no longer exists.
            _frozen = null;
            if (Time.unscaledTime < _nextSearch) return null;
            _nextSearch = Time.unscaledTime + 1f;
            _fsm = FsmUtil.Find(Path, "FSM");
            if (_fsm != null)
            {
                FsmVariables vars = _fsm.FsmVariables;
                _frozen = (vars != null && vars.Contains(FrozenVar)) ? vars.FindFsmBool(FrozenVar) : null;
            }
            return _fsm;
        }
    }

    public static string State => Fsm?.ActiveStateName;
    /// <summary>
    /// Null when there is no FSM or no such variable.
    /// </summary>
    public static bool? Frozen => (Fsm != null && _frozen != null) ? _frozen.Value : null;

    public static bool IsQuickFrozen(string state) => state != null && QuickFrozenStates.Contains(state);
    public static bool IsFreeState(string state) => state != null && FreeStates.Contains(state);
    public static bool IsUnfreezing(string state) => state != null && UnfreezingStates.Contains(state);

    /// <summary>
    /// True when the controller is in a free state, its "currently frozen" flag is
    /// false, and the main camera is the player's.
    /// </summary>
    public static bool IsFree()
    {
        // `Frozen != false` makes an unknown (null) flag count as not free.
        if (!IsFreeState(State) || Frozen != false) return false;
        Camera cam = Camera.main;
        return cam != null && cam.gameObject.name == CameraName;
    }

    public static bool Send(string ev)
    {
        PlayMakerFSM fsm = Fsm;
        // False while no FSM has been found, including the second between searches.
        if (fsm == null) return false;
        fsm.SendEvent(ev);
        return true;
    }
}
