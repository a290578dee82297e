/*
 * Opens a configured web address when the attached Button is clicked, and prepends an https scheme
 * when the address lacks one.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class OpenURLButton : MonoBehaviour
{
    [SerializeField] private string url = "https://example.com";

    private void Awake()
    {
        var button = GetComponent<Button>();
        // OpenLink is also public, so an inspector event can call it as well.
        button.onClick.AddListener(OpenLink);
    }

    public void OpenLink()
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            Debug.LogWarning("OpenURLButton: URL is empty.");
            return;
        }

        var cleanUrl = url;
        if (!cleanUrl.StartsWith("http://") && !cleanUrl.StartsWith("https://"))
        {
            cleanUrl = "https://" + cleanUrl;
        }

        Application.OpenURL(cleanUrl);
    }
}
