using UnityEngine;
using UnityEngine.UI;

public static class Extensions
{
    /// <summary>
    /// A null image is ignored, and only alpha changes.
    /// </summary>
    public static void SetTransparency(this Image image, float transparency)
    {
        if (image != null)
        {
            var color = image.color;
            color.a = transparency;
            image.color = color;
        }
    }

    //Method counts how many corners of RectTransform are visible from Camera
    //> 0 - at least one
    //== 4 - all four
    private static int CountCornersVisibleFrom(this RectTransform rectTransform, Camera camera)
    {
        // Bounds are the whole screen in pixels. Contains tests only x and y of each screen point,
        // and depth is not checked.
        Rect screenBounds = new Rect(0f, 0f, Screen.width, Screen.height);
        Vector3[] objectCorners = new Vector3[4];
        rectTransform.GetWorldCorners(objectCorners);
        int visibleCorners = 0;

        foreach (var corner in objectCorners)
        {
            var tempScreenSpaceCorner = camera.WorldToScreenPoint(corner);
            if (screenBounds.Contains(tempScreenSpaceCorner))
            {
                visibleCorners++;
            }
        }

        return visibleCorners;
    }

    public static bool IsFullyVisibleFrom(this RectTransform rectTransform, Camera camera)
    {
        return CountCornersVisibleFrom(rectTransform, camera) == 4;
    }

    //Method checks if any of the corners of RectTransform is visible from Camera
    public static bool IsVisibleFrom(this RectTransform rectTransform, Camera camera)
    {
        return CountCornersVisibleFrom(rectTransform, camera) > 0;
    }
}
