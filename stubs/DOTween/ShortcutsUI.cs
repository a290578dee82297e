// Stand-in for DOTween's UI and TextMeshPro shortcuts: fades and colour tweens on Graphics (Image, TMP_Text) and
// anchored-position tweens on RectTransforms, targeted at the component they move.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static partial class ShortcutExtensions
    {
        public static Tweener DOFade(this Graphic target, float endValue, float duration) =>
            DOTween.To(() => target.color.a, a => { var c = target.color; c.a = a; target.color = c; }, endValue, duration).SetTarget(target);

        public static Tweener DOColor(this Graphic target, Color endValue, float duration) =>
            DOTween.To(() => target.color, c => target.color = c, endValue, duration).SetTarget(target);

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration) =>
            DOTween.To(() => target.anchoredPosition, p => target.anchoredPosition = p, endValue, duration).SetTarget(target);
    }
}
