/*
 * Runs the clothing chapter across several scenes. Unless it is a debug manager, it survives scene
 * loads. It tracks progress from Intro to Middle to Ending. In Middle it picks each hater trigger
 * scene, either from a fixed linear list or from the styles Vanessa has equipped in the closet. In
 * Ending it loads the ending scenes in list order. On every scene load it moves Vanessa to the
 * spawn point, rebinds input, the audio listener and the camera, and wires conditional
 * interactions to the outfit checks. Opening the closet moves progress out of Intro. Switching off
 * the mini game canvas closes the closet and can start a follow-up dialogue node.
 */
using FMODUnity;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Yarn.Unity;
using static ClothingChapterManager;
using static ClothingID;
using static Enums;

public class ClothingChapterManager : MonoBehaviour, IReloadable
{
    /// <summary>
    /// Pairs a scene with the hater it belongs to. LoadNextTriggerScene sets visited once it loads
    /// the scene, and only the style-driven choice skips visited scenes.
    /// </summary>
    [System.Serializable]
    public class TriggerScene
    {
        public string sceneName;
        public HaterID haterID;
        public bool visited = false;

    }

    [System.Serializable]
    public class EndingScene
    {
        public string sceneName;
        public Ending ending;
    }

    /// <summary>
    /// Settings for one hater: the styles that trigger them, plus the portraits and bar colors the
    /// closet mini game uses.
    /// </summary>
    [System.Serializable]
    public class HaterNPC
    {
        public HaterID id;
        public List<ClothingStyle> triggers;
        [Tooltip("If the triggers are positive or negative")]
        public bool positive;

        [Header("Clothing mini game portraits")]
        public Sprite passSprite;
        public Sprite noPassSprite;
        [Range(0f,1f)]
        [Tooltip("How much the portrait (or the icon, if the portrait is hidden) fades out when the outfit passes (0 = no fade, 1 = invisible). Used so the haters 'stop noticing' Vanessa instead of looking pleased.")]
        public float passPortraitFade = 0f;
        [Tooltip("Optional icon shown in the hater status (eg. an eye for haters). Leave empty to hide the icon.")]
        public Sprite barIcon;
        [Tooltip("Hide the portrait in the clothing mini game and show only the icon.")]
        public bool hidePortrait = false;

        [Header("Clothing mini game colors")]
        [Tooltip("Bar color when the outfit passes. Leave alpha at 0 to use the Closet's default pass color.")]
        public Color passColor = new Color(0f,0f,0f,0f);

        [Tooltip("Bar color when the outfit doesn't pass. Leave alpha at 0 to use the Closet's default no pass color.")]
        public Color noPassColor = new Color(0f,0f,0f,0f);

        /// <summary>
        /// Resolved bar color for this hater: the per-hater color when set (alpha &gt; 0), otherwise the closet's default of the requested state.
        /// </summary>
        public Color GetBarColor(bool pass, Color defaultPass, Color defaultNoPass)
        {
            // Alpha acts as an "unset" marker, so the default new Color(0,0,0,0) falls back to the
            // closet color. For example, pass = true with passColor alpha 0 returns defaultPass.
            Color color = pass ? passColor : noPassColor;
            if (color.a <= 0f)
            {
                color = pass ? defaultPass : defaultNoPass;
            }
            return color;
        }

