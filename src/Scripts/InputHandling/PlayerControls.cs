//------------------------------------------------------------------------------
// Written here, in the shape of the class the Input System's code generator
// makes from an .inputactions asset, because that asset is not in this
// repository. The asset's part (the actions and their bindings, in the JSON
// below) was chosen here. Only the parts the game's scripts use are kept.
//------------------------------------------------------------------------------

using System;
using UnityEngine.InputSystem;

public partial class @PlayerControls : IDisposable
{
    /// <summary>
    /// Built in the constructor and owned by this wrapper: Dispose destroys it, after which none of
    /// its actions can be used.
    /// </summary>
    public InputActionAsset asset { get; }

    public @PlayerControls()
    {
        // One map, Player, with four actions. A binding with isPartOfComposite true attaches to
        // the nearest composite binding above it, so up, down, left and right must stay directly
        // after WASD; the 2DVector composite turns W, S, A and D into +y, -y, -x and +x of Move.
        // No control schemes are listed, so every binding is live on whatever devices are present.
        asset = InputActionAsset.FromJson(@"{
    ""name"": ""PlayerControls"",
    ""maps"": [
        {
            ""name"": ""Player"",
            ""actions"": [
                { ""name"": ""Move"", ""type"": ""Value"", ""expectedControlType"": ""Vector2"", ""interactions"": """" },
                { ""name"": ""Click"", ""type"": ""Button"", ""expectedControlType"": ""Button"", ""interactions"": ""Hold(duration=0.8),Press(behavior=1)"" },
                { ""name"": ""Dash"", ""type"": ""Button"", ""expectedControlType"": ""Button"", ""interactions"": """" },
                { ""name"": ""Interact"", ""type"": ""Button"", ""expectedControlType"": ""Button"", ""interactions"": """" }
            ],
            ""bindings"": [
                { ""name"": """", ""path"": ""<Gamepad>/leftStick"", ""action"": ""Move"", ""isComposite"": false, ""isPartOfComposite"": false },
                { ""name"": ""WASD"", ""path"": ""2DVector"", ""action"": ""Move"", ""isComposite"": true, ""isPartOfComposite"": false },
                { ""name"": ""up"", ""path"": ""<Keyboard>/w"", ""action"": ""Move"", ""isComposite"": false, ""isPartOfComposite"": true },
                { ""name"": ""down"", ""path"": ""<Keyboard>/s"", ""action"": ""Move"", ""isComposite"": false, ""isPartOfComposite"": true },
                { ""name"": ""left"", ""path"": ""<Keyboard>/a"", ""action"": ""Move"", ""isComposite"": false, ""isPartOfComposite"": true },
                { ""name"": ""right"", ""path"": ""<Keyboard>/d"", ""action"": ""Move"", ""isComposite"": false, ""isPartOfComposite"": true },
                { ""name"": """", ""path"": ""<Mouse>/leftButton"", ""action"": ""Click"", ""isComposite"": false, ""isPartOfComposite"": false },
                { ""name"": """", ""path"": ""<Touchscreen>/primaryTouch/press"", ""action"": ""Click"", ""isComposite"": false, ""isPartOfComposite"": false },
                { ""name"": """", ""path"": ""<Keyboard>/space"", ""action"": ""Dash"", ""isComposite"": false, ""isPartOfComposite"": false },
                { ""name"": """", ""path"": ""<Gamepad>/buttonEast"", ""action"": ""Dash"", ""isComposite"": false, ""isPartOfComposite"": false },
                { ""name"": """", ""path"": ""<Keyboard>/e"", ""action"": ""Interact"", ""isComposite"": false, ""isPartOfComposite"": false },
                { ""name"": """", ""path"": ""<Gamepad>/buttonSouth"", ""action"": ""Interact"", ""isComposite"": false, ""isPartOfComposite"": false }
            ]
        }
    ],
    ""controlSchemes"": []
}");
        // Player
        m_Player = asset.FindActionMap("Player", throwIfNotFound: true);
        // With throwIfNotFound, an action renamed or removed in the JSON fails here at
        // construction rather than later as a null action.
        m_Player_Move = m_Player.FindAction("Move", throwIfNotFound: true);
        // Click carries Hold set to 0.8 s and Press with behavior 1, which the Input System's
        // PressBehavior names ReleaseOnly; a callback can check context.interaction to tell them
        // apart.
        m_Player_Click = m_Player.FindAction("Click", throwIfNotFound: true);
        m_Player_Dash = m_Player.FindAction("Dash", throwIfNotFound: true);
        m_Player_Interact = m_Player.FindAction("Interact", throwIfNotFound: true);
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(asset);
    }

    /// <summary>
    /// Enables every map in the asset; the actions report no input until this or Player.Enable is
    /// called.
    /// </summary>
    public void Enable()
    {
        asset.Enable();
    }

    public void Disable()
    {
        asset.Disable();
    }

    // Player
    private readonly InputActionMap m_Player;
    /// <summary>
    /// Looked up once in the constructor, so the PlayerActions properties below read fields instead
    /// of searching by name.
    /// </summary>
    private readonly InputAction m_Player_Move;
    private readonly InputAction m_Player_Click;
    private readonly InputAction m_Player_Dash;
    private readonly InputAction m_Player_Interact;

    /// <summary>
    /// A view over the wrapper with no state of its own: every copy reads the same actions and map,
    /// so making a new one on each access costs only a small struct.
    /// </summary>
    public struct PlayerActions
    {
        private @PlayerControls m_Wrapper;
        public PlayerActions(@PlayerControls wrapper) { m_Wrapper = wrapper; }
        public InputAction @Move => m_Wrapper.m_Player_Move;
        public InputAction @Click => m_Wrapper.m_Player_Click;
        public InputAction @Dash => m_Wrapper.m_Player_Dash;
        public InputAction @Interact => m_Wrapper.m_Player_Interact;
        public InputActionMap Get() { return m_Wrapper.m_Player; }
        /// <summary>
        /// Enables just the Player map, which is the asset's only map, so it has the same effect as
        /// the wrapper's Enable.
        /// </summary>
        public void Enable() { Get().Enable(); }
        public void Disable() { Get().Disable(); }
        public bool enabled => Get().enabled;
    }

    public PlayerActions @Player => new PlayerActions(this);
}
