// Stand-in for TextMeshPro (TMPro): text components hold their text and colour; nothing is drawn.
using UnityEngine.UI;

namespace TMPro
{
    public abstract partial class TMP_Text : MaskableGraphic
    {
        string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