        /// <summary>
        /// Returns on the first style found in triggers. An empty styles list gives false.
        /// </summary>
        public bool IsTriggeredByAtLeastOne(List<ClothingStyle> styles)
        {
            foreach (ClothingStyle style in styles)
            {
                if (triggers.Contains(style))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Intro lasts until the first OpenCloset, Middle loads trigger scenes, and Ending loads ending
    /// scenes.
    /// </summary>
    public enum Progress
    {
        Intro,
        Middle,
        Ending
    };

    public enum Ending
    {
        Bad,
        Good
    };

    /// <summary>
    /// None marks that no hater scene is loaded. LoadNextScene sets it before each ending so
    /// OnSceneLoaded skips the hater checks.
    /// </summary>
    public enum HaterID
    {
        None,
        Grandma,
        OldMan,
        Flirts,
        AngryMother,
        Worker,
        MC
    }

    [Header("Scene setup")]
    [SerializeField]
    private List<TriggerScene> _triggerScenes;
    [SerializeField]
    [Tooltip("These scenes should be listed in the order they are supposed to be played")]
    private List<string> _endingScenes;

    [SerializeField]
    private List<HaterNPC> _haters;

    /// <summary>
    /// Next position in _linearPlaythrough. It only advances when a trigger scene for that hater is
    /// found.
    /// </summary>
    private int _linearIdx = 0;
    /// <summary>
    /// Starts at -1 because LoadEnding increments before indexing, so the first call loads index 0.
    /// </summary>
    private int _endingIdx = -1;

    [SerializeField]
    private bool _linearChapter = true;
    [SerializeField]
    private List<HaterID> _linearPlaythrough = new List<HaterID>(4);

    [SerializeField]
    [Tooltip("Minimum amount of scene time that should still be left to load next hater scene.")]
    private float _minSceneTime = 10f;

    [Header("Vanessa")]
    [SerializeField]
    private AgentController _vanessa;

    [Header("Closet")]
    [SerializeField]
    private Closet _closet;

    private Progress _chapterProgress;

    /// <summary>
    /// When false, the next scene unload destroys this object and OnSceneLoaded does nothing.
    /// </summary>
    private bool _shouldStayAlive = true;

    private bool _inCloset = false;

    [Header("Other references")]
    [SerializeField]
    private DialogueInteraction _dialogueRef;
    /// <summary>
    /// Set by OpenCloset, then read and cleared by CloseCloset.
    /// </summary>
    private string _dialogueNodeAfterCloset;

    [Header("Debug")]
    [SerializeField]
    [Tooltip("Check this only if this is a debug manager, that should only stay within its scene and be deleted on loading new scene")]
    private bool _debugManager = false;

    private Director _director;

    /// <summary>
    /// Found per scene in OnSceneLoaded and read by MoveVanessa.
    /// </summary>
    private Transform _walkToPoint;

    [SerializeField]
    private HaterID _loadedHater = HaterID.None;

    [Header("Entering these scenes auto destroys this object")]
    [SerializeField]
    private List<string> _destroyerScenes;

    [Header("Music when the Flirts conversation doesn't run")]
    [SerializeField]
    [Tooltip("SoundSource (object name) with the music that passes this part.")]
    private string _passMusicSource = "MusicPodchod";

    [SerializeField]
    [Tooltip("Local FMOD parameter that moves the music on (1 = leave the loop).")]
    private string _passMusicParameter = "exitLoop1";

    [SerializeField]
    [Min(0f)]
    [Tooltip("How long (seconds) the parameter stays on 1 before it goes back to 0, like the length of the conversation.")]
    private float _passMusicSeconds = 8f;

    /// <summary>
    /// Keeps a second Flirts interaction from starting the music parameter timer while one is
    /// already waiting.
    /// </summary>
    private bool _passMusicRunning = false;

    private void Awake()
    {
        // A debug manager is not moved to DontDestroyOnLoad, so it goes away with its own scene.
        if (!_debugManager)
        {
            _shouldStayAlive = true;
            DontDestroyOnLoad(this);
        }

        // Switching off the mini game canvas closes the closet. This only binds if the canvas
        // exists when Awake runs; OnDestroy removes the binding.
        GameObject canvas = GameObject.FindGameObjectWithTag("ClothingMiniGameCanvas");
        if (canvas != null)
        {
            CanvasSwitch clothingMiniGameCanvas = canvas.GetComponent<CanvasSwitch>();
            if(clothingMiniGameCanvas != null)
            {
                clothingMiniGameCanvas.onSwitchOff += CloseCloset;
            }
        }

        _director = FindAnyObjectByType<Director>();
        if (_director == null)
        {
            ConDebug.LogError(name + " can't find Director in the scene!");
        }

        if(_dialogueRef == null)
        {
            _dialogueRef = gameObject.GetComponentInChildren<DialogueInteraction>();
        }
        if(_dialogueRef == null)
        {
            ConDebug.LogError(name + " can't find DialogueInteraction component in its children!");
        }

        _chapterProgress = Progress.Intro;


        // The scene callbacks are registered before validation, so they stay active even when an
        // early return below cuts Awake short.
        UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnSceneUnloaded;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;


        // Script setup
        if (_triggerScenes == null || _triggerScenes.Count <= 0)
        {
            ConDebug.LogError(name + " is missing trigger scenes!");
            // Returning here skips every check below, including the linear list validation, so
            // _linearChapter keeps its inspector value.
            return;
        }

        foreach (TriggerScene trigger in _triggerScenes)
        {
            if (!Application.CanStreamedLevelBeLoaded(trigger.sceneName)) ConDebug.LogError(name + ": Trying to load trigger scene " + trigger.sceneName + ". Not a valid scene!");
        }



        if (_endingScenes == null || _endingScenes.Count <= 0)
        {
            ConDebug.LogError(name + " is missing ending scenes!");
            return;
        }

        foreach (string ending in _endingScenes)
        {
            if (!Application.CanStreamedLevelBeLoaded(ending)) ConDebug.LogError(name + ": Trying to load ending scene " + ending + ". Not a valid scene!");
        }


        // Every style except Pajamas and Hike should trigger some hater, and that hater needs a
        // trigger scene. Find takes the first matching hater. Problems are only logged.
        foreach (ClothingStyle style in Enum.GetValues(typeof(ClothingStyle)).Cast<ClothingStyle>())
        {
            if (style != ClothingStyle.Pajamas && style != ClothingStyle.Hike)
            {
                var npc = _haters.Find(x => x.triggers.Contains(style));
                if (npc == null)
                {
                    ConDebug.LogWarning(string.Format("{0} is missing an npc that would be triggered by style {1}.", name, style));
                }
                else
                {
                    if (_triggerScenes.Find(x => x.haterID == npc.id) == null)
                    {
                        ConDebug.LogWarning(string.Format("{0} is missing a scene that would be triggered by style {1} for npc {2} in its list of trigger scenes.", name, style, npc.id));
                    }
                }
            }
        }

        // Every HaterID, None included, is expected in _haters. Grandma and None need no trigger
        // scene. The same enumeration is reused by the linear check below.
        var npcIDs = Enum.GetValues(typeof(HaterID)).Cast<HaterID>();
        foreach (HaterID npcID in npcIDs) {
            var npc = _haters.Find(x => x.id == npcID);
            if (npc == null) {
                ConDebug.LogWarning(string.Format("{0} is missing an npc {1} in its list of haters.", name, npcID));
            }
            else
            {
                if (npcID != HaterID.Grandma && npcID != HaterID.None && _triggerScenes.Find(x => x.haterID == npc.id) == null)
                {
                   ConDebug.LogWarning(string.Format("{0} is missing a trigger scene for npc {1}.", name, npc.id));
                }
            }
        }

        if (_vanessa == null)
        {
            ConDebug.LogError(name + " is missing Vanessa!");
            return;
        }


        // Copies the valid entries into a local list only to spot duplicates; the serialized list
        // is left unchanged. For example, [Flirts, Worker, Flirts] fails on the third entry, logs
        // the duplicate message and turns linear mode off.
        if(_linearChapter)
        {
            var linearPlaythrough = new List<HaterID>();
            foreach (HaterID haterID in _linearPlaythrough)
            {
                if (npcIDs.Contains(haterID) && !(linearPlaythrough.Contains(haterID)) && haterID != HaterID.None)
                {
                    linearPlaythrough.Add(haterID);
                }
                else
                {
                    if (linearPlaythrough.Contains(haterID))
                    {
                        ConDebug.LogError(string.Format("ClothingChapterManager {0} has wrongly assigned linear playtrough. {1} is in the list more than once.", name, haterID));
                        _linearChapter = false;
                        return;
                    }

                    ConDebug.LogError("ClothingChapterManager " + name + " has wrongly assigned linear playtrough.");
                    _linearChapter = false;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// In Intro this only warns, so the closet must have been opened first (OpenCloset moves
    /// progress to Middle). Ending clears _loadedHater before loading the ending.
    /// </summary>
    public void LoadNextScene()
    {
        switch (_chapterProgress)
        {
            case Progress.Intro:
                ConDebug.LogWarning(name + ": Trying to load intro scene, but thas was already loaded.");
                return;


            case Progress.Middle:

                LoadNextTriggerScene();
                return;

            case Progress.Ending:
                _loadedHater = HaterID.None;
                LoadEnding();
                return;

            default:

                ConDebug.LogError("Unexpected behaviour when trying to load next scene in ClothingChapterManager.");
                return;
        }


    }

    private bool EnoughTimeLeftForNextScene()
    {
        // With no ResourceTracker in the scene there is always enough time.
        ResourceTracker resourceTracker = FindAnyObjectByType<ResourceTracker>();
        if(resourceTracker == null)
        {
            return true;
        }

        // For example, with _minSceneTime 10 and 9.5 chapter time left this is false, and the
        // chapter moves to its ending.
        return resourceTracker.GetResourceValue(ResourceType.ChapterTime) >= _minSceneTime;

    }

    private void LoadNextTriggerScene()
    {
        if(_director == null)
        {
            _director = FindAnyObjectByType<Director>();
            if(_director == null) { 
                ConDebug.LogError(name + ": Couldn't find director in scene. Can't proceed to load next trigger scene.");
                return;
            }
        }



        ConDebug.Log("Deciding what scene to load next....");

        // Running out of time switches to Ending and goes back through LoadNextScene, which loads
        // the next ending scene.
        if (!EnoughTimeLeftForNextScene())
        {
            _chapterProgress = Progress.Ending;
            LoadNextScene();
            return;
        }

        if (_linearChapter)
        {
            // For example, with four listed haters, after four loads _linearIdx is 4, which is
            // greater than 3, so the endings start.
            if (_linearIdx > _linearPlaythrough.Count-1)
            {
                _chapterProgress = Progress.Ending;
                LoadNextScene();
                return;
            }

            HaterID nextHater = _linearPlaythrough[_linearIdx];


            // Takes the first trigger scene for this hater; the visited flag plays no part on the
            // linear path.
            var nextScene = _triggerScenes.Find(x => x.haterID == nextHater); 
            if(nextScene == null)
            {
                ConDebug.LogError(string.Format("No trigger scene found for hater {0}. Can't load next scene.", nextHater));
                return;
            }

            // Because the index only advances past a found scene, a missing scene makes the next
            // call retry the same hater.
            _linearIdx++;
            _loadedHater = nextHater;
            _director.LoadScene(nextScene.sceneName);
            nextScene.visited = true;

        }
        else
        {
            // get styles currently equipped
            var currStyles = _closet.GetHighestStylesOfEquippedClothing();

            // get potential next npcs
            var nextNpcs = _haters.FindAll(x => x.IsTriggeredByAtLeastOne(currStyles));

            // get triggers that have not been visited yet
            var possibleTriggerScenes = new List<TriggerScene>();

            ConDebug.Log("Current styles: " + currStyles.ToString());
            ConDebug.Log("Possible npcs: " + nextNpcs.ToString());
            ConDebug.Log("Possiple trigger scenes: " + possibleTriggerScenes.ToString());


            // Each triggered hater adds at most its first unvisited scene, and candidates follow
            // the order of _haters.
            foreach (HaterNPC npc in nextNpcs) {
                var scene = _triggerScenes.Find(x => x.haterID == npc.id && x.visited == false);
                if(scene != null) { possibleTriggerScenes.Add(scene); }
            }

            

            // pick the next scene to load
            if (possibleTriggerScenes == null || possibleTriggerScenes.Count <= 0)
            {
                // When no unvisited scene matches the equipped styles, the chapter moves to its
                // ending.
                _chapterProgress = Progress.Ending;
                LoadNextScene();
                return;
            }
            else
            {
                // The first candidate wins. For example, if the styles trigger both OldMan and
                // Worker and OldMan comes first in _haters with an unvisited scene, OldMan's scene
                // loads.
                var nextTrigger = possibleTriggerScenes[0];
                _loadedHater = nextTrigger.haterID;

                _director.LoadScene(nextTrigger.sceneName);
                nextTrigger.visited = true;

            }
        }

        
    }

    /// <summary>
    /// Each call moves to the next ending. For example, with two ending scenes a third call logs
    /// the range error and loads nothing.
    /// </summary>
    private void LoadEnding()
    {
        _endingIdx++;
        if (_endingIdx > _endingScenes.Count-1)
        {
            ConDebug.LogError(string.Format("Trying to load an ending scene of index {0}, which is out of range of saved list of ending scenes.", _endingIdx));
            return;
        }

        if (_director != null)
        {
            _director.LoadScene(_endingScenes[_endingIdx]);
        }
    }

    private void OnSceneUnloaded(UnityEngine.SceneManagement.Scene current)
    {
        ConDebug.Log("Unloading scene..." + current.name);

        // Set through MarkForDestruction, which LoadOutro calls, so the manager dies as the
        // current scene unloads.
        if (!_shouldStayAlive)
        {
            ConDebug.Log("Destroying clothing manager...");
            Destroy(gameObject);
        }
    }

    private async void OnSceneLoaded(UnityEngine.SceneManagement.Scene current, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        if (!_shouldStayAlive) { return; }

        // Entering any scene whose name is in _destroyerScenes removes the manager before any
        // setup runs.
        foreach (string scene in _destroyerScenes)
        {
            if(scene == current.name)
            {
                Destroy(this.gameObject);
                return;
            }
        }




        ConDebug.Log("..........Loading clothing game scene....");
        // A fresh scene never starts inside the closet. Dialogue runners under this persistent
        // object may still be running from the previous scene, so they are stopped.
        _inCloset = false;
        StopLeftoverDialogue();

        GameObject vanessaSpawnPointObj = GameObject.FindGameObjectWithTag("VanessaSpawnPoint");
        if (vanessaSpawnPointObj == null)
        {
            ConDebug.LogError("Scene " + current.name + " is missing a VanessaSpawnPoint, so we can't move Vanessa!");
        }
        else
        {
            Transform spawnPoint = vanessaSpawnPointObj.GetComponent<Transform>();
            ConDebug.Log(string.Format("Changing Vanessa's position to {0} nad rotation to {1}", spawnPoint.position, spawnPoint.rotation));
            NavMeshAgent agent = _vanessa.GetComponent<NavMeshAgent>();
            if (agent == null)
            {
                ConDebug.LogError("Vanessa is missing NavMeshAgent component.");
            }
            else
            {
                // The agent is turned off during the teleport so its own positioning does not act
                // on the new transform, then turned back on.
                agent.enabled = false;
            }
            _vanessa.transform.SetPositionAndRotation(spawnPoint.position, spawnPoint.rotation);
            if(agent != null) { agent.enabled = true;}
        }

        InputHandler inputHandler = FindAnyObjectByType<InputHandler>();
        // Without an input handler the rest of the setup is skipped: camera, walk, hater checks
        // and endurance checks.
        if (inputHandler == null) { ConDebug.LogError(this.name + ": Couldn't find input handler in scene " + current.name); return; }


        inputHandler.AssignAgent(_vanessa);



        // Makes the FMOD listener attenuate sounds relative to Vanessa rather than the camera.
        var studio = Camera.main.GetComponent<StudioListener>();
        if (studio != null)
        {
            studio.AttenuationObject = _vanessa.gameObject;
        }

        var sceneSetup = FindAnyObjectByType<SceneSetup>();
        var walkToPoint = GameObject.FindGameObjectWithTag("VanessaWalkToPoint");
        // With a SceneSetup present, the walk waits for its onSetupScene event; otherwise it
        // starts at once without being awaited.
        if (walkToPoint != null)
        {
            _walkToPoint = walkToPoint.transform;
            if (sceneSetup != null)
            {
                sceneSetup.onSetupScene += MoveVanessa;
            }
            else
            {
                MoveVanessa().Forget();
            }
            
        }
        // Without a SceneSetup, this awaits until the director's black screen is fully
        // transparent, so the hater and endurance wiring below also waits for the fade.
        if (sceneSetup != null)
        { 
            sceneSetup.startEvents.AddListener(TurnOffRotationComposerOnCamera);
        }
        else
        {
            await YarnTask.WaitUntil(() => _director.CheckScreenAlpha(_director.dialogueBlackScreen) <= 0f);
            TurnOffRotationComposerOnCamera();
        }


        if (_loadedHater != HaterID.None)
        {
            var gameObj = GameObject.FindGameObjectWithTag("HaterTrigger");
            var conditional = gameObj?.GetComponent<ConditionalInteraction>();
            if(conditional == null)
            {
                ConDebug.Log("No conditional in scene.... Should there be one?");
            }
            else
            {
                ConDebug.Log("Found conditional interaction for hater " + _loadedHater.ToString() + ". Subscribing CheckLoadedHater.");
                // The immediate check gets CheckLoadedHater. When that is false (the closet check
                // passed, which never applies to AngryMother), the hater's bark variable is set,
                // and for Flirts the music handler is hooked to the interaction.
                bool requirementsMet = CheckLoadedHater();
                conditional.SetImmediateCheck(requirementsMet);
                if (!requirementsMet)
                {
                    UnlockHaterBark(_loadedHater);
                    if (_loadedHater == HaterID.Flirts)
                    {
                        conditional.onInteracted += OnFlirtsTriggerEntered;
                    }
                }
            }
            

            
        
        }

        ConDebug.Log("Looking for low endurance conditionals...");
        // IsLowEndurance is added as a condition on the scene's endurance trigger, if one exists.
        var enduranceObj = GameObject.FindGameObjectWithTag("EnduranceTrigger");
        var enduranceConditional = enduranceObj?.GetComponent<ConditionalInteraction>();
        if (enduranceConditional != null)
        {
            ConDebug.Log("Registering low endurance conditional check...");
            enduranceConditional.conditions += IsLowEndurance;
        }
    }

    private async void OnFlirtsTriggerEntered(bool passed)
    {
        // Only a non-passing interaction starts the music change, and only when none is already
        // running.
        if (passed || _passMusicRunning) { return; }

        var music = SoundSource.FindSoundSource(_passMusicSource);
        if (music == null) { return; }

        _passMusicRunning = true;
        music.SetParameter(_passMusicParameter, 1f);
        // The parameter stays at 1 for _passMusicSeconds (8 by default) and is then set back to 0.
        await Awaitable.WaitForSecondsAsync(_passMusicSeconds);

        // the scene may have been left (and the sound killed) while waiting
        music = SoundSource.FindSoundSource(_passMusicSource);
        if (music != null)
        {
            music.SetParameter(_passMusicParameter, 0f);
        }
        _passMusicRunning = false;

    }

    /// <summary>
    /// Compares against the shared low-endurance threshold. With no ResourceTracker it reports
    /// false.
    /// </summary>
    public bool IsLowEndurance()
    {
        ResourceTracker resourceTracker = FindAnyObjectByType<ResourceTracker>();
        if (resourceTracker == null) { return false; }


        return resourceTracker.GetResourceValue(ResourceType.Endurance) <= GALBELIA_CONST.LOW_ENDURANCE_TRESHOLD;
    }


    /// <summary>
    /// AngryMother always gives true. Other haters invert the closet requirement check, and
    /// OnSceneLoaded feeds the result to SetImmediateCheck.
    /// </summary>
    public bool CheckLoadedHater()
    {
        if(_loadedHater == HaterID.AngryMother)
        {
            return true;
        }

        return !CheckRequirements(_loadedHater);
    }

    /// <summary>
    /// For example, Flirts gives "$ch2_flirts_bark" and AngryMother gives "$ch2_angrymother_bark".
    /// </summary>
    public static string GetHaterBarkVariable(HaterID hater)
    {
        return "$ch2_" + hater.ToString().ToLowerInvariant() + "_bark";
    }

    private void UnlockHaterBark(HaterID hater)
    {
        // The main dialogue object is found by a tag equal to the name of DialogueType.Dialogue.
        var mainDialogue = GameObject.FindWithTag(DialogueType.Dialogue.ToString());
        var runner = mainDialogue?.GetComponent<DialogueRunner>();
        if (runner == null || runner.VariableStorage == null)
        {
            ConDebug.LogWarning(string.Format("{0} couldn't find the main dialogue's variables, so the {1} bark stays locked.", name, hater));
            return;
        }

        ConDebug.Log(string.Format("Outfit passed for hater {0}, unlocking bark {1}.", hater, GetHaterBarkVariable(hater)));
        runner.VariableStorage.SetValue(GetHaterBarkVariable(hater), true);
    }

    public void TurnOffRotationComposerOnCamera()
    {
        // Only a live camera that is a CinemachineCamera is changed; any other active virtual
        // camera is left as it is.
        var cam = Camera.main.GetComponent<CinemachineBrain>().ActiveVirtualCamera as CinemachineCamera;
        if (cam != null)
        {
            ConDebug.Log("Turning off rotation composer...");
            var composer = cam.GetComponent<CinemachineRotationComposer>();
            if (composer != null)
            {
                composer.enabled = false;
            }

        }
    }


    /// <summary>
    /// Player control is disabled while Vanessa walks to _walkToPoint and restored afterwards.
    /// _walkToPoint must have been set by OnSceneLoaded first.
    /// </summary>
    public async YarnTask MoveVanessa()
    {
        if (_vanessa == null) { return; }

        GameStateMachine gsm = FindAnyObjectByType<GameStateMachine>();
        gsm.ChangeGameState(GameStateMachine.GameState.DisabledControl);
        await _vanessa.MoveAgentAndPauseAnyBehaviour(_walkToPoint.position, _walkToPoint.rotation, true);
        gsm.RevertGameState();
    }

    /// <summary>
    /// The order is: fade to black, start the mini game, leave Intro, store the follow-up node,
    /// wait one frame's deltaTime, then fade out without awaiting. The early returns happen after
    /// the fade-in has run.
    /// </summary>
    public async void OpenCloset(HaterID npcID, string errorNode, string dialogueNode)
    {

        if (_director != null) { await _director.FadeIn(true); }

        if (_closet == null)
        {
            ConDebug.LogError(this.name + " couldn't load closet scene, because it's missing the closet reference!");
            return;
        }




        var hater = _haters?.Find(x => x.id == npcID);
        if (hater == null)
        {
            ConDebug.LogError(string.Format("{0} couldn't find {1} in it's list of haters.",this.name,npcID));
            return;
        }

        // Read through IsClosetSceneActive while the mini game is open.
        _inCloset = true;
        _closet.StartClothingMiniGame(hater, errorNode);

        if (_chapterProgress == Progress.Intro)
        {
            _chapterProgress = Progress.Middle;
        }

        _dialogueNodeAfterCloset = dialogueNode;

 
        await YarnTask.Delay(TimeSpan.FromSeconds(Time.deltaTime)); //delaying by 0 seconds calls the function before the minigame is started

        if (_director != null) { _director.CompleteFadeOut(false).Forget(); }

    }



    /// <summary>
    /// Runs when the mini game canvas switches off. It mirrors OpenCloset with a fade in, a close
    /// and a delayed fade out, and only then starts the follow-up dialogue.
    /// </summary>
    public async void CloseCloset()
    {
        ConDebug.Log("Closing closet...");
        if (_director != null) { await _director.FadeIn(true); }


        _inCloset = false;
        _closet.CloseClothingMiniGame();

        await YarnTask.Delay(TimeSpan.FromSeconds(Time.deltaTime)); //delaying by 0 seconds calls the function before the minigame is finished

        if (_director != null) { await _director.CompleteFadeOut(false); }

        ConDebug.Log("Dialogue node after closet: " + _dialogueNodeAfterCloset + ".");
        // The follow-up node must be non-empty, a dialogue reference must exist, and
        // SetNodeAndCheck must accept it before Interact runs.
        if (_dialogueNodeAfterCloset != null && _dialogueNodeAfterCloset.Length > 0 && _dialogueRef != null && _dialogueRef.SetNodeAndCheck(_dialogueNodeAfterCloset))
        {
            ConDebug.Log("Starting hater reaction dialogue.");
            _dialogueRef.Interact();
        }

        // Cleared so a later close without a new OpenCloset starts no dialogue.
        _dialogueNodeAfterCloset = "";
    }

    /// <summary>
    /// An unknown hater logs an error and gives false. Otherwise the outfit check is left to the
    /// closet.
    /// </summary>
    public bool CheckRequirements(HaterID haterID)
    {
        ConDebug.Log("Checking requirements for hater " + haterID.ToString() + ".");
        var hater = _haters.Find(x => x.id == haterID);
        if (hater == null)
        {
            ConDebug.LogError(string.Format("{0} doesn't have a hater of id {1} saved.", name, haterID));
            return false;
        }

        return _closet.CheckRequirements(hater);
        
    }

    public bool IsClothingEquipped(ClothingStyle style, ClothingType type)
    {
        return _closet.IsClothingEquipped(style, type);
    }

    /// <summary>
    /// Replaces either the pass or the no-pass sprite of a registered hater at runtime.
    /// </summary>
    public void AssignHaterPortrait(HaterID hater, bool pass, Sprite portrait)
    {
        var found = _haters.Find(x => x.id == hater);
        if (found == null)
        {
            ConDebug.LogError(string.Format("Trying to assign portraits for hater {0}, but there is no such hater registered in haters in ClothingChapterManager!", hater));
            return;
        }

        if (pass) 
        {
            found.passSprite = portrait;
            return;
        }

        found.noPassSprite = portrait;
    }

    private void StopLeftoverDialogue()
    {
        foreach (var runner in GetComponentsInChildren<DialogueRunner>(true))
        {
            if (runner == null || !runner.IsDialogueRunning) { continue; }

            ConDebug.LogWarning(name + ": stopping leftover dialogue '" + runner.Dialogue?.CurrentNode + "' on persistent runner '" + runner.name + "' after scene load.");
            runner.Stop();
        }
    }

    /// <summary>
    /// Destruction is deferred to the next scene unload in OnSceneUnloaded.
    /// </summary>
    public void MarkForDestruction()
    {
        _shouldStayAlive = false;   
    }

    public bool IsClosetSceneActive()
    {
        return _inCloset;
    }

    /// <summary>
    /// The SceneManager events are static, so they are removed here to stop callbacks reaching a
    /// destroyed manager. The canvas binding is removed only if that canvas is in the current
    /// scene.
    /// </summary>
    private void OnDestroy()
    {
        ConDebug.Log($"{name} called onDestroy.");
        UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= OnSceneUnloaded;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        var canvas = GameObject.FindGameObjectWithTag("ClothingMiniGameCanvas");
        if (canvas != null)
        {
            CanvasSwitch clothingMiniGameCanvas = canvas.GetComponent<CanvasSwitch>();
            if (clothingMiniGameCanvas != null)
            {
                clothingMiniGameCanvas.onSwitchOff -= CloseCloset;
            }
        }
    }

    /// <summary>
    /// Marking first means that unloading the current scene for the campfire scene destroys this
    /// manager.
    /// </summary>
    public void LoadOutro()
    {
        ConDebug.Log("loading outro...");
        MarkForDestruction();

        _director.LoadCampfireScene();
    }

    /// <summary>
    /// Destroys the manager at once instead of waiting for a scene unload.
    /// </summary>
    public void DestroyBeforeReload()
    {
        ConDebug.Log("Destroying " + name);
        Destroy(this.gameObject);
    }
}
