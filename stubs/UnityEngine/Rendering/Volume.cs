// Stand-in for UnityEngine.Rendering's Volume (post-processing): it holds its weight, priority and profile.
namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject { }

    public class Volume : MonoBehaviour
    {
        public float weight { get; set; } = 1f;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
        public VolumeProfile profile
        {
            get => sharedProfile;
            set => sharedProfile = value;
        }
    }
}
