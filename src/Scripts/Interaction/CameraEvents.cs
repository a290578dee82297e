/*
 * Lets Yarn switch the live Cinemachine camera by tag through a single switchCamera command.
 * SwitchToCamera caches the CinemachineBrain from the main camera, then looks the tag up first in
 * the inspector list and then among scene objects with that Unity tag. Switching is done only by
 * deactivating the brain's currently active CinemachineCamera GameObject and activating the chosen
 * one.
 */
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using Yarn.Unity;

/*This class allows us via tags switch to different cameras as ordered in yarn file.

  Please note that we want to use this class mainly for scripted events, not for the standard! Use Cinemachine brain instead!
  Cameras are expected to have unique tags for distinction purposes.
 */
public class CameraEvents : YarnEvents
{
    /// <summary>
    /// Pairs a lookup string with a camera; the string is compared against the command argument
    /// before any scene tag search.
    /// </summary>
    [System.Serializable]
    public class OperableCamera
    {
        [SerializeField] private string _cameraTag;
        [SerializeField] private CinemachineCamera _cinCamera;

        public string CameraTag => _cameraTag;
        public CinemachineCamera CinCamera => _cinCamera;
    }

    [SerializeField]
    [Tooltip("We know that we will be operating these cameras and want to pre save them.")]
    private List<OperableCamera> _operableCameras;

    private CinemachineBrain _brain;

    protected override void RegisterEvents()
    {
        if (_dialogueRunners.Length == 0) return;
        foreach (DialogueRunner dr in _dialogueRunners)
		{
            dr.AddCommandHandler<string>("switchCamera", SwitchToCamera);
        }
    }

    protected override void UnRegisterEvents()
    {
        if (_dialogueRunners.Length == 0) return;
        foreach (DialogueRunner dr in _dialogueRunners)
        {
            dr.RemoveCommandHandler("switchCamera");
        }
    }

    public void SwitchToCamera(string camTag)
    {
        // The brain is cached after the first successful lookup and looked up again on each call
        // while it is still null.
        if (_brain == null)
            _brain = Camera.main.GetComponent<CinemachineBrain>();

        if (_brain == null)
        {
            ConDebug.LogError("No cinemachinebrain on main camera. Therefore we cant operate cinemachine cameras correctly.");
            return;
        }

        FindCamera(camTag, out CinemachineCamera cinCamera);

        if (cinCamera == null)
        {
            GameObject obj = GameObject.FindWithTag(camTag);
            if (obj != null && obj.GetComponent<CinemachineCamera>())
            {
                cinCamera = obj.GetComponent<CinemachineCamera>();
            }
        }

        if (cinCamera == null)
		{
            ConDebug.LogError("There's no such camera with tag " + camTag + " saved in CameraEvents, or tagged in scene.");
            return;
		}

        // ActiveVirtualCamera is cast to CinemachineCamera, so an active camera of another type is
        // left enabled; if the target is already active, it is disabled and then re-enabled,
        // ending active.
        CinemachineCamera cinemachineCamera = _brain.ActiveVirtualCamera as CinemachineCamera;
        if (cinemachineCamera != null) cinemachineCamera.gameObject.SetActive(false);
        cinCamera.gameObject.SetActive(true);
    }

    private void FindCamera(string camTag, out CinemachineCamera camera)
    {
        //Saved cameras...
        if (_operableCameras == null)
        {
            camera = null;
            return;
        }

        // Find returns the first entry with a matching tag, so a repeated tag resolves to the
        // earlier camera.
        OperableCamera oCam = _operableCameras.Find(x => x.CameraTag == camTag);
        camera = oCam == null ? null : oCam.CinCamera;
    }
}
