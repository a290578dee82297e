/// <summary>
/// Identifies a character. A value's name is its speaker name in Yarn and its folder in Resources ("CharacterRef/<ID>").
/// </summary>
public class CharacterID
{
    public enum ID
    {
        None,
        Vanessa,
        Marie,
        Grandma,
        OldMan,
        Flirts,
        AngryMother,
        Worker,
        SecurityGuard,
        StoreBoy
    }
}
