/// <summary>
/// Identifies the flats of the flat hunting chapter and its weeks.
/// A flat's name is the suffix of its scene and the name Yarn uses for it.
/// </summary>
public class FlatID
{
    public enum ID
    {
        None,
        Flat1,
        Flat2,
        Flat3,
        Flat4,
        Flat5,
        Flat6
    }

    /// <summary>
    /// Consecutive: advancing a week adds one. "Map_&lt;Week&gt;" names the week's map node.
    /// </summary>
    public enum Week
    {
        WeekOne,
        WeekTwo,
        WeekThree,
        WeekFour,
        WeekFinal
    }
}
