using System;
using System.Reflection;
using HarmonyLib;
using Il2CppHutongGames.PlayMaker;
using UnityEngine;

namespace BluePrinceNotes.Util;

// FSM state hooks, patched with Harmony. Each feature asks for the FSM state it
// cares about and handles the call, instead of carrying its own patch.
//
// The patches are not installed right away. OnSceneLoaded marks the install as
// pending, and the first Update at least InstallDelay seconds later does it.
//
// Each feature's patch install runs inside a try, so one that fails is logged
// and the others still go in.
internal static class FsmHooks
{
    private const float InstallDelay = 5f;
    /// <summary>
    /// Negative means no install pending; set by OnSceneLoaded and checked by Tick.
    /// </summary>
    private static float _installAt = -1f;

    public static event Action<FsmState>? BeforeEnter;
    public static event Action<FsmState>? AfterEnter;
    public static event Action<Harmony>? InstallPatches;
    public static bool Installed { get; private set; }

    internal static void RaiseBefore(FsmState s) => Raise(BeforeEnter, s);
    internal static void RaiseAfter(FsmState s) => Raise(AfterEnter, s);

    private static void Raise(Action<FsmState>? ev, FsmState s)
    {
        if (ev is null || s is null) return;
        // Each handler is called on its own, so one that throws is logged and the rest still run.
        foreach (Action<FsmState> h in ev.GetInvocationList())
        {
            try { h(s); }
            catch (Exception ex) { Core.Log.Error($"FSM hook {h.Method.DeclaringType?.Name}: {ex}"); }
        }
    }

    internal static void OnSceneLoaded()
    {
        // A second scene event while we are still waiting must not push the install out again.
        if (!Installed && _installAt < 0f) _installAt = Time.realtimeSinceStartup + InstallDelay;
    }

    internal static void Tick(Harmony harmony)
    {
        if (Installed || _installAt < 0 || Time.realtimeSinceStartup < _installAt) return;
        // Set before anything else, so a failure below is never retried on later frames.
        Installed = true;

        // With no subscribers nothing is patched, and later subscribers are not picked up since
        // Installed is already true.
        if (BeforeEnter is null && AfterEnter is null && InstallPatches is null) return;

        MethodInfo? enterState = AccessTools.Method(typeof(Fsm), nameof(Fsm.EnterState));
        harmony.Patch(enterState,
            prefix: new HarmonyMethod(typeof(FsmHooks), nameof(EnterStatePrefix)),
            postfix: new HarmonyMethod(typeof(FsmHooks), nameof(EnterStatePostfix)));
        Core.Log.Msg("FSM hooks installed");

        if (InstallPatches is null) return;
        foreach (Action<Harmony> install in InstallPatches.GetInvocationList())
        {
            try { install(harmony); }
            catch (Exception ex) { Core.Log.Error($"Patch install {install.Method.DeclaringType?.Name}: {ex}"); }
        }
    }

    private static void EnterStatePrefix(FsmState state) => RaiseBefore(state);

    private static void EnterStatePostfix(FsmState state) => RaiseAfter(state);

    /// <summary>
    /// Full hierarchy path, root first, such as "Root/Child/Leaf"; empty for a missing object.
    /// </summary>
    public static string PathOf(GameObject? go)
    {
        if (go == null) return string.Empty;
        var path = go.name;
        Transform t = go.transform.parent;
        while (t != null)
        {
            path = t.name + "/" + path;
            t = t.parent;
        }
        return path;
    }
}
