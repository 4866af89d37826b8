/*
 * Builds a NoteContext from the game's state in three independent steps: the day, the HUD area
 * with its room and rank, and the save slot, seed and clock. Each step runs inside Try, so a
 * failure only logs a warning and leaves the fields of the steps that failed at their defaults.
 * Variables come from the Global Manager FSM first and the Global Persistent Manager second.
 * Describe then turns such a context into one display line.
 */
using System.Globalization;
using Il2Cpp;
using Il2CppTMPro;
using UnityEngine;
using BluePrinceNotes.Notes;
using FsmUtil = BluePrinceNotes.Util.FsmUtil;

namespace BluePrinceNotes.Game;

/// <summary>
/// Where the player is when capture runs, read from the Global Manager and Global
/// Persistent Manager variables, the HUD's room and rank captions, the grid's current
/// tile and the game clock.
/// </summary>
internal static class GameContext
{
    private const string GlobalManager     = "Global Manager";
    /// <summary>
    /// The name is passed to FsmUtil.Find exactly as written, so changing its spelling changes
    /// which object is looked up.
    /// </summary>
    private const string GlobalPersistent  = "Global Persitent Manager";
    private const string HudPath           = "__SYSTEM/HUD";
    private const string GridPath          = "__SYSTEM/THE GRID";
    private const string GameClockPath     = "DAY/GAME CLOCK";

    public static NoteContext Capture()
    {
        var ctx = new NoteContext();
        PlayMakerFSM gm = FsmUtil.Find(GlobalManager, "FSM");
        PlayMakerFSM gp = FsmUtil.Find(GlobalPersistent, "FSM");

        Try(() =>
        {
            int day = Int(gm, "DAY");
            // A day of zero or below from the Global Manager falls back to the persistent one; if
            // both are non-positive, Day stays unset.
            if (day <= 0) day = Int(gp, "DAY");
            if (day > 0) ctx.Day = day;
        });

        Try(() =>
        {
            GameObject hudObj = Go(gm, "HUD") ?? GameObject.Find(HudPath);
            string room = Label(hudObj, "Room Text");
            string rank = Label(hudObj, "Rank Text");
            ctx.Room = room ?? "";
            if (rank == null)
                return;
            // "Rank 5" becomes House with Rank 5. Any other caption except "Underground",
            // including "Rank" followed by text that does not parse, counts as Grounds.
            if (rank.StartsWith("Rank ", System.StringComparison.Ordinal)
                && int.TryParse(rank.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out int r))
            {
                ctx.Area = "House";
                ctx.Rank = r;
                int tile = Int(FsmUtil.Get(Go(gm, "THE GRID") ?? GameObject.Find(GridPath), "GRID DATA"), "Current Tile");
                // A missing variable reads as 0, so only tiles in 1..46 are stored.
                if (tile >= 1 && tile <= 46) ctx.Tile = tile;
            }
            else if (rank == "Underground")
                ctx.Area = "Underground";
            else
                ctx.Area = "Grounds";
        });

        Try(() =>
        {
            ctx.SaveSlot = Int(gp, "SaveSlot");
            ctx.Seed = Int(gp, "RANDOMSEED");
            PlayMakerFSM clock = FsmUtil.Find(GameClockPath, "FSM");
            // -1 marks a missing variable; the check also rejects NaN, infinity and negative clock
            // values.
            float load = Has(clock, "GAME CLOCK LOAD") ? clock.FsmVariables.FindFsmFloat("GAME CLOCK LOAD").Value : -1f;
            if (float.IsFinite(load) && load >= 0f) ctx.DayStartClock = load;
        });

        return ctx;
    }

    private static void Try(System.Action a)
    {
        try { a(); } catch (System.Exception e) { Core.Log.Warning("[Notepad] reading game context: " + e.Message); }
    }

    private static string Label(GameObject hud, string child)
    {
        Transform t = hud != null ? hud.transform.Find(child) : null;
        TMP_Text txt = t != null ? t.GetComponent<TMP_Text>() : null;
        // Returns null when there is no label and "" when its text is empty. For Rank Text, null
        // makes Capture return before Area is set.
        return txt != null ? (txt.text ?? "").Trim() : null;
    }

    private static bool Has(PlayMakerFSM fsm, string name) => fsm != null && fsm.FsmVariables != null && fsm.FsmVariables.Contains(name);

    private static int Int(PlayMakerFSM fsm, string name) => Has(fsm, name) ? fsm.FsmVariables.FindFsmInt(name).Value : 0;

    /// <summary>
    /// A game-object variable's target, or null.
    /// </summary>
    private static GameObject Go(PlayMakerFSM fsm, string name)
    {
        if (!Has(fsm, name)) return null;
        GameObject o = fsm.FsmVariables.FindFsmGameObject(name)?.Value;
        // The ?? in Capture does not use Unity's overloaded null check, so a destroyed object is
        // turned into a real null here for the fallback to work.
        return o != null ? o : null;
    }

    /// <summary>
    /// The context as one line: "Day N", then the room with its rank, or the area
    /// when there is no room.
    /// </summary>
    public static string Describe(NoteContext c)
    {
        // Day 3 in the House at Rank 2 in room "Foyer" gives "Day 3 · Foyer (Rank 2)". Day 0 on
        // the Grounds with no room gives "The Grounds".
        if (c == null) return "";
        var parts = new System.Collections.Generic.List<string>(2);
        if (c.Day > 0) parts.Add("Day " + c.Day);
        string room = c.Room ?? "";
        string area = c.Area ?? "";
        if (area == "House" && c.Rank > 0)
            room = room.Length > 0 ? $"{room} (Rank {c.Rank})" : $"Rank {c.Rank}";
        else if (room.Length == 0 && area.Length > 0)
            room = area == "Grounds" ? "The Grounds" : area;
        if (room.Length > 0) parts.Add(room);
        return string.Join(" · ", parts);
    }
}
