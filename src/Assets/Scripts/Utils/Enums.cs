/// <summary>
/// Nests the enums shared across scripts. Members are given explicit numbers, and several enums
/// leave gaps between them. Unity serializes enum fields as integers, so changing a member's number
/// changes which member stored data maps to.
/// </summary>
public class Enums
{
    /// <summary>
    /// Values run contiguously from 0 to 17.
    /// </summary>
    public enum OSTType
    {
        Store = 0,
        Camp = 1,
        Subway = 2,
        Camp3 = 3,
        StoreTension = 4,
        Bonfire = 5,
        Closet = 6,
        Club = 7,
        Mdr = 8,
        Camp4 = 9,
        PhoneCall = 10,
        Map = 11,
        Flat3 = 12,
        Flat4 = 13,
        Flat5 = 14,
        Flat6 = 15,
        Babi = 16, 
        Podchod = 17
    }
    /// <summary>
    /// The numbering has gaps: 10 to 15, 19 to 25 and 26 to 40. New members should take unused
    /// numbers rather than shift existing ones.
    /// </summary>
    public enum SFXType
    {
        Fridge = 0,
        Bell = 1,
        Drop = 2,
        Paper = 3,
        LightBlink = 4,
        Grab = 5,
        StoreBoyStep = 6,
        StoreSecurityStep = 7,
        StoreNPCStep = 8,
        OpenGate = 9,
        CloseGate = 10,
        Click = 15,
        Woosh = 16,
        ClickGrass = 17,
        PaperFold = 18,
        Thunder = 19,
        GrassSteps = 25,
        Fire = 26,
        Whistle = 40,
        Escalator = 41,
        StepsSneakers = 42,
        StepsPlatforms = 43,
        StepsTraditional = 44,
        ClosetTeleportIn = 45,
        ClosetTeleportOut = 46,
        ChangingLong = 47,
        ChangingShort = 48,
        CryingBaby = 49,
        HappyBaby = 50,
        Photograph = 51,
        StepsGrandma = 52,
        StepsMarie = 53,
        HallOneShot = 54,
        StepsUni = 55,
        StepsKon = 56,
        StepsUby = 57, 
        Beep = 58
    }
    /// <summary>
    /// Gaps from 1 to 6 and from 9 to 15; the values end at 22.
    /// </summary>
    public enum AmbienceType
    {
        Rain = 0,
        ShopLight = 1,
        BirdsInTree = 6,
        Nature = 7,
        ForestAmbience = 8,
        CampEve = 9,
        City = 15,
        TelAmb = 16,
        HallAmb = 17,
        Flat3Amb = 18,
        Flat4Amb = 19,
        Flat5Amb = 20,
        Flat6Amb = 21,
        ClubAmb = 22
    }
    /// <summary>
    /// None is 4, not 0, so an unset field defaults to OnStart.
    /// </summary>
    public enum StartOn
    {
        OnStart = 0,
        OnTrigger = 1,
        OnTimer = 2,
        FromCode = 3,
        None = 4,
    }
    public enum SoundType
    {
        SFX = 0,
        OST = 1,
        Ambience = 2,
    }
    public enum SoundPlayType
    {
        OneShot = 0,
        Loop = 1,
    }
    public enum InteractionType
    {
        Dialogue = 0,
        Item = 1
    }
    public enum DialogueType
    {
        Dialogue = 0,
        Bark = 1,
        Thoughts = 2,
        Smartphone = 3,
        /// <summary>
        /// Here too None is 4, and the default value is Dialogue.
        /// </summary>
        None = 4
    }
    public enum ScreenNeighbourParts
    {
        Left = 0,
        Down = 1,
        Right = 2,
        Up = 3
    }
    public enum ClickType
    {
        SingleClick = 0,
        Hold = 1,
    }
}
