/*
 * Each frame with a main camera, points this object's forward against the camera's forward,
 * sharing its up axis.
 */
using UnityEngine;
public class Billboard2DTextureFaceCamera : MonoBehaviour {
    void Update() {
        if (Camera.main == null) {
            return;
        }

        transform.rotation = Quaternion.LookRotation(-Camera.main.transform.forward, Camera.main.transform.up);
    }
}
