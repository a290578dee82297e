// Stand-in for Yarn Spinner 3's presenter side (Yarn.Unity): what the runner hands to presenters (LocalizedLine,
// DialogueOption, LineCancellationToken), DialoguePresenterBase, the action markup handlers (PauseEventProcessor
// waits at [pause=ms/]), OptionItem and Effects.FadeAlphaAsync.
using System.Collections.Generic;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Yarn.Markup;

namespace Yarn.Unity
{
    public class LocalizedLine
    {
        public string TextID { get; internal set; }
        public MarkupParseResult Text { get; internal set; }
        public MarkupParseResult TextWithoutCharacterName { get; internal set; }
        public string CharacterName { get; internal set; }
        public string[] Metadata { get; internal set; }
    }

    public class DialogueOption
    {
        public int DialogueOptionID { get; internal set; }
        public LocalizedLine Line { get; internal set; }
        public bool IsAvailable { get; internal set; }
    }

    public struct LineCancellationToken
    {
        public CancellationToken NextLineToken { get; internal set; }
        public CancellationToken HurryUpToken { get; internal set; }
        public readonly bool IsNextLineRequested => NextLineToken.IsCancellationRequested;
        public readonly bool IsHurryUpRequested => HurryUpToken.IsCancellationRequested;
    }

    public abstract class DialoguePresenterBase : MonoBehaviour
    {
        public List<IActionMarkupHandler> ActionMarkupHandlers { get; } = new();
        public virtual YarnTask OnDialogueStartedAsync() => YarnTask.CompletedTask;
        public virtual YarnTask OnDialogueCompleteAsync() => YarnTask.CompletedTask;
        public virtual YarnTask RunLineAsync(LocalizedLine line, LineCancellationToken token) => YarnTask.CompletedTask;
        public virtual YarnTask<DialogueOption> RunOptionsAsync(DialogueOption[] dialogueOptions, CancellationToken cancellationToken) =>
            DialogueRunner.NoOptionSelected;
    }

    public interface IActionMarkupHandler
    {
        void OnPrepareForLine(MarkupParseResult line, TMP_Text text);
        void OnLineDisplayBegin(MarkupParseResult line, TMP_Text text);
        YarnTask OnCharacterWillAppear(int currentCharacterIndex, MarkupParseResult line, CancellationToken cancellationToken);
        void OnLineDisplayComplete();
        void OnLineWillDismiss();
    }

    public abstract class ActionMarkupHandler : MonoBehaviour, IActionMarkupHandler
    {
        public abstract void OnPrepareForLine(MarkupParseResult line, TMP_Text text);
        public abstract void OnLineDisplayBegin(MarkupParseResult line, TMP_Text text);
        public abstract YarnTask OnCharacterWillAppear(int currentCharacterIndex, MarkupParseResult line, CancellationToken cancellationToken);
        public abstract void OnLineDisplayComplete();
        public abstract void OnLineWillDismiss();
    }

    /// <summary>Holds the typewriter for the milliseconds of each `[pause=ms/]` when it reaches that character.</summary>
    public sealed class PauseEventProcessor : IActionMarkupHandler
    {
        readonly Dictionary<int, int> _pauses = new();

        public void OnPrepareForLine(MarkupParseResult line, TMP_Text text)
        {
            _pauses.Clear();
            foreach (var attribute in line.Attributes ?? new List<MarkupAttribute>())
                if (attribute.Name == "pause" && attribute.TryGetProperty("pause", out int ms))
                    _pauses[attribute.Position] = _pauses.GetValueOrDefault(attribute.Position) + ms;
        }
        public void OnLineDisplayBegin(MarkupParseResult line, TMP_Text text) { }
        public YarnTask OnCharacterWillAppear(int currentCharacterIndex, MarkupParseResult line, CancellationToken cancellationToken) =>
            _pauses.TryGetValue(currentCharacterIndex, out int ms) ? YarnTask.Delay(ms, cancellationToken) : YarnTask.CompletedTask;
        public void OnLineDisplayComplete() { }
        public void OnLineWillDismiss() => _pauses.Clear();
    }

    /// <summary>One option button: shows its option's text; a click (OnPointerClick) or submit while selected answers it.</summary>
    public class OptionItem : Selectable, IPointerClickHandler, ISubmitHandler, IPointerEnterHandler
    {
        [SerializeField] TextMeshProUGUI text = null;
        DialogueOption _option;

        public YarnTaskCompletionSource<DialogueOption> OnOptionSelected;
        public CancellationToken completionToken;
        public bool IsHighlighted { get; private set; }

        public DialogueOption Option
        {
            get => _option;
            set
            {
                _option = value;
                IsHighlighted = false;
                TMP_Text label = text != null ? text : GetComponentInChildren<TMP_Text>(true);
                if (label != null && value != null) label.text = value.Line.TextWithoutCharacterName.Text;
            }
        }

        public override void Select()
        {
            base.Select();
            foreach (var sibling in transform.parent != null ? transform.parent.GetComponentsInChildren<OptionItem>() : new[] { this })
                sibling.IsHighlighted = false;
            IsHighlighted = true;
        }

        public void OnPointerClick(PointerEventData eventData) => Choose();
        public void OnSubmit(BaseEventData eventData) => Choose();
        public void OnPointerEnter(PointerEventData eventData) => Select();

        void Choose()
        {
            if (completionToken.IsCancellationRequested || _option == null || !_option.IsAvailable) return;
            OnOptionSelected?.TrySetResult(_option);
        }
    }

    public static class Effects
    {
        /// <summary>Fades the group's alpha over the duration in frames of virtual time; ends on the target value.</summary>
        public static async YarnTask FadeAlphaAsync(CanvasGroup group, float from, float to, float fadeTime, CancellationToken stopToken = default)
        {
            if (group == null) return;
            group.alpha = from;
            for (float elapsed = 0; elapsed < fadeTime && !stopToken.IsCancellationRequested;)
            {
                await YarnTask.Yield();
                elapsed += Time.deltaTime;
                group.alpha = Mathf.Lerp(from, to, elapsed / fadeTime);
            }
            group.alpha = to;
        }
    }
}
