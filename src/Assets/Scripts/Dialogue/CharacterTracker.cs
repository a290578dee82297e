using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

/// <summary>
/// Helps with locating character make sure there is always only single instance of character in game and provides rest of the classes with needed data of current character.
/// </summary>
public class CharacterTracker : MonoBehaviour {
    /// <summary>
    /// Dictionary of saved characters, stored under their IDs and never removed.
    /// </summary>
    private Dictionary<CharacterID.ID, Character> _characters = new Dictionary<CharacterID.ID, Character>();

    /// <summary>
    /// Folder path for sprites for dialogue.
    /// </summary>
    [Header("String refs")]
    [SerializeField] private string _resourceFolderPath = "Sprites-Dialogue-";
    /// <summary>
    /// Enum for current environment, when loading sprites for dialogue we also need to know environment the character is in.
    /// </summary>
    [SerializeField] private Environment _currentEnviro;
    /// <summary>
    /// Mapping of saved loaded character ids and their dictionary of emotion keys and actual sprites to load.
    /// </summary>
    private Dictionary<CharacterID.ID, Dictionary<string, Sprite>> _dialogueSprites = new Dictionary<CharacterID.ID, Dictionary<string, Sprite>>();

    /// <summary>
    /// Holds the mapping of localized name directory to character id. Loaded on wake up.
    /// At one locale thare can only by one character.
    /// </summary>
    private Dictionary<LocaleIdentifier, Dictionary<string, CharacterID.ID>> _locDir = new Dictionary<LocaleIdentifier, Dictionary<string, CharacterID.ID>>();
    /// <summary>
    /// List of all locales for which we will bee keeping the map of character names to ID's.
    /// </summary>
    private List<LocaleIdentifier> _availableLocales = new List<LocaleIdentifier>();

    /// <summary>
    /// List of characters to be preloaded when the tracker wakes up.
    /// </summary>
    [SerializeField] private List<Character> _preloadCharacters;

    /// <summary>
    /// Enum showing environments used to load different sprites for characters.
    /// </summary>
    public enum Environment {
        Club,
        Shop,
        Summer,
        Flat
    }

    /// <summary>
    /// Called when tracker wakes up.
    /// </summary>
    public void Awake() {
        // Preloading happens in Awake so the name maps exist before other objects' Start runs.
        // Lookups also call PreloadCharacters again if the current locale has no map yet.
        PreloadCharacters();
    }

    /// <summary>
    /// Function which preloads characters on wake up and makes entries in the dictionaries.
    /// </summary>
    private void PreloadCharacters() {
        // ensure that everything is instantiated
        if(_characters == null) {
            _characters = new Dictionary<CharacterID.ID, Character>();
        }
        if(_locDir == null) {
            _locDir = new Dictionary<LocaleIdentifier, Dictionary<string, CharacterID.ID>>();
        }
        if(_availableLocales == null) {
            _availableLocales = new List<LocaleIdentifier>();
        }
        
        // fill up the available locales
        List<LocaleIdentifier> possibleActiveLocales = new List<LocaleIdentifier> {
            new LocaleIdentifier(SystemLanguage.English),
            new LocaleIdentifier(SystemLanguage.Czech)
        };

        foreach (var possibleLocale in possibleActiveLocales) {
            // A locale listed here but not set up in the localization settings is left out. Its
            // character names are then never mapped, and lookups in it return None.
            if(LocalizationSettings.AvailableLocales.GetLocale(possibleLocale) == null) {
                ConDebug.LogError("Missing locale " + possibleLocale.ToString() + " in available locales.");
                continue;
            }
            _availableLocales.Add(possibleLocale);
        }

        // fill locDir
        foreach (var locale in _availableLocales) {
            // Every supported locale gets a map, even an empty one. GetCharacterIdFromName treats
            // a missing map as "not preloaded".
            _locDir[locale] = new Dictionary<string, CharacterID.ID>();
        }

        // preload the characters
        if (_preloadCharacters != null && _preloadCharacters.Count > 0) {
            foreach (var character in _preloadCharacters) {
                // The character is mapped first, then its sprites are loaded. Sprite loading uses
                // the environment set at this moment, so a later change to _currentEnviro does not
                // reload characters that are already cached.
                LoadCharacter(character);
                LoadDialogueSpritesFromId(character.GetCharacterID());
            }
        }
    }

