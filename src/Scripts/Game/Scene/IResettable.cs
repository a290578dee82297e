using Yarn.Unity;

/// <summary>
/// Order in which objects are reset by the level reset: High first, then Normal, then Low.
/// </summary>
public enum ResetPriority
{
    High,
    Normal,
    Low
}

/// <summary>
/// Anything that returns to its starting state when the level is reset.
/// </summary>
public interface IResettable
{
    YarnTask ResetObject();

    ResetPriority GetPriority();
}
