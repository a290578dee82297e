// Stand-in for UnityEngine.Vector4, as far as the UI stand-ins need it (TMP_Text.margin: left, top, right, bottom).
namespace UnityEngine
{
    [System.Serializable]
    public partial struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }
}
