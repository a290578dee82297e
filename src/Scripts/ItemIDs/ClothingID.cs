using UnityEngine;

/// <summary>
/// Clothing id is derived from the clothing type and sub id from the main style. Off style and
/// stats do not affect either id.
/// </summary>
public class ClothingID : ItemID
{
    // Enums for Clothing Items
    /// <summary>
    /// This should represent the clothing style a player can pick.
    /// This enum should be ordered based on the style number, we have lookup for each number 
    /// e.g. Pajamas needs to be = 1.
    /// </summary>
    public enum ClothingStyle
    {
        /// <summary>
        /// Values are cast directly to SubID, so each number must match the SubID of the same rank.
        /// Pajamas is 1, and StreetWear (6) becomes SubID 6, BrandClothes.
        /// </summary>
        Pajamas = 1,
        Hike,
        Traditional,
        SmartCasual,
        EGirl,
        StreetWear,
        
        // No brand values - do not append to the end unless you felt like you need to
        // to correctly calculate style val.
    }

    /// <summary>
    /// This should represent the clothing type a player can wear.
    /// This enum should match all character enums, e.g. if we have 4 option for character0's head,
    /// always follow the order as character0's head
    /// </summary>
    public enum ClothingType
    {
        /// <summary>
        /// Cast directly to ItemID.ID, so Head must stay 25 to match ID.Head, with Top, Bottom and
        /// Shoes following at 26 to 28.
        /// </summary>
        Head = 25,
        Top,
        Bottom,
        Shoes
    }
    
    // Bralatra Data starts being copied from ClothingIDScriptable Data:
    [Header("Attribute stats")]
    [Tooltip("Leave as less than 0 to auto set to default, defined in GALBELIA_CONST")]
    [SerializeField] 
    private int _mainStat = -1;

    [Tooltip("Leave as less than 0 to auto set to default, defined in GALBELIA_CONST")]
    [SerializeField] 
    private int _offStat = -1;
    
    // CLOTHING SPECIFIC:
    [SerializeField]
    private ClothingStyle _mainClothingStyle;
    [SerializeField]
    private ClothingStyle _offClothingStyle;
    [SerializeField]
    private ClothingType _clothingType;
    

    private void Awake()
    {
    }

    /// <summary>
    /// Copies all fields first, so AssignStats sees the loaded type when filling in defaults.
    /// </summary>
    public void LoadFromRef(ClothingIDScriptable data)
    {
        this._clothingType = data.type;
        this._mainClothingStyle = data.mainStyle;
        this._mainStat = data.mainStat;
        this._offClothingStyle = data.offStyle;
        this._offStat = data.offStat;

        AssignStats();
    }
    

    /// <summary>
    /// MemberwiseClone copies field values only. Referenced objects are shared with the source.
    /// </summary>
    public ClothingID ShallowCopy()
    {
        return (ClothingID)this.MemberwiseClone();
    }

    // We set negative values as default. It can alter stats.
    private void AssignStats()
    {
        // When we change a clothing type we should be able to set default based on being odd or not
        // it is safer to not assign stats automatically however
        switch (_clothingType)
        {
            // Types outside the four cases keep their stats unchanged, including negative ones.
            default:
                break;
            case ClothingType.Head:
                // The check is greater than zero, so a stat of 0 is also replaced. For example,
                // _mainStat 0 on Head becomes HEAD_MAIN_ATT.
                _mainStat = _mainStat > 0 ? _mainStat : GALBELIA_CONST.HEAD_MAIN_ATT;
                _offStat = _offStat > 0 ? _offStat : GALBELIA_CONST.HEAD_OFF_ATT;
                break;
            case ClothingType.Top:
                _mainStat = _mainStat > 0 ? _mainStat : GALBELIA_CONST.TOP_MAIN_ATT;
                _offStat = _offStat > 0 ? _offStat : GALBELIA_CONST.TOP_OFF_ATT;
                break;
            case ClothingType.Bottom:
                _mainStat = _mainStat > 0 ? _mainStat : GALBELIA_CONST.BOT_MAIN_ATT;
                _offStat = _offStat > 0 ? _offStat : GALBELIA_CONST.BOT_OFF_ATT;
                break;
            case ClothingType.Shoes:
                _mainStat = _mainStat > 0 ? _mainStat : GALBELIA_CONST.SHOES_MAIN_ATT;
                _offStat = _offStat > 0 ? _offStat : GALBELIA_CONST.SHOES_OFF_ATT;
                break;
        }
    }

    /// <summary>
    /// Leaves the off style and stats untouched, and AssignStats is not rerun.
    /// </summary>
    public void SetClothing(ClothingType type, ClothingStyle style)
    {
        _mainClothingStyle = style;
        _clothingType = type;
    }

    //Grab data
    public int GetMainStat()
    {
        return _mainStat;
    }

    //Grab data
    public int GetOffStat()
    {
        return _offStat;
    }
    public ClothingStyle GetClothingStyle()
    {
        return _mainClothingStyle;
    }

    public ClothingStyle GetOffClothingStyle()
    {
        return _offClothingStyle;
    }

    public ClothingType GetClothingType()
    {
        return _clothingType;
    }

    public override ID GetID()
    {
        return GetIDFromClothingType(_clothingType);
    }

    public override SubID GetSubID()
    {
        return GetSubIDFromClothingStyle(_mainClothingStyle);
    }

    public static ID GetIDFromClothingType(ClothingType id)
    {
        return (ID)id;
    }

    /// <summary>
    /// Unchecked cast: a non-clothing id such as Flour (0) yields a ClothingType with no named
    /// member.
    /// </summary>
    public static ClothingType GetClothingTypeFromID(ID id)
    {
        return (ClothingType)id;
    }

    public static SubID GetSubIDFromClothingStyle(ClothingStyle id)
    {
        return (SubID)id;
    }

    public static ClothingStyle GetClothingFromSubID(SubID id)
    {
        return (ClothingStyle)id;
    }
}
