// Stand-in for UnityEngine.Rendering's Volume (post-processing): it holds its weight, priority and profile.
namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject { }

    public class Volume : MonoBehaviour
    {
        float _weight = 1f;
        public float weight { get => _weight; set => _weight = Mathf.Clamp01(value); }
        public float priority { get; set; }
        public bool isGlobal { get; set; } = true;
        public float blendDistance { get; set; }
        public VolumeProfile sharedProfile { get; set; }
        public VolumeProfile profile
        {
            get => sharedProfile;
            set => sharedProfile = value;
        }
    }
}
