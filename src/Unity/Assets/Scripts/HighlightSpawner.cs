/*
 * Creates interaction highlight UI from a prefab under a container. It swaps in a sprite looked up
 * by interaction type and passes on the inspector's alpha, ease and visibility-change settings.
 */
using System.Collections.Generic;
using UnityEngine;

public class HighlightSpawner : MonoBehaviour
{
    [Header("Visibility settings")]
    [SerializeField, Range(0, 1), Tooltip("Lowest possible visibility of highlight in relation to player")] private float _lowestAlpha = 0.2f;
    [SerializeField, Range(1, 10), Tooltip("The easing power of visibility change from position of highlight in relation to player")] private int _easePower = 2;
    [SerializeField, Range(0, 1), Tooltip("Used when toggling visbility on and off, when changing states from disabled control and to")] private float _visibilityChangeDuration = 0.1f;

    [SerializeField] private Transform _container;
    [SerializeField] private GameObject _highlightPrefab;
    [SerializeField] private InteractionSprite[] _interactionsSource;
    private Dictionary<Enums.InteractionType, Sprite> _interactions;

    public GameObject HighlightPrefab => _highlightPrefab;

    private void Awake()
    {
        if(_container == null)
        {
            _container = transform;
        }

        // Without sources, _interactions stays null and spawned highlights keep the prefab's
        // sprite.
        if(_interactionsSource is null || _interactionsSource.Length == 0)
        {
            return;
        }

        _interactions = new Dictionary<Enums.InteractionType, Sprite>();
        foreach (var inter in _interactionsSource)
        {
            // Dictionary.Add throws on a repeated interaction type, so each type may appear only
            // once.
            _interactions.Add(inter.interactionType, inter.sprite);
        }
    }

    public InteractableUI SpawnHighlight(Enums.InteractionType interaction)
    {
        if (HighlightPrefab == null)
        {
            ConDebug.LogError("Highlight spawner is missing prefab!");
            return null;
        }

        // The prefab must carry an InteractableUI component for the calls below.
        InteractableUI toReturn = Instantiate(_highlightPrefab, _container).GetComponent<InteractableUI>();

        // Types with no entry keep the prefab's sprite.
        if (_interactions is not null && _interactions.ContainsKey(interaction))
        {
            toReturn.ChangeSprite(_interactions[interaction]);
        }
        toReturn.SetUpAlpha(_lowestAlpha, _easePower);
        toReturn.SetUpVisibilityChange(_visibilityChangeDuration);
        return toReturn;
    }

    [System.Serializable]
    public struct InteractionSprite
    {
        public Enums.InteractionType interactionType;
        public Sprite sprite;
    }
}
