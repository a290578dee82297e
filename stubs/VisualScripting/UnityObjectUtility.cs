// Stand-in for Visual Scripting's UnityObjectUtility (Unity.VisualScripting): tells a destroyed object from a null one.
namespace Unity.VisualScripting
{
    public static class UnityObjectUtility
    {
        public static bool IsDestroyed(this UnityEngine.Object target) => !ReferenceEquals(target, null) && target == null;
    }
}
