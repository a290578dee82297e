using UnityEngine;

public class LeaveClothingScene : MonoBehaviour
{
    /// <summary>
    /// Set to a button to exit clothing scene
    /// </summary>
    public void LeaveScene()
    {
        // Found at click time rather than referenced. Without one, the button only logs.
        ClothingChapterManager clothingManager = FindAnyObjectByType<ClothingChapterManager>();
        if (clothingManager == null)
        {
            ConDebug.LogError($"{name} couldn't find ClothingChapterManager in scene! Can't leave without it.");
            return;
        }

        clothingManager.LoadNextScene();
    }

}
