/*
 * Lookups for PlayMaker FSM components and their named variables. A null GameObject or FSM gives
 * null at each step instead of failing. Find resolves an object by name and then uses Get to pick
 * its FSM.
 */
using Il2Cpp;
using Il2CppHutongGames.PlayMaker;
using UnityEngine;

namespace BluePrinceNotes.Util;

internal static class FsmUtil
{
    public static PlayMakerFSM? Get(GameObject? go, string fsmName = "FSM")
    {
        if (go == null) return null;
        // Returns the first component whose FsmName matches, so a later FSM with the same name is
        // never returned.
        foreach (PlayMakerFSM c in go.GetComponents<PlayMakerFSM>())
            if (c.FsmName == fsmName) return c;
        return null;
    }

    public static PlayMakerFSM? Find(string goName, string fsmName = "FSM")
        => Get(GameObject.Find(goName), fsmName);

    public static FsmInt? Int(PlayMakerFSM? fsm, string name) => fsm?.FsmVariables.GetFsmInt(name);
    public static FsmFloat? Float(PlayMakerFSM? fsm, string name) => fsm?.FsmVariables.GetFsmFloat(name);
    public static FsmBool? Bool(PlayMakerFSM? fsm, string name) => fsm?.FsmVariables.GetFsmBool(name);
    public static FsmString? String(PlayMakerFSM? fsm, string name) => fsm?.FsmVariables.GetFsmString(name);
}
