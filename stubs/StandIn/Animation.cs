// Host-only hooks of the Animator stand-in: a plain controller description (layers, default state tag, parameters,
// and per trigger a tag held for a clip length with the clip's animation events fired at its end), and clips.
using System.Linq;
using UnityEngine;

namespace StandIn
{
    public static partial class Animators
    {
        /// <summary>A controller whose layers (the first is the base layer) rest in a state tagged defaultTag.</summary>
        public static RuntimeAnimatorController Controller(string name = "Controller", string defaultTag = "Idle", params string[] layers)
        {
            var c = new RuntimeAnimatorController { name = name, _defaultTag = defaultTag };
            if (layers.Length > 0) { c._layers.Clear(); c._layers.AddRange(layers); }
            return c;
        }

        /// <summary>Setting trigger puts the layer in a state tagged tag (named after the trigger) for seconds, then
        /// back to the default; the named animation events (methods on the Animator's GameObject) fire at the clip's end.</summary>
        public static RuntimeAnimatorController OnTrigger(this RuntimeAnimatorController controller, string trigger, string tag, float seconds,
            int layer = 0, params string[] eventsAtEnd)
        {
            var clip = Clip(trigger, seconds);
            foreach (var e in eventsAtEnd) clip.AddEvent(new AnimationEvent { functionName = e, time = seconds });
            controller._rules.Add(new RuntimeAnimatorController.Rule { Trigger = trigger, Tag = tag, Layer = layer, Clip = clip });
            Parameter(controller, trigger, AnimatorControllerParameterType.Trigger);
            return controller;
        }

        /// <summary>Declares a parameter (what Animator.parameters lists).</summary>
        public static RuntimeAnimatorController Parameter(this RuntimeAnimatorController controller, string name, AnimatorControllerParameterType type)
        {
            if (!controller._parameters.Any(p => p.name == name)) controller._parameters.Add(new AnimatorControllerParameter { name = name, type = type });
            return controller;
        }

        /// <summary>An animation clip of the given length.</summary>
        public static AnimationClip Clip(string name, float seconds) => new AnimationClip { name = name, length = seconds };

        /// <summary>Whether a trigger is set and not yet consumed (a trigger with no rule stays set until ResetTrigger).</summary>
        public static bool TriggerSet(Animator animator, string trigger) => animator.IsTriggerSet(trigger);

        /// <summary>Fires an animation event on the Animator's GameObject, as a playing clip would.</summary>
        public static void Event(Animator animator, string functionName, float weight = 1f)
        {
            animator.Fire(new AnimationEvent { functionName = functionName }, null, animator.GetCurrentAnimatorStateInfo(0), weight);
        }
    }
}
