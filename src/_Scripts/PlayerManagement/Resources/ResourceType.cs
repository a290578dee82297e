namespace Game_Data.Data_Containers
{
}

/// <summary>
/// The player's resources; Yarn commands name them by these names.
/// </summary>
public enum ResourceType
{
    Endurance,
    Time,
    ChapterTime
}