    /// <summary>
    /// Function which loads single character into _characters and fills _locDir.
    /// </summary>
    /// <param name="character"></param>
    private void LoadCharacter(Character character) {

        // A second character with the same ID replaces the first; it is never removed.
        _characters[character.GetCharacterID()] = character;

        foreach(var locale in _availableLocales) {
            if (!_locDir.ContainsKey(locale)) {
                ConDebug.LogWarning("Locale " + locale.ToString() + " should already have its dictionary initiated. This shouldnt happen.");
                _locDir[locale] = new Dictionary<string, CharacterID.ID>();
            }

            // Names are keyed per locale. If two characters share a localized name in one locale,
            // the one loaded last wins.
            _locDir[locale][character.GetLocalizedName(locale)] = character.GetCharacterID();
        }

    }

    /// <summary>
    /// Function which completely loads sprites for one character.
    /// </summary>
    /// <param name="chid"></param>
    private void LoadDialogueSpritesFromId(CharacterID.ID chid) {
        // we dont want to overwrite existing data
        if (_dialogueSprites.ContainsKey(chid)) {
            // An existing entry is never overwritten. Even an empty entry counts as loaded.
            ConDebug.LogError("This shouldnt happen. Trying to add dialogue sprites for character with id " + chid.ToString() + ", even though we already made an entry for that.");
            return;
        }

        ConDebug.Log("Adding emotions for character with id " + chid.ToString() + ".");
        // The entry is added before loading. A character with no sprites is therefore remembered
        // as empty and not searched for again.
        _dialogueSprites.Add(chid, new Dictionary<string, Sprite>());

        // create complete path
        string resourcePath = _resourceFolderPath + chid.ToString() + "-" + _currentEnviro.ToString() + "-";
        // Dashes become path segments. For example, "Sprites-Dialogue-" + id + "-Club-" splits
        // into Sprites, Dialogue, id, Club and an empty last piece, which Path.Combine drops. A
        // dash inside the folder setting also splits it.
        resourcePath = Path.Combine(resourcePath.Split("-"));

        // load resources
        Sprite[] dialogueSpritesList = Resources.LoadAll<Sprite>(resourcePath);
        // No sprites is not an error. The empty dictionary stays, and callers see a count of 0.
        if (dialogueSpritesList == null || dialogueSpritesList.Length == 0) {
            ConDebug.LogWarning("No sprites for the character of id " + chid.ToString() + ".Loading from path " + resourcePath + ".");
            return;
        }

        foreach (var sprite in dialogueSpritesList) {
            // Sprite names act as emotion keys. They must be unique under one path, because
            // Dictionary.Add throws on a repeated key.
            _dialogueSprites[chid].Add(sprite.name, sprite);
        }
    }

    /// <summary>
    /// Function which loads sprites for specified character if it is not loaded yet. Returns if the character has any loaded (there might be none).
    /// </summary>
    /// <param name="charName"></param>
    /// <returns></returns>
    public bool LoadDialogueSpritesFromName(string charName) {
        // check if character name is valid
        CharacterID.ID chId = GetCharacterIdFromName(charName);
        // None is the "unknown name" result of GetCharacterIdFromName.
        if (chId == CharacterID.ID.None) {
            return false;
        }

        // check if the character exists already
        if (!_dialogueSprites.ContainsKey(chId)) {
            // Once this runs the entry always exists, so the count check below cannot miss the
            // key.
            LoadDialogueSpritesFromId(chId);
        }

        // is there anything in the dictionary
        return _dialogueSprites[chId].Count > 0;
    }

