/*
 * Covers switchCamera Yarn commands through CameraEvents, CameraZoom on a Cinemachine lens and on
 * orthographic cameras, and a billboard turning to face the main camera. Zoom is driven by scroll,
 * right stick and pinch. The constructor resets the engine before each test, and Dispose fails the
 * test if the engine recorded any exception, so every test also checks that nothing threw.
 * MainCamera adds a CinemachineBrain so the live Cinemachine camera drives it.
 */
using StandIn;
using Unity.Cinemachine;
using UnityEngine;
using Xunit;
using static MediaStage;

// Camera.
public class CameraTests : System.IDisposable
{
    /// <summary>
    /// xUnit disposes the class instance after each Fact; the failure message lists every recorded
    /// exception.
    /// </summary>
    public void Dispose() => Assert.True(Engine.Exceptions.Count == 0, string.Join("\n", Engine.Exceptions));

    /// <summary>
    /// xUnit builds a new instance per Fact, so each test starts from a reset engine.
    /// </summary>
    public CameraTests() => Engine.Reset();

    static Camera MainCamera(Vector3 position, Quaternion rotation)
    {
        var go = new GameObject("Main Camera") { tag = "MainCamera" };
        go.transform.SetPositionAndRotation(position, rotation);
        go.AddComponent<CinemachineBrain>();
        return go.AddComponent<Camera>();
    }

    static CinemachineCamera CinCamera(string name, int priority, bool active = true, string tag = "Untagged")
    {
        var go = new GameObject(name) { tag = tag };
        var cam = go.AddComponent<CinemachineCamera>();
        cam.Priority = priority;
        // Deactivating after setting Priority gives an inactive camera that a switch must activate
        // before it can go live.
        go.SetActive(active);
        return cam;
    }

    [Fact]
    public void SwitchCameraMakesTheSavedOrTaggedCameraLiveAndTheCurrentOneNot()
    {
        CinemachineCamera main = null, closeup = null, door = null;
        Yarn.Unity.DialogueRunner runner = null;
        Engine.Build(() =>
        {
            MainCamera(Vector3.zero, Quaternion.identity);
            main = CinCamera("MainCin", 10);
            closeup = CinCamera("Closeup", 0, active: false);
            door = CinCamera("DoorCam", 0, tag: "Door");
            // Engine.Set returns its target here, so one chain sets both fields: the tag "Closeup"
            // mapped to the inactive closeup camera.
            var saved = Engine.Set(Engine.Set(new CameraEvents.OperableCamera(), "_cameraTag", "Closeup"), "_cinCamera", closeup);
            Engine.Set(new GameObject("CameraEvents").AddComponent<CameraEvents>(), "_operableCameras", new System.Collections.Generic.List<CameraEvents.OperableCamera> { saved });
            // One node switches by the saved tag, one by DoorCam's own tag, and one by a tag
            // nothing carries.
            runner = Runner(Nodes(("Closeup", "<<switchCamera Closeup>>"), ("Door", "<<switchCamera Door>>"), ("Nowhere", "<<switchCamera Attic>>")));
        });
        // With priority 10 against 0, the main Cinemachine camera is live after two frames.
        Engine.RunFrames(2);
        Assert.True(main.IsLive);

        Run(runner, "Closeup");
        Assert.True(closeup.IsLive);
        // The previous camera is deactivated, not merely outranked.
        Assert.False(main.gameObject.activeSelf);
        Run(runner, "Closeup"); // switching to the live camera keeps it live
        Assert.True(closeup.IsLive);

        Run(runner, "Door");
        Assert.True(door.IsLive);
        Assert.False(closeup.gameObject.activeSelf);

        // An unknown tag leaves the door camera live and active, and Dispose checks that it threw
        // nothing.
        Run(runner, "Nowhere");
        Assert.True(door.IsLive);
        Assert.True(door.gameObject.activeSelf);
    }

