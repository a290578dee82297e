// Stand-in for DOTween (DG.Tweening): tweens advance each frame on the engine stand-in's virtual time, follow the
// named eases, end exactly on the end value and fire OnComplete once; ids, targets, Kill/Complete/IsTweening,
// pause/play and sequences.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// Lacks DOTween's Flash eases and its internal values; Evaluate's default branch treats any
    /// unnamed value as linear.
    /// </summary>
    public enum Ease
    {
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo, InCirc, OutCirc,
        InOutCirc, InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack, InBounce, OutBounce, InOutBounce,
    }

    public delegate void TweenCallback();
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    public abstract partial class Tween
    {
        internal object _id, _target;
        internal Ease _ease = Ease.OutQuad;
        internal float _duration, _elapsed;
        internal int _loops = 1, _completedLoops;
        internal bool _started, _playing = true, _killed, _complete, _inSequence;
        internal GameObject _link;
        internal TweenCallback _onComplete, _onStart;

        internal virtual void Begin() { }
        internal virtual void Rewind() { }
        internal abstract void Apply(float easedOrRaw);
        internal virtual float Duration => _duration;

        internal void Evaluate(float localTime)
        {
            if (!_started) { _started = true; Begin(); _onStart?.Invoke(); }
            float t = Duration <= 0 ? 1f : Mathf.Clamp01(localTime / Duration);
            Apply(t);
        }

        internal void Step(float dt)
        {
            _elapsed += dt;
            if (Duration > 0 && _elapsed < Duration) { Evaluate(_elapsed); return; }
            Evaluate(Duration);
            _completedLoops++;
            if (_loops < 0 || _completedLoops < _loops)
            {
                _elapsed = Duration > 0 ? _elapsed - Duration : 0;
                Rewind();
                return;
            }
            Finish();
        }

        internal void Finish()
        {
            if (_complete) return;
            _complete = true;
            _onComplete?.Invoke();
            Kill();
        }

        internal void Kill()
        {
            if (_killed) return;
            _killed = true;
            DOTween.Active.Remove(this);
        }
    }

    public abstract class Tweener : Tween { }

    internal sealed class TweenerCore<T> : Tweener
    {
        readonly DOGetter<T> _getter;
        readonly DOSetter<T> _setter;
        readonly Func<T, T, float, T> _lerp;
        readonly T _end;
        T _start;

        internal TweenerCore(DOGetter<T> getter, DOSetter<T> setter, T end, float duration, Func<T, T, float, T> lerp)
        {
            _getter = getter; _setter = setter; _end = end; _duration = duration; _lerp = lerp;
        }
        internal override void Begin() => _start = _getter();
        internal override void Rewind() => _setter(_start);
        internal override void Apply(float t)
        {
            _setter(t >= 1f ? _end : _lerp(_start, _end, DOTween.Evaluate(_ease, t)));
        }
    }

    public sealed class Sequence : Tween
    {
        internal readonly List<(float at, Tween tween)> _items = new();
        internal float _lastStart;
        internal override float Duration => _items.Count == 0 ? 0 : _items.Max(i => i.at + i.tween.Duration);
        internal Sequence() { _ease = Ease.Linear; }
        internal void Add(float at, Tween t)
        {
            t._inSequence = true;
            DOTween.Active.Remove(t);
            _items.Add((at, t));
        }
        internal override void Rewind()
        {
            foreach (var (_, tween) in _items) { tween._complete = false; tween.Rewind(); }
        }
        internal override void Apply(float t)
        {
            float time = t * Duration;
            foreach (var (at, tween) in _items)
            {
                float local = time - at;
                if (local < 0 || tween._complete) continue;
                tween.Evaluate(Math.Min(local, tween.Duration));
                if (local >= tween.Duration) { tween._complete = true; tween._onComplete?.Invoke(); }
            }
        }
    }

    public static partial class DOTween
    {
        internal static readonly List<Tween> Active = new();

        internal static void Tick()
        {
            foreach (var t in Active.ToArray())
            {
                if (t._killed || !t._playing) continue;
                if ((t._link is not null && !t._link) || (t._target is UnityEngine.Object o && !o))
                {
                    t.Kill();
                    continue;
                }
                t.Step(Time.deltaTime);
            }
        }

        internal static void KillAll() { foreach (var t in Active.ToArray()) t._killed = true; Active.Clear(); }

        internal static T Add<T>(T tween) where T : Tween { Active.Add(tween); return tween; }

        static bool Matches(Tween t, object idOrTarget) => Equals(t._id, idOrTarget) || ReferenceEquals(t._target, idOrTarget);

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            Add(new TweenerCore<float>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t));
        public static Tweener To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration) =>
            Add(new TweenerCore<Vector2>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t));
        public static Tweener To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration) =>
            Add(new TweenerCore<Vector3>(getter, setter, endValue, duration, Vector3.LerpUnclamped));
        public static Tweener To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration) =>
            Add(new TweenerCore<Color>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t));

        public static Sequence Sequence() => Add(new Sequence());

        public static bool IsTweening(object targetOrId, bool alsoCheckIfIsPlaying = false) =>
            Active.Any(t => !t._killed && Matches(t, targetOrId) && (!alsoCheckIfIsPlaying || t._playing));
        /// <summary>
        /// Gives an empty list when nothing matches, whereas DOTween returns null in that case.
        /// </summary>
        public static List<Tween> TweensById(object id, bool playingOnly = false) =>
            Active.Where(t => !t._killed && Equals(t._id, id) && (!playingOnly || t._playing)).ToList();
        public static int Kill(object targetOrId, bool complete = false)
        {
            var found = Active.Where(t => Matches(t, targetOrId)).ToList();
            foreach (var t in found) { if (complete) t.Complete(); else t.Kill(); }
            return found.Count;
        }
        public static int Complete(object targetOrId)
        {
            var found = Active.Where(t => Matches(t, targetOrId)).ToList();
            foreach (var t in found) t.Complete();
            return found.Count;
        }
        public static int Pause(object targetOrId)
        {
            var found = Active.Where(t => Matches(t, targetOrId)).ToList();
            foreach (var t in found) t._playing = false;
            return found.Count;
        }
        public static int Play(object targetOrId)
        {
            var found = Active.Where(t => Matches(t, targetOrId)).ToList();
            foreach (var t in found) t._playing = true;
            return found.Count;
        }

        internal static float Evaluate(Ease ease, float t)
        {
            const float c1 = 1.70158f, c2 = c1 * 1.525f, c3 = c1 + 1, c4 = 2 * MathF.PI / 3, c5 = 2 * MathF.PI / 4.5f;
            float Bounce(float x)
            {
                const float n = 7.5625f, d = 2.75f;
                if (x < 1 / d) return n * x * x;
                if (x < 2 / d) return n * (x -= 1.5f / d) * x + 0.75f;
                if (x < 2.5 / d) return n * (x -= 2.25f / d) * x + 0.9375f;
                return n * (x -= 2.625f / d) * x + 0.984375f;
            }
            float P(float x, float p) => MathF.Pow(x, p);
            float InOut(float x, float p) => x < 0.5f ? P(2, p - 1) * P(x, p) : 1 - P(-2 * x + 2, p) / 2;
            return ease switch
            {
                Ease.Linear => t,
                Ease.InSine => 1 - MathF.Cos(t * MathF.PI / 2),
                Ease.OutSine => MathF.Sin(t * MathF.PI / 2),
                Ease.InOutSine => -(MathF.Cos(MathF.PI * t) - 1) / 2,
                Ease.InQuad => t * t,
                Ease.Unset or Ease.OutQuad => 1 - (1 - t) * (1 - t),
                Ease.InOutQuad => InOut(t, 2),
                Ease.InCubic => P(t, 3),
                Ease.OutCubic => 1 - P(1 - t, 3),
                Ease.InOutCubic => InOut(t, 3),
                Ease.InQuart => P(t, 4),
                Ease.OutQuart => 1 - P(1 - t, 4),
                Ease.InOutQuart => InOut(t, 4),
                Ease.InQuint => P(t, 5),
                Ease.OutQuint => 1 - P(1 - t, 5),
                Ease.InOutQuint => InOut(t, 5),
                Ease.InExpo => t == 0 ? 0 : P(2, 10 * t - 10),
                Ease.OutExpo => t == 1 ? 1 : 1 - P(2, -10 * t),
                Ease.InOutExpo => t == 0 ? 0 : t == 1 ? 1 : t < 0.5f ? P(2, 20 * t - 10) / 2 : (2 - P(2, -20 * t + 10)) / 2,
                Ease.InCirc => 1 - MathF.Sqrt(1 - t * t),
                Ease.OutCirc => MathF.Sqrt(1 - (t - 1) * (t - 1)),
                Ease.InOutCirc => t < 0.5f ? (1 - MathF.Sqrt(1 - 4 * t * t)) / 2 : (MathF.Sqrt(1 - P(-2 * t + 2, 2)) + 1) / 2,
                Ease.InElastic => t == 0 ? 0 : t == 1 ? 1 : -P(2, 10 * t - 10) * MathF.Sin((t * 10 - 10.75f) * c4),
                Ease.OutElastic => t == 0 ? 0 : t == 1 ? 1 : P(2, -10 * t) * MathF.Sin((t * 10 - 0.75f) * c4) + 1,
                Ease.InOutElastic => t == 0 ? 0 : t == 1 ? 1 : t < 0.5f
                    ? -(P(2, 20 * t - 10) * MathF.Sin((20 * t - 11.125f) * c5)) / 2
                    : P(2, -20 * t + 10) * MathF.Sin((20 * t - 11.125f) * c5) / 2 + 1,
                Ease.InBack => c3 * t * t * t - c1 * t * t,
                Ease.OutBack => 1 + c3 * P(t - 1, 3) + c1 * P(t - 1, 2),
                Ease.InOutBack => t < 0.5f ? P(2 * t, 2) * ((c2 + 1) * 2 * t - c2) / 2 : (P(2 * t - 2, 2) * ((c2 + 1) * (t * 2 - 2) + c2) + 2) / 2,
                Ease.InBounce => 1 - Bounce(1 - t),
                Ease.OutBounce => Bounce(t),
                Ease.InOutBounce => t < 0.5f ? (1 - Bounce(1 - 2 * t)) / 2 : (1 + Bounce(2 * t - 1)) / 2,
                _ => t,
            };
        }
    }

    public static partial class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t._ease = ease; return t; }
        public static T SetId<T>(this T t, object id) where T : Tween { t._id = id; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { t._target = target; return t; }
        public static T SetLoops<T>(this T t, int loops) where T : Tween { t._loops = loops == 0 ? 1 : loops; return t; }
        public static T SetLink<T>(this T t, GameObject gameObject) where T : Tween { t._link = gameObject; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t._onComplete = action; return t; }
        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { t._onStart = action; return t; }
        public static Sequence Append(this Sequence s, Tween t) { s._lastStart = s.Duration; s.Add(s._lastStart, t); return s; }
        public static Sequence Join(this Sequence s, Tween t) { s.Add(s._lastStart, t); return s; }
        public static Sequence Insert(this Sequence s, float atPosition, Tween t) { s.Add(atPosition, t); return s; }
    }

    public static partial class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false) { if (complete) t.Complete(); else t.Kill(); }
        public static void Complete(this Tween t)
        {
            if (t._killed) return;
            if (t._inSequence) return;
            t.Evaluate(t.Duration);
            t.Finish();
        }
        public static T Play<T>(this T t) where T : Tween { t._playing = true; return t; }
        public static T Pause<T>(this T t) where T : Tween { t._playing = false; return t; }
        public static bool IsPlaying(this Tween t) => !t._killed && t._playing;
        public static bool IsActive(this Tween t) => !t._killed;
        public static bool IsComplete(this Tween t) => t._complete;
    }

    public static partial class ShortcutExtensions
    {
        static int Targeted(object target, bool complete)
        {
            var found = DOTween.Active.Where(t => ReferenceEquals(t._target, target)).ToList();
            foreach (var t in found) { if (complete) t.Complete(); else t.Kill(); }
            return found.Count;
        }
        public static int DOComplete(this Component target) => Targeted(target, true);
        public static int DOKill(this Component target, bool complete = false) => Targeted(target, complete);

        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration) =>
            DOTween.To(() => target.alpha, x => target.alpha = x, endValue, duration).SetTarget(target);
    }
}
