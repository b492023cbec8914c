// Stand-in for the game's assembly (Assembly-CSharp): the PlayMaker state machines (HutongGames.PlayMaker) and their
// component. Plain state: states, transitions and variables are kept; entering a state runs its actions' OnEnter.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HutongGames.PlayMaker;

namespace HutongGames.PlayMaker
{
    public class NamedVariable
    {
        public string Name = string.Empty;
    }

    public class FsmBool : NamedVariable
    {
        public bool Value { get; set; }
    }

    public class FsmString : NamedVariable
    {
        public string Value = string.Empty;
    }

    public class FsmInt : NamedVariable
    {
        public int Value;
    }

    public class FsmGameObject : NamedVariable
    {
        public GameObject Value;
    }

    public class FsmVariables
    {
        public FsmBool[] BoolVariables = new FsmBool[0];
        public FsmString[] StringVariables = new FsmString[0];
        public FsmInt[] IntVariables = new FsmInt[0];

        private static T Find<T>(T[] variables, string name) where T : NamedVariable
        {
            if (variables == null) return null;
            foreach (T variable in variables)
                if (variable != null && variable.Name == name) return variable;
            return null;
        }

        public FsmBool FindFsmBool(string name) { return Find(BoolVariables, name); }
        public FsmString FindFsmString(string name) { return Find(StringVariables, name); }

        public FsmBool GetFsmBool(string name) { return FindFsmBool(name) ?? new FsmBool { Name = name }; }
        public FsmString GetFsmString(string name) { return FindFsmString(name) ?? new FsmString { Name = name }; }
        public FsmInt GetFsmInt(string name) { return Find(IntVariables, name) ?? new FsmInt { Name = name }; }
    }

    public class FsmEvent
    {
        public string Name = string.Empty;

        public FsmEvent(string name) { Name = name; }

    }

    public class FsmTransition
    {
        public FsmEvent FsmEvent;
        public string ToState = string.Empty;

        public string EventName { get { return FsmEvent == null ? string.Empty : FsmEvent.Name; } }
    }

    public class FsmState
    {
        public string Name = string.Empty;
        public FsmStateAction[] Actions = new FsmStateAction[0];
        public FsmTransition[] Transitions = new FsmTransition[0];
        public Fsm Fsm;

        public FsmState(Fsm fsm) { Fsm = fsm; }

        public void LoadActions()
        {
            foreach (FsmStateAction action in Actions)
                if (action != null && action.State != this) action.Init(this);
        }
    }

    public class FsmStateAction
    {
        public string Name;
        public bool Enabled = true;
        public bool Active;
        public bool Finished;

        public Fsm Fsm { get; set; }
        public FsmState State { get; set; }
        public GameObject Owner { get { return Fsm == null ? null : Fsm.GameObject; } }

        public virtual void Init(FsmState state)
        {
            State = state;
            Fsm = state == null ? null : state.Fsm;
        }

        public virtual void Reset() { }
        public virtual void Awake() { }
        public virtual void OnEnter() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnExit() { }

        /// <summary>
        /// Marks this action finished only, unlike PlayMaker, which sends the FINISHED event to the
        /// machine once every action in the active state has finished; here no transition follows
        /// on its own.
        /// </summary>
        public void Finish()
        {
            Active = false;
            Finished = true;
        }
    }

    public class Fsm
    {
        public string Name = "FSM";
        public FsmState[] States = new FsmState[0];
        public FsmTransition[] GlobalTransitions = new FsmTransition[0];
        public FsmVariables Variables = new FsmVariables();
        public bool RestartOnEnable = true;
        public bool SuppressGlobalTransitions;
        public string StartState = string.Empty;

        public PlayMakerFSM FsmComponent { get; private set; }
        public GameObject GameObject { get { return FsmComponent == null ? null : FsmComponent.gameObject; } }
        public FsmState ActiveState { get; private set; }
        public bool Initialized { get; private set; }
        public bool Started { get; private set; }
        public bool Active { get { return Started && !Finished; } }
        public bool Finished { get; private set; }

        public void Init(MonoBehaviour component)
        {
            FsmComponent = component as PlayMakerFSM;
            foreach (FsmState state in States)
            {
                if (state == null) continue;
                state.Fsm = this;
                foreach (FsmStateAction action in state.Actions)
                    if (action != null) action.Init(state);
            }
            Initialized = true;
        }

        public void Start()
        {
            Started = true;
            Finished = false;
            if (!string.IsNullOrEmpty(StartState)) SetState(StartState);
        }

        public void Stop()
        {
            ExitState();
            Started = false;
            Finished = true;
        }

        public FsmState GetState(string stateName)
        {
            foreach (FsmState state in States)
                if (state != null && state.Name == stateName) return state;
            return null;
        }

        public void SetState(string stateName)
        {
            FsmState next = GetState(stateName);
            if (next == null) return;
            ExitState();
            ActiveState = next;
            foreach (FsmStateAction action in next.Actions)
            {
                if (action == null || !action.Enabled) continue;
                action.Finished = false;
                action.Active = true;
                action.OnEnter();
            }
        }

        private void ExitState()
        {
            if (ActiveState == null) return;
            foreach (FsmStateAction action in ActiveState.Actions)
            {
                if (action == null || !action.Active) continue;
                action.Active = false;
                action.OnExit();
            }
            ActiveState = null;
        }

        public void Event(string fsmEventName)
        {
            if (!string.IsNullOrEmpty(fsmEventName)) Event(new FsmEvent(fsmEventName));
        }

        public void Event(FsmEvent fsmEvent)
        {
            if (fsmEvent == null) return;
            if (ActiveState != null)
                foreach (FsmTransition transition in ActiveState.Transitions)
                    if (transition != null && transition.EventName == fsmEvent.Name)
                    {
                        SetState(transition.ToState);
                        return;
                    }
            if (SuppressGlobalTransitions) return;
            foreach (FsmTransition transition in GlobalTransitions)
                if (transition != null && transition.EventName == fsmEvent.Name)
                {
                    SetState(transition.ToState);
                    return;
                }
        }

        public void Update()
        {
            if (ActiveState == null) return;
            foreach (FsmStateAction action in ActiveState.Actions)
                if (action != null && action.Active) action.OnUpdate();
        }

        public void LateUpdate()
        {
            if (ActiveState == null) return;
            foreach (FsmStateAction action in ActiveState.Actions)
                if (action != null && action.Active) action.OnLateUpdate();
        }
    }
}

public class PlayMakerFSM : MonoBehaviour
{
    private Fsm fsm = new Fsm();

    public Fsm Fsm { get { return fsm; } }

    public string FsmName
    {
        get { return fsm.Name; }
        set { fsm.Name = value; }
    }

    public FsmVariables FsmVariables { get { return fsm.Variables; } }

    public FsmState[] FsmStates { get { return fsm.States; } }

    public void SendEvent(string eventName) { fsm.Event(eventName); }


    private void Awake() { if (!fsm.Initialized) fsm.Init(this); }

    private void Start() { if (!fsm.Started) fsm.Start(); }

    private void OnEnable()
    {
        if (fsm.RestartOnEnable && fsm.Initialized && fsm.Started) fsm.Start();
    }

    private void Update() { fsm.Update(); }

    private void LateUpdate() { fsm.LateUpdate(); }

    private void OnDestroy() { fsm.Stop(); }
}
