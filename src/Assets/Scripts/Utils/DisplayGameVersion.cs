/*
 * Shows the application version as text after a configurable prefix. It keeps one instance that
 * survives scene loads. In Awake, later copies destroy themselves, and so does any copy with
 * _showVersion turned off.
 */
using TMPro;
using UnityEngine;

public class DisplayGameVersion : MonoBehaviour
{
    [SerializeField] private string _prefix = "v. ";
    [SerializeField] private bool _showVersion = true;
    [SerializeField] private TMP_Text _versionText;
    private static DisplayGameVersion _instance;

    private void Awake()
    {
        // This check runs before registration, so a copy that hides the version never becomes the
        // kept instance.
        if (!_showVersion)
        {
            Destroy(gameObject);
            return;
        }

        if (_versionText == null)
        {
            _versionText = GetComponentInChildren<TMP_Text>();
        }
        
        // The static field holds the first instance to reach this point, and DontDestroyOnLoad
        // keeps that instance across scenes.
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if(_instance != this)
        {
            Destroy(gameObject);
            return;
        }
    }

    private void OnValidate()
    {
    }


    private void Start()
    {
        UpdateVersionText();
    }

    private void UpdateVersionText()
    {
        if (_versionText != null)
        {
            // Application.version is the version string from the project's player settings.
            _versionText.text = _prefix + Application.version;
        }
    }

    public void SetPrefix(string newPrefix)
    {
        _prefix = newPrefix;
        // The text is refreshed at once, so a new prefix shows without waiting for Start.
        UpdateVersionText();
    }

}
