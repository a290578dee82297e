/// <summary>
/// Groups compile-time constants shared across scripts: string identifiers such as tags, layers,
/// triggers and resource paths, plus integer values and one flag. Being const, their values are
/// copied into the calling code when it compiles.
/// </summary>
public class GALBELIA_CONST
{
    public const string MAIN_MENU = "MainMenu";

    public const string PLAYER_TAG = "Player";

    public const string CLOSETCANVAS_TAG = "ClothingMiniGameCanvas";

    public const string VANESSA_SPAWNPOINT_TAG = "VanessaSpawnPoint";
    public const string VANESSA_WALKTOPOINT_TAG = "VanessaWalkToPoint";

    public const string HATER_TRIGGER_TAG = "HaterTrigger";
    public const string ENDURANCE_TRIGGER_TAG = "EnduranceTrigger";

    public const string NO_CAM_SWITCH = "NoCameraSwitching";


    /// <summary>
    /// Integer threshold shared under this name; its unit is not stated here.
    /// </summary>
    public const int LOW_ENDURANCE_TRESHOLD = 20;

    public const string CHARACTER_REF_PATH = "CharacterRef";
    /// <summary>
    /// A const true makes any branch on this flag constant at compile time.
    /// </summary>
    public const bool UPDATE_HIGHLIGHTS_BY_DST_TO_PLAYER = true;

    public const string TALK_TRIGGER = "talk";
    public const string TALK_LAYER = "Talking Layer";

    public const string CLOSET_LAYER = "Closet Layer";
    public const string CLOSET_CHANGE_TRIGGER = "change";

    /// <summary>
    /// Main values per clothing slot: 5, 10, 10 and 5, summing to 30.
    /// </summary>
    public const int HEAD_MAIN_ATT = 5;
    public const int TOP_MAIN_ATT = 10;
    public const int BOT_MAIN_ATT = 10;
    public const int SHOES_MAIN_ATT = 5;
    
    /// <summary>
    /// The matching "off" values are all 0.
    /// </summary>
    public const int HEAD_OFF_ATT = 0;
    public const int TOP_OFF_ATT = 0;
    public const int BOT_OFF_ATT = 0;
    public const int SHOES_OFF_ATT = 0;

    /// <summary>
    /// Unlike CHARACTER_REF_PATH, this path ends in a slash.
    /// </summary>
    public const string CLOTHINGID_REF_PATH = "ClothingRef/";

    public const string IDLE_STATE = "Idle";
}
