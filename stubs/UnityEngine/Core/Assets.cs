// Stand-in for UnityEngine's asset and scene-component types shared by several stand-in folders. Their members
// live in the folder that owns them (partial classes); nothing is rendered.
namespace UnityEngine
{
    public partial class Sprite : Object { }
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class Material : Object { }
    public partial class Mesh : Object { }
    public partial class AudioClip : Object { }
    public partial class Camera : Behaviour { }
    public partial class Renderer : Component { }
    public partial class Collider : Component { }
    public partial class Canvas : Behaviour { }
}
