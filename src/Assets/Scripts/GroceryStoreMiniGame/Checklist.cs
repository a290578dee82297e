/*
 * Tracks how many of each grocery has been collected against a required amount, and shows the list
 * as a paper UI that fades in and out. Awake builds two dictionaries with the same grocery keys:
 * one holding collected counts that start at zero, and one holding the required amounts. It also
 * spawns one slightly tilted text row per entry. AddItem and RemoveItem change a count and add or
 * strip the picked-up tag on that row exactly when the count crosses its requirement. After each
 * add, the whole list is checked, and the finished event fires when every count meets its target.
 * OpenInventory and CloseInventory share the open flag, so repeated calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Used as a class to hold the building checklist.
/// </summary>
public class Checklist : MonoBehaviour, IInventory
{
    /// <summary>
    /// Each itemID must be unique, because Awake adds entries with Dictionary.Add, which throws on
    /// a duplicate key.
    /// </summary>
    [SerializeField] ChecklistEntry[] _checklistConstructor;

    /// <summary>
    /// Collected count per grocery. Only groceries listed in the entries have a key, so AddItem
    /// ignores any other grocery.
    /// </summary>
    Dictionary<Groceries, int> _checklist;
    Dictionary<Groceries, int> _checklistRef;

    /// <summary>
    /// Filled only when the canvas group, layout group and prefab are all set. Lookups use
    /// TryGetValue, so a checklist without UI still counts items.
    /// </summary>
    Dictionary<Groceries, TMP_Text> _itemsUI;

    [SerializeField] UnityEvent _onFinished;

    #region UI

    [Header("UI")]
    [SerializeField] CanvasGroup _canvasGroup;
    [SerializeField] Transform _vertLayoutGroup;
    [SerializeField] GameObject _itemUIPrefab;
    [SerializeField] float _fadeDuration;
    [SerializeField] Ease _fadeEase = Ease.InCubic;
    /// <summary>
    /// Added in front of a finished row and later removed by its length, so it must not change
    /// between those calls. The default is TextMeshPro's strikethrough tag.
    /// </summary>
    [SerializeField] string _pickedUpTag = "<s>";
    bool _open;
    /// <summary>
    /// Incremented each time OpenInventory actually opens the list.
    /// </summary>
    int _inventoryOpened;
    #endregion

    #region Sounds
    [Header("Sounds")]
    [SerializeField] SoundSource _dropSound;
    [SerializeField] SoundSource _paperSound;
    #endregion

    /// <summary>
    /// Simple awake function constructing the dictionary from the serialized entries and checking for null values.
    /// </summary>
    void Awake()
    {
        // An empty list disables the object and returns before the dictionaries exist, so every
        // other method would meet null dictionaries on it.
        if (_checklistConstructor.Length == 0)
        {
            ConDebug.LogError("Empty checklist!");
            gameObject.SetActive(false);
            return;
        }
        _checklist = new Dictionary<Groceries, int>();
        _checklistRef = new Dictionary<Groceries, int>();
        _itemsUI = new Dictionary<Groceries, TMP_Text>();
        foreach (ChecklistEntry entry in _checklistConstructor)
        {
            _checklist.Add(entry.itemID, 0);
            _checklistRef.Add(entry.itemID, entry.amount);

            if (_canvasGroup != null && _vertLayoutGroup != null && _itemUIPrefab != null)
            {
                GameObject obj = Instantiate(_itemUIPrefab);
                obj.transform.SetParent(_vertLayoutGroup, false);
                obj.transform.SetAsLastSibling();
                TMP_Text txt = obj.GetComponent<TMP_Text>();
                if (txt != null)
                {
                    txt.text = entry.romaName ?? "";
                }
                obj.name = entry.romaName;
                // Tilts each row by a random angle between -3 and 3 degrees around Z.
                obj.transform.localRotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-3f, 3f));
                _itemsUI.Add(entry.itemID, txt);
            }
        }

        if (_canvasGroup != null)
        {
            Button b = _canvasGroup.GetComponent<Button>();
            if (b != null)
            {
                // Clicking the list's own canvas closes it.
                b.onClick.AddListener(CloseInventory);
            }
            // Closes once instantly at start. The duration is zeroed and _open is forced true so
            // CloseInventory's guard passes, then the configured duration is restored for later
            // fades. The paper sound plays here as well.
            float fdur = _fadeDuration;
            _fadeDuration = 0f;
            _open = true;
            CloseInventory();
            _fadeDuration = fdur;
        }
    }

    public void OpenInventory()
    {
        if (_open)
        {
            return;
        }

        _open = true;
        _inventoryOpened++;
        // Interaction is enabled only after the fade-in completes.
        _canvasGroup.DOFade(1f, _fadeDuration).SetEase(_fadeEase).OnComplete(()=>
        {
            _canvasGroup.interactable = true;
            _canvasGroup.blocksRaycasts = true;
        });
        PlayPaperSound();
    }

    public void CloseInventory()
    {
        if (!_open)
        {
            return;
        }

        _open = false;
        // Killing the running fade-in stops its OnComplete from re-enabling interaction after the
        // list has closed.
        _canvasGroup.DOKill();
        _canvasGroup.DOFade(0f, _fadeDuration).SetEase(_fadeEase);
        PlayPaperSound();
        _canvasGroup.interactable = false;
        _canvasGroup.blocksRaycasts = false;
    }

    private void PlayDropSound()
    {
        if (_dropSound != null)
        {
            _dropSound.PlaySound();
        }
    }

    private void PlayPaperSound()
    {
        if (_paperSound != null)
        {
            _paperSound.PlaySound();
        }
    }

    public bool AddItem(ItemOld item)
    {
        bool result = false;
        // The int id is cast to a grocery. An unlisted id still plays the drop sound but returns
        // false.
        Groceries key = (Groceries)item.GetItemID();
        PlayDropSound();
        if (_checklist.ContainsKey(key))
        {
            _checklist[key] += 1;
            result = true;

            // The tag is added only on the add that makes the count equal the requirement. With
            // amount 2, the second add strikes the row, and a third leaves it unchanged.
            if (_checklist[key] == _checklistRef[key] && _itemsUI.TryGetValue(key, out TMP_Text txt) && txt != null)
            {
                txt.text = _pickedUpTag + txt.text;
            }
        }

        // Runs after every add, including adds of unlisted items, so once all targets are met the
        // event fires again on each further add.
        if (CheckItems() && _onFinished != null)
        {
            _onFinished.Invoke();
        }

        return result;
    }

    public bool CheckItem(int id)
    {
        if (!_checklist.ContainsKey((Groceries)id))
        {
            return false;
        }

        // Collecting more than required still counts as complete.
        return _checklist[(Groceries)id] >= _checklistRef[(Groceries)id];
    }

    public bool CheckItems(List<int> ids)
    {
        // An empty id list returns true. The loop stops at the first incomplete id.
        bool result = true;
        foreach (int id in ids)
        {
            result = CheckItem(id);
            if (!result)
            {
                break;
            }
        }
        return result;
    }

    public bool CheckItems()
    {
        bool result = true;
        foreach (KeyValuePair<Groceries, int> entry in _checklist)
        {
            result = CheckItem(entry.Key.GetBackingValue());
            if (!result)
            {
                break;
            }
        }
        return result;
    }

    public bool RemoveItem(int id)
    {
        bool result = false;
        // Counts never drop below zero; removing an item with no count returns false.
        if (_checklist.ContainsKey((Groceries)id) && _checklist[(Groceries)id] > 0)
        {
            // The tag is stripped only when the count equals the requirement before the decrement,
            // mirroring AddItem. With amount 2 and count 2 the row is unstruck and the count drops
            // to 1. With count 3 the row keeps its tag.
            if (_checklist[(Groceries)id] == _checklistRef[(Groceries)id] && _itemsUI.TryGetValue((Groceries)id, out TMP_Text txt) && txt != null)
            {
                txt.text = txt.text.Substring(_pickedUpTag.Length);
            }
            _checklist[(Groceries)id] -= 1;
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Print all entries into a string.
    /// </summary>
    public string PrintChecklist()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Checklist:");
        foreach (KeyValuePair<Groceries, int> entry in _checklist)
        {
            sb.AppendFormat("Entry {0} has been collected {1} times out of {2}.\n", entry.Key, entry.Value, _checklistRef[entry.Key]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Find an inventory by its name.
    /// </summary>
    public static Checklist FindInventory(string name)
    {
        // Searches only active checklists, matched by GameObject name. The first match in an
        // unspecified order is returned, or null if none match.
        Checklist[] inventories = GameObject.FindObjectsByType<Checklist>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (Checklist i in inventories)
        {
            if (i.name == name)
            {
                return i;
            }
        }
        return null;
    }
}


/// <summary>
/// Constructor for entries in the checklist, used to construct the default dictionaries.
/// </summary>
[Serializable]
public class ChecklistEntry
{
    public Groceries itemID;
    /// <summary>
    /// Limits the inspector value to between 1 and 10.
    /// </summary>
    [Range(1, 10)]
    public int amount;
    public string romaName;

    public ChecklistEntry(Groceries id)
    {
        itemID = id;
    }

    /// <summary>
    /// Entries are equal when their itemID matches, whatever their amount or name, and GetHashCode
    /// agrees with this.
    /// </summary>
    public override bool Equals(object obj)
    {
        ChecklistEntry other = obj as ChecklistEntry;
        return other != null && other.itemID == itemID;
    }

    public override int GetHashCode()
    {
        return itemID.GetHashCode();
    }
}
