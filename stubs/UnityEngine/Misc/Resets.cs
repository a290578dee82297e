// Stand-in engine services' reset step: what the engine stand-in keeps between frames outside the objects goes
// back to a fresh player's state when the host resets the engine.
namespace UnityEngine
{
    internal static partial class Modules
    {
        static partial void ResetRendering()
        {
            Screen.Reset();
            GUI.Reset();
        }

        static partial void ResetPlatform()
        {
            Application.OpenedUrls.Clear();
            Application.platform = RuntimePlatform.WindowsPlayer;
            Application.isMobilePlatform = false;
            Application.targetFrameRate = -1;
            QualitySettings.SetQualityLevel(2);
            QualitySettings.shadowDistance = 50f;
            Unity.Profiling.ProfilerRecorder.Values.Clear();
            AudioSource.PlayedAtPoint.Clear();
            AI.NavMesh.Added.Clear();
            Unity.AI.Navigation.NavMeshModifier.activeModifiers.Clear();
        }
    }
}