    [Fact]
    public void TheWheelZoomsTheCinemachineLensSmoothlyAndTheStickAndPinchZoomAnOrthographicCameraWithinItsLimits()
    {
        CinemachineCamera lens = null;
        Camera map = null;
        Engine.Build(() =>
        {
            MainCamera(Vector3.zero, Quaternion.identity).fieldOfView = 40f;   // the brain gives it the live lens
            lens = CinCamera("MainCin", 10);
            lens.gameObject.AddComponent<CameraZoom>();
        });
        Engine.RunFrames(2);

        StandIn.Input.Scroll(new Vector2(0, 2));              // two notches in: 40 - 2 * 0.25 * 10
        Engine.RunFrames(3);
        // Three frames in, the view has moved below 40 but not reached 35, showing that the change
        // is smoothed.
        Assert.InRange(lens.Lens.FieldOfView, 35.01f, 39.9f);  // on its way
        Engine.RunSeconds(2f);
        Assert.Equal(35f, lens.Lens.FieldOfView, 2);

        // A second build adds an orthographic camera with its own CameraZoom, which receives the
        // stick and touch input below.
        Engine.Build(() =>
        {
            map = new GameObject("MapCamera").AddComponent<Camera>();
            map.orthographic = true;
            map.orthographicSize = 3f;
            map.gameObject.AddComponent<CameraZoom>();
        });
        StandIn.Input.SetStick(new Vector2(0, -1), right: true); // stick down: zoom out, for a second
        Engine.RunSeconds(1f);
        StandIn.Input.SetStick(Vector2.zero, right: true);
        Engine.RunSeconds(2f);
        // A second of zooming out from size 3 stops at 3.5.
        Assert.Equal(3.5f, map.orthographicSize, 2);              // maxZoom

        // Two touches 1000 pixels apart, then one frame so that this distance becomes the pinch's
        // start.
        StandIn.Input.Touch(0, new Vector2(100, 500));
        StandIn.Input.Touch(1, new Vector2(1100, 500));
        Engine.RunFrames(1);
        StandIn.Input.Touch(1, new Vector2(1900, 500));          // fingers apart: zoom in by 800 * 0.005
        Engine.RunSeconds(2f);
        // 800 * 0.005 = 4 would take 3.5 below zero, so the size stops at 1.5 instead.
        Assert.Equal(1.5f, map.orthographicSize, 2);              // minZoom

        // Lifting both fingers ends the pinch, so the next touches begin a new one.
        StandIn.Input.Touch(0, new Vector2(100, 500), down: false);
        StandIn.Input.Touch(1, new Vector2(1900, 500), down: false);
        Engine.RunFrames(1);
        StandIn.Input.Touch(0, new Vector2(900, 500));
        StandIn.Input.Touch(1, new Vector2(1000, 500));          // a new pinch: no zoom until the fingers move
        Engine.RunSeconds(1f);
        Assert.Equal(1.5f, map.orthographicSize, 2);
    }

    [Fact]
    public void SetZoomOnACameraCarryingItsOwnCinemachineCameraZoomsTheCamera()
    {
        Camera camera = null;
        CameraZoom zoom = null;
        Engine.Build(() =>
        {
            camera = new GameObject("Closeup").AddComponent<Camera>();
            camera.orthographic = true;
            camera.gameObject.AddComponent<CinemachineCamera>();
            zoom = camera.gameObject.AddComponent<CameraZoom>();
        });
        // The size is expected to be applied at once, so two frames are enough.
        zoom.SetZoom(2f, immediate: true);
        Engine.RunFrames(2);
        Assert.Equal(2f, camera.orthographicSize, 2);
    }

    [Fact]
    public void ABillboardFacesTheMainCamera()
    {
        Transform sign = null;
        Engine.Build(() =>
        {
            // A camera both raised and turned, so the billboard must match a rotation that is not
            // the identity.
            MainCamera(new Vector3(0, 5, -5), Quaternion.Euler(45, 30, 0));
            sign = new GameObject("Sign").AddComponent<Billboard2DTextureFaceCamera>().transform;
        });
        Engine.RunFrames(1);

        var camera = Camera.main.transform;
        // Facing the camera means the sign's forward is opposite the camera's, with matching up
        // vectors.
        Assert.True(Vector3.Angle(sign.forward, -camera.forward) < 0.01f);
        Assert.True(Vector3.Angle(sign.up, camera.up) < 0.01f);
    }
}
