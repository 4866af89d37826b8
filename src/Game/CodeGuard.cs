/*
 * Keeps the code-entry indices of the scene's SteamHelper, StatsDisplay, UITradingPost and
 * UIEventManager behaviours at zero for as long as the guard is engaged. Engage gathers the
 * instances into static lists, switches off each enabled SteamHelper and zeroes every index. Tick
 * zeroes them again on each call. Release zeroes once more, turns back on only the helpers it
 * switched off, and empties the lists. Forget empties the lists without touching any object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BluePrinceNotes.Game;

/// <summary>
/// While engaged, keeps the `_resetCodeIndex` / `_debugCodeIndex` of the scene's code
/// behaviours at zero, with every enabled SteamHelper switched off until release.
/// </summary>
internal static class CodeGuard
{
    /// <summary>
    /// Holds only the helpers this guard switched off itself, so Release leaves alone any that were
    /// already disabled before Engage.
    /// </summary>
    private static readonly List<Il2CppSummertimeMadness.SteamHelper> Disabled = new();

    /// <summary>
    /// Filled by Collect and emptied by Release or Forget; entries may be destroyed objects by
    /// then, which Zero and Count skip through Unity's null check.
    /// </summary>
    private static readonly List<Il2CppSummertimeMadness.SteamHelper> Steam = new();
    private static readonly List<Il2Cpp.StatsDisplay>                 Stats = new();
    private static readonly List<Il2Cpp.UITradingPost>                Trading = new();
    private static readonly List<Il2Cpp.UIEventManager>               Events = new();

    public static string Summary { get; private set; } = "";

    public static bool Engaged { get; private set; }

    /// <summary>
    /// The highest index any guarded behaviour reached while zeroing with recording on.
    /// </summary>
    public static int MaxIndexSeen;

    public static void Engage()
    {
        // A second Engage is a no-op, so the first call's list of disabled helpers stays as it is.
        if (Engaged) return;
        Collect();

        foreach (Il2CppSummertimeMadness.SteamHelper sh in Steam)
        {
            if (sh == null || !sh.enabled) continue;
            sh.enabled = false;
            Disabled.Add(sh);
        }

        Engaged = true;
        // Indices built up before engaging are not recorded, so MaxIndexSeen only reflects values
        // reached after this reset.
        Zero(record: false);
        // Built after the helpers are switched off, so those helpers no longer count as active; a
        // result reads like "SteamHelper 2/0 active (disabled 1), StatsDisplay 1/1 active, ...".
        Summary = $"SteamHelper {Count(Steam)} (disabled {Disabled.Count}), StatsDisplay {Count(Stats)}, " +
                  $"UITradingPost {Count(Trading)}, UIEventManager {Count(Events)}";
    }

    private static string Count<T>(List<T> list) where T : Behaviour
    {
        int active = 0;
        foreach (T b in list)
            if (b != null && b.isActiveAndEnabled) active++;
        return $"{list.Count}/{active} active";
    }

    /// <summary>
    /// afterGame is passed on as the record flag, so only ticks made with it set can raise
    /// MaxIndexSeen.
    /// </summary>
    public static void Tick(bool afterGame = false)
    {
        if (Engaged) Zero(afterGame);
    }

    public static void Release()
    {
        if (!Engaged) return;
        // Zeroes once more before re-enabling, so the helpers come back with their indices at
        // zero.
        Zero(record: false);
        foreach (Il2CppSummertimeMadness.SteamHelper sh in Disabled)
            if (sh != null) sh.enabled = true;
        Disabled.Clear();
        ClearLists();
        Engaged = false;
    }

    /// <summary>
    /// Drops the guard's references without touching the objects.
    /// </summary>
    public static void Forget()
    {
        Disabled.Clear();
        ClearLists();
        Engaged = false;
    }

    private static void Collect()
    {
        ClearLists();
        // FindObjectsOfTypeAll also returns objects outside any loaded scene, such as prefabs;
        // InScene keeps only those whose scene is valid.
        foreach (Il2CppSummertimeMadness.SteamHelper o in Resources.FindObjectsOfTypeAll<Il2CppSummertimeMadness.SteamHelper>())
            if (InScene(o)) Steam.Add(o);
        foreach (Il2Cpp.StatsDisplay o in Resources.FindObjectsOfTypeAll<Il2Cpp.StatsDisplay>())
            if (InScene(o)) Stats.Add(o);
        foreach (Il2Cpp.UITradingPost o in Resources.FindObjectsOfTypeAll<Il2Cpp.UITradingPost>())
            if (InScene(o)) Trading.Add(o);
        foreach (Il2Cpp.UIEventManager o in Resources.FindObjectsOfTypeAll<Il2Cpp.UIEventManager>())
            if (InScene(o)) Events.Add(o);
    }

    private static bool InScene(Component c) => c != null && c.gameObject.scene.IsValid();

    private static void Zero(bool record)
    {
        foreach (Il2CppSummertimeMadness.SteamHelper o in Steam)
        {
            if (o == null) continue;
            Note(record, o._resetCodeIndex);
            o._resetCodeIndex = 0;
        }
        foreach (Il2Cpp.StatsDisplay o in Stats)
        {
            if (o == null) continue;
            Note(record, o._resetCodeIndex);
            o._resetCodeIndex = 0;
        }
        foreach (Il2Cpp.UITradingPost o in Trading)
        {
            if (o == null) continue;
            Note(record, o._debugCodeIndex);
            o._debugCodeIndex = 0;
        }
        foreach (Il2Cpp.UIEventManager o in Events)
        {
            if (o == null) continue;
            Note(record, o._debugCodeIndex);
            o._debugCodeIndex = 0;
        }
    }

    /// <summary>
    /// Only ever raises MaxIndexSeen; nothing in this class lowers it again.
    /// </summary>
    private static void Note(bool record, int index) { if (record && index > MaxIndexSeen) MaxIndexSeen = index; }

    private static void ClearLists() { Steam.Clear(); Stats.Clear(); Trading.Clear(); Events.Clear(); }
}
