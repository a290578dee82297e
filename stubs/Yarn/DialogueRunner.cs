// Stand-in for Yarn Spinner's DialogueRunner (Yarn.Unity): starts and stops dialogue, raising onDialogueStart and
// onDialogueComplete, with IsDialogueRunning between them.
using UnityEngine;
using UnityEngine.Events;

namespace Yarn.Unity
{
    public partial class DialogueRunner : MonoBehaviour
    {
        public UnityEvent onDialogueStart = new UnityEvent();
        public UnityEvent onDialogueComplete = new UnityEvent();
        public bool IsDialogueRunning { get; private set; }

        public void StartDialogue(string nodeName)
        {
            IsDialogueRunning = true;
            onDialogueStart.Invoke();
        }

        public void Stop()
        {
            if (!IsDialogueRunning) return;
            IsDialogueRunning = false;
            onDialogueComplete.Invoke();
        }
    }
}
