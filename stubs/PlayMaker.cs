// Stand-in for PlayMaker, the game's state machines: named variables, states with transitions
// on events, and the FSM component. Entering a state goes through Fsm.EnterState, as in the real
// library, so a patch on it sees every state entry.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppHutongGames.PlayMaker;
using UnityEngine;

namespace Il2CppHutongGames.PlayMaker
{
    public class NamedVariable
    {
        public string Name { get; set; }
    }

    public sealed class FsmInt : NamedVariable { public int Value { get; set; } }
    public sealed class FsmFloat : NamedVariable { public float Value { get; set; } }
    public sealed class FsmBool : NamedVariable { public bool Value { get; set; } }
    public sealed class FsmString : NamedVariable { public string Value { get; set; } }
    public sealed class FsmGameObject : NamedVariable { public GameObject Value { get; set; } }

    public sealed class FsmVariables
    {
        private readonly Dictionary<string, NamedVariable> _vars = new();

        /// <summary>Adds a variable, as the FSM's author does in the editor.</summary>
        public T Add<T>(string name, T v) where T : NamedVariable { v.Name = name; _vars[name] = v; return v; }

        public bool Contains(string name) => _vars.ContainsKey(name);
        private T Find<T>(string name) where T : NamedVariable => _vars.TryGetValue(name, out var v) ? v as T : null;

        public FsmInt FindFsmInt(string name) => Find<FsmInt>(name);
        public FsmFloat FindFsmFloat(string name) => Find<FsmFloat>(name);
        public FsmBool FindFsmBool(string name) => Find<FsmBool>(name);
        public FsmString FindFsmString(string name) => Find<FsmString>(name);
        public FsmGameObject FindFsmGameObject(string name) => Find<FsmGameObject>(name);
        public FsmInt GetFsmInt(string name) => Find<FsmInt>(name);
        public FsmFloat GetFsmFloat(string name) => Find<FsmFloat>(name);
        public FsmBool GetFsmBool(string name) => Find<FsmBool>(name);
        public FsmString GetFsmString(string name) => Find<FsmString>(name);
    }

    public sealed class FsmState
    {
        public string Name { get; set; }
        public Fsm Fsm { get; internal set; }
        /// <summary>Event name to the state it leads to.</summary>
        public Dictionary<string, string> Transitions { get; } = new();
        /// <summary>The state's entry action.</summary>
        public Action OnEnter { get; set; }
    }

    public sealed class Fsm
    {
        public List<FsmState> States { get; } = new();
        public FsmState ActiveState { get; private set; }

        public FsmState State(string name)
        {
            FsmState s = States.Find(x => x.Name == name);
            if (s == null) States.Add(s = new FsmState { Name = name, Fsm = this });
            return s;
        }

        public void Event(string ev)
        {
            // An event the active state has no transition for does nothing here; PlayMaker also
            // follows global transitions, which this stub does not model.
            if (ActiveState != null && ActiveState.Transitions.TryGetValue(ev, out string to)) EnterState(State(to));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterState(FsmState state)
        {
            ActiveState = state;
            state.OnEnter?.Invoke();
        }
    }
}

namespace Il2Cpp
{
    public sealed class PlayMakerFSM : MonoBehaviour
    {
        public string FsmName { get; set; } = "FSM";
        public Fsm Fsm { get; } = new();
        public FsmVariables FsmVariables { get; } = new();
        public string ActiveStateName => Fsm.ActiveState?.Name;
        public void SendEvent(string eventName) => Fsm.Event(eventName);
    }
}
