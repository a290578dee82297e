// The UI stand-in's per-frame and reset steps: texts changed since the last frame are regenerated (raising
// TMP_Text.OnPreRenderText, as rendering does); a reset forgets the EventSystems and the host's pointer.
namespace UnityEngine
{
    internal static partial class Modules
    {
        static partial void UIFrame()
        {
            foreach (var text in Object.FindAll<TMPro.TMP_Text>(false))
                if (text.NeedsRegenerate && text.isActiveAndEnabled) text.Regenerate();
        }

        static partial void ResetUI()
        {
            EventSystems.EventSystem.ResetAll();
            StandIn.UI.Reset();
        }
    }
}