    /// <summary>
    /// Function which gets specific sprite to be rendered.
    /// </summary>
    /// <param name="charName"></param>
    /// <param name="emotionKey"></param>
    /// <param name="defaultEmotion"></param>
    /// <returns></returns>
    public Sprite GetDialogueSprite(string charName, string emotionKey, string defaultEmotion) {
        CharacterID.ID chId = GetCharacterIdFromName(charName);
        if (chId == CharacterID.ID.None) {
            return null;
        }

        // no so we need to load it
        if (!_dialogueSprites.ContainsKey(chId)) {
            // Normally the sprites were already loaded by LoadDialogueSpritesFromName while the
            // line was being prepared.
            ConDebug.LogError("No loaded sprites for character " + charName + ". Trying to load them first.");
            LoadDialogueSpritesFromId(chId);
        }

        // check if its loaded and has any sprites
        if (!_dialogueSprites.ContainsKey(chId) || _dialogueSprites[chId].Count <= 0) {
            return null;
        }

        // theres something, find either specified or default or just take whatever sprite is there
        if (_dialogueSprites[chId].ContainsKey(emotionKey)) {
            // Fallback order: the requested emotion, then the default emotion, then any sprite the
            // character has.
            return _dialogueSprites[chId][emotionKey];
        } else if (_dialogueSprites[chId].ContainsKey(defaultEmotion)) {
            return _dialogueSprites[chId][defaultEmotion];
        } else {
            // Dictionary order is not a documented guarantee, so which sprite this returns is not
            // fixed.
            return _dialogueSprites[chId].ElementAt(0).Value;
        }

    }

    /// <summary>
    /// Function which returns reference to character of given name either from tracker's memory or by searching on the scene.
    /// </summary>
    /// <param name="charName"></param>
    /// <returns></returns>
    public Character RequestCharacter(string charName) {

        // check if the character is loaded in memory
        CharacterID.ID chId = GetCharacterIdFromName(charName);
        if (chId == CharacterID.ID.None) {
            // no character could be found
            ConDebug.Log("Couldnt find character " + charName + ".");
            return null;
        }

        ConDebug.Log("Returning character's " + charName + " id: " + chId.ToString() + ".");
        // Any ID other than None came from a name that LoadCharacter registered, and LoadCharacter
        // fills _characters in the same call.
        return _characters[chId];
    }

    /// <summary>
    /// Function which returns character id of character with specific name based on the current locale.
    /// </summary>
    /// <param name="charName"></param>
    /// <returns></returns>
    private CharacterID.ID GetCharacterIdFromName(string charName) {

        // Names are looked up in the selected locale only. The same character goes by a different
        // string in each locale.
        LocaleIdentifier currentLocale = LocalizationSettings.SelectedLocale.Identifier;

        // ensure that there is anything preloaded and if not, preload
        if (_characters == null || _locDir == null || !_locDir.ContainsKey(currentLocale)) {
            ConDebug.LogWarning("Character tracker didnt preload characters. Trying to preload again...");
            PreloadCharacters();
        }

        // currently selected locale is not supported by character tracker
        if (!_locDir.ContainsKey(currentLocale)) {
            // This is reached when preloading did not create a map for the selected locale, which
            // happens when that locale is not in the list in PreloadCharacters.
            ConDebug.LogError("Current selected locale " + currentLocale.ToString() + " is not one of the ones set in code!");
            return CharacterID.ID.None;
        }

        // no character to be found
        if (!_locDir[currentLocale].ContainsKey(charName)) {
            // check scene
            Character c = Character.FindByName(charName);
            // Characters not in _preloadCharacters are found in the scene by name the first time
            // they are asked for, then kept in memory.
            if (c == null) {
                ConDebug.LogWarning("No character " + charName + " could be found in scene!");
                DebugPrintListOfSavedCharacters();
                return CharacterID.ID.None;
            }

            // got it from scene, so we can add it to memory
            LoadCharacter(c);
        }

        // This relies on the scene character being registered under this exact name in the
        // selected locale.
        return _locDir[currentLocale][charName];
    }

    /// <summary>
    /// Debug function used to print all loaded characters.
    /// </summary>
    private void DebugPrintListOfSavedCharacters() {
        if (_characters != null && _characters.Count > 0) {
            foreach (var item in _characters) {
                ConDebug.Log(string.Format("Saved character {0} under key {1}.", item.Value.name, item.Key));
            }
        }
    }

}
