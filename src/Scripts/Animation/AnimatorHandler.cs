/*
 * Relays the Animator's OnAnimatorMove root-motion callback to the assigned RootMotionController,
 * and does nothing until SetController supplies one.
 */
using UnityEngine;

public class AnimatorHandler : MonoBehaviour
{
    private RootMotionController _controller;

    public void SetController(RootMotionController controller)
    {
        _controller = controller;
    }

    private void OnAnimatorMove()
    {
        if (_controller != null)
            _controller.AnimatorUpdate();
    }
}
