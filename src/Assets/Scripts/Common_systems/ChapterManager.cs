/*
 * Turns a one-based chapter choice into a configured chapter's scene names and FMOD bank. It loads
 * the bank and passes the scenes to the Director, which then loads the intro scene. On Start it
 * asks the Director for the last loaded chapter index and unloads that chapter's bank.
 */
using FMODUnity;
using UnityEngine;

[System.Serializable]
public class Chapter
{
    /// <summary>
    /// Scene names are passed to the Director in the order intro, main, ending.
    /// </summary>
    public string intro;
    public string main;
    public string ending;
    /// <summary>
    /// The StudioBankLoader on this object is loaded when the chapter is selected, and unloaded by
    /// a later Start that sees this chapter as the last loaded one; it may be null.
    /// </summary>
    public GameObject bank;
}

public class ChapterManager : MonoBehaviour
{
    [Header("Chapter scene names")]
    [SerializeField] private Chapter[] _chapters;

    private Director _director;

    private void Start()
    {
        _director = FindFirstObjectByType<Director>();
        if (_director == null)
        {
            ConDebug.LogError("No director in scene!");
            this.enabled = false;
            return;
        }

        if (_chapters.Length == 0)
        {
            ConDebug.LogError("No chapters setup.");
            this.enabled = false;
            return;
        }

        // Unload the FMOD bank of the chapter we just came from.
        if (_director != null)
        {
            // The index is checked against the zero-based array range. Any value outside it, such
            // as a negative one, leaves every bank loaded.
            int lastLoadedIdx = _director.GetLastLoadedChapterIdx();
            if (lastLoadedIdx >= 0 && lastLoadedIdx < _chapters.Length)
            {
                ConDebug.Log($"Unloading banks for chapter {lastLoadedIdx}.");
                _chapters[lastLoadedIdx].bank?.GetComponent<StudioBankLoader>()?.Unload();
            }
        }
    }

    public void SelectChapter(int idx)
    {
        // idx is one-based: with three chapters, 1 to 3 pass and 0 is rejected.
        if (idx <= 0 || idx > _chapters.Length)
        {
            ConDebug.LogError("Invalid chapter index.");
            return;
        }

        if (_director == null)
        {
            _director = FindFirstObjectByType<Director>();
            if (_director == null)
            {
                ConDebug.LogError("Missing director.");
                return;
            }
        }

        // Convert to zero-based: a selection of 1 reads _chapters[0] and passes 0 to the Director.
        idx--;

        ConDebug.Log($"Loading bank for chapter {idx}, {(_chapters[idx].bank != null ? _chapters[idx].bank.name : null)}");
        _chapters[idx].bank?.GetComponent<StudioBankLoader>()?.Load();

        // SetUpChapter receives the scenes and the zero-based index before LoadIntroScene is asked
        // to load the intro.
        _director.SetUpChapter(_chapters[idx].intro, _chapters[idx].main, _chapters[idx].ending, idx);
        _director.LoadIntroScene();
    }
}
