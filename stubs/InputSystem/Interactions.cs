// Stand-in for the Input System's interactions (UnityEngine.InputSystem.Interactions): Hold and Press, and the default
// behaviour of button and value actions. Each steps once per frame on the action's actuation.
using System;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Unity's IInputInteraction also declares Process(ref InputInteractionContext), which is how
    /// Unity drives interactions; this stub declares only Reset, and the steppers' Advance is
    /// called instead.
    /// </summary>
    public interface IInputInteraction
    {
        void Reset();
    }

    [Flags]
    internal enum Step { None = 0, Started = 1, Performed = 2, Canceled = 4, Done = 8 }

    internal abstract class Interaction
    {
        internal InputActionPhase Phase = InputActionPhase.Waiting;
        internal double StartTime;
        internal abstract Step Advance(bool on, bool was, bool changed, double now);
        internal static bool IsPerformedStep(Step s) => (s & Step.Performed) != 0;
    }

    /// <summary>A button action without interactions: performs on press, cancels on release.</summary>
    internal sealed class DefaultButton : Interaction
    {
        internal override Step Advance(bool on, bool was, bool changed, double now)
        {
            if (Phase == InputActionPhase.Waiting && on && !was) { Phase = InputActionPhase.Performed; StartTime = now; return Step.Started | Step.Performed; }
            if (Phase == InputActionPhase.Performed && !on) { Phase = InputActionPhase.Waiting; return Step.Canceled; }
            return Step.None;
        }
    }

    /// <summary>A value action: starts and performs when actuated, performs on each change, cancels at rest.</summary>
    internal sealed class DefaultValue : Interaction
    {
        internal override Step Advance(bool on, bool was, bool changed, double now)
        {
            if (Phase == InputActionPhase.Waiting && on) { Phase = InputActionPhase.Performed; StartTime = now; return Step.Started | Step.Performed; }
            if (Phase == InputActionPhase.Performed && !on) { Phase = InputActionPhase.Waiting; return Step.Canceled; }
            return Phase == InputActionPhase.Performed && changed ? Step.Performed : Step.None;
        }
    }
}

namespace UnityEngine.InputSystem.Interactions
{
    public enum PressBehavior { PressOnly = 0, ReleaseOnly = 1, PressAndRelease = 2 }

    /// <summary>Starts on press, performs once held for duration seconds, cancels on release.</summary>
    public class HoldInteraction : IInputInteraction
    {
        public float duration = 0.4f;
        /// <summary>
        /// Never read, because the stepper gets only on/off and no actuation value; in Unity,
        /// pressPoint is the actuation threshold that counts as pressed.
        /// </summary>
        public float pressPoint = 0.5f;
        internal readonly HoldStepper Stepper;
        public HoldInteraction() { Stepper = new HoldStepper(this); }
        public void Reset() => Stepper.Phase = InputActionPhase.Waiting;

        internal sealed class HoldStepper : Interaction
        {
            readonly HoldInteraction _hold;
            internal HoldStepper(HoldInteraction hold) { _hold = hold; }

            internal override Step Advance(bool on, bool was, bool changed, double now)
            {
                switch (Phase)
                {
                    case InputActionPhase.Waiting when on && !was:
                        Phase = InputActionPhase.Started; StartTime = now; return Step.Started;
                    case InputActionPhase.Started when !on:
                    case InputActionPhase.Performed when !on:
                        Phase = InputActionPhase.Waiting; return Step.Canceled;
                    case InputActionPhase.Started when now - StartTime >= _hold.duration - 1e-4:
                        Phase = InputActionPhase.Performed; return Step.Performed;
                }
                return Step.None;
            }
        }
    }

    /// <summary>Performs on press, on release, or on both (behavior).</summary>
    public class PressInteraction : IInputInteraction
    {
        public PressBehavior behavior;
        /// <summary>
        /// Ignored here, as in HoldInteraction, whereas Unity's press interaction uses it as its
        /// press threshold.
        /// </summary>
        public float pressPoint = 0.5f;
        internal readonly PressStepper Stepper;
        public PressInteraction() { Stepper = new PressStepper(this); }
        public void Reset() => Stepper.Phase = InputActionPhase.Waiting;

        internal sealed class PressStepper : Interaction
        {
            readonly PressInteraction _press;
            internal PressStepper(PressInteraction press) { _press = press; }

            internal override Step Advance(bool on, bool was, bool changed, double now)
            {
                if (Phase == InputActionPhase.Waiting && on && !was)
                {
                    StartTime = now;
                    if (_press.behavior == PressBehavior.ReleaseOnly) { Phase = InputActionPhase.Started; return Step.Started; }
                    Phase = InputActionPhase.Performed;
                    return Step.Started | Step.Performed;
                }
                if (Phase != InputActionPhase.Waiting && !on)
                {
                    Phase = InputActionPhase.Waiting;
                    return _press.behavior == PressBehavior.PressOnly ? Step.Canceled : Step.Performed | Step.Done;
                }
                return Step.None;
            }
        }
    }
}
