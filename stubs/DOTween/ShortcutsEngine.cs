// Stand-in for DOTween's shortcut extensions on engine types (Transform, Material, SpriteRenderer, Light): each is a
// tween on the loop's time targeting the object (so DOKill/DOComplete find it); shakes and punches end where they began.
using UnityEngine;

namespace DG.Tweening
{
    public enum RotateMode { Fast, FastBeyond360, WorldAxisAdd, LocalAxisAdd }
    public enum ShakeRandomnessMode { Full, Harmonic }

    public static partial class ShortcutExtensions
    {
        static readonly System.Random _shakeRandom = new System.Random(7);

        public static int DOKill(this Material target, bool complete = false) => Targeted(target, complete);

        /// <summary>
        /// snapping is ignored here; DOTween rounds the tweened values to whole numbers when it is
        /// true.
        /// </summary>
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            DOTween.To(() => target.position, x => target.position = x, endValue, duration).SetTarget(target);
        public static Tweener DOScale(this Transform target, float endValue, float duration) =>
            target.DOScale(Vector3.one * endValue, duration);
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            DOTween.To(() => target.localScale, x => target.localScale = x, endValue, duration).SetTarget(target);

        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            if (mode == RotateMode.FastBeyond360)
            {
                // Euler angles run through every degree between start and end (more than a full turn when asked).
                Vector3 start = default;
                return DOTween.To(() => { start = target.localEulerAngles; return 0f; },
                    t => target.localEulerAngles = Vector3.LerpUnclamped(start, endValue, t), 1f, duration).SetTarget(target);
            }
            if (mode == RotateMode.LocalAxisAdd)
            {
                // The end value is relative: turned that far about the local axes (more than a full turn when asked).
                Quaternion start = default;
                return DOTween.To(() => { start = target.localRotation; return 0f; },
                    t => target.localRotation = start * Quaternion.Euler(endValue * t), 1f, duration).SetTarget(target);
            }
            // WorldAxisAdd falls through to this absolute rotation here; DOTween adds the end
            // value as a rotation about the world axes.
            Quaternion from = default, to = Quaternion.Euler(endValue);
            return DOTween.To(() => { from = target.localRotation; return 0f; },
                t => target.localRotation = Quaternion.SlerpUnclamped(from, to, t), 1f, duration).SetTarget(target);
        }

        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10,
            float randomness = 90f, bool snapping = false, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full) =>
            target.DOShakePosition(duration, Vector3.one * strength, vibrato, randomness, snapping, fadeOut, randomnessMode);
        public static Tweener DOShakePosition(this Transform target, float duration, Vector3 strength, int vibrato = 10,
            float randomness = 90f, bool snapping = false, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
        {
            Vector3 origin = default;
            // vibrato, randomness, snapping and randomnessMode are ignored: every update draws a
            // new random offset, whereas DOTween moves through a number of shake points set by
            // vibrato and duration.
            return DOTween.To(() => { origin = target.localPosition; return 0f; }, t =>
            {
                float amount = t >= 1f ? 0f : fadeOut ? 1f - t : 1f;
                var offset = new Vector3(Jitter() * strength.x, Jitter() * strength.y, Jitter() * strength.z) * amount;
                target.localPosition = origin + offset;
            }, 1f, duration).SetEase(Ease.Linear).SetTarget(target);
        }
        static float Jitter() => (float)(_shakeRandom.NextDouble() * 2 - 1);

        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            Vector3 origin = default;
            // elasticity is ignored here; DOTween uses it for how far the punch swings back past
            // the start.
            return DOTween.To(() => { origin = target.localScale; return 0f; }, t =>
            {
                float wave = t >= 1f ? 0f : Mathf.Sin(t * Mathf.Max(1, vibrato) * Mathf.PI) * (1f - t);
                target.localScale = origin + punch * wave;
            }, 1f, duration).SetEase(Ease.Linear).SetTarget(target);
        }

        public static Tweener DOColor(this Material target, Color endValue, float duration) =>
            DOTween.To(() => target.color, x => target.color = x, endValue, duration).SetTarget(target);
        public static Tweener DOColor(this Material target, Color endValue, string property, float duration) =>
            DOTween.To(() => target.GetColor(property), x => target.SetColor(property, x), endValue, duration).SetTarget(target);
        public static Tweener DOFade(this Material target, float endValue, float duration) =>
            DOTween.To(() => target.color.a, a => { var c = target.color; c.a = a; target.color = c; }, endValue, duration).SetTarget(target);

        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration) =>
            DOTween.To(() => target.color.a, a => { var c = target.color; c.a = a; target.color = c; }, endValue, duration).SetTarget(target);

        public static Tweener DOIntensity(this Light target, float endValue, float duration) =>
            DOTween.To(() => target.intensity, x => target.intensity = x, endValue, duration).SetTarget(target);
    }
}
