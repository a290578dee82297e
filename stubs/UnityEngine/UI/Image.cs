// Stand-in for UnityEngine.UI's Image: it holds its sprite and fill amount; nothing is drawn.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        float _fillAmount = 1f;
        public Sprite sprite { get; set; }
        public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
    }
}
