/// <summary>
/// Kept across scenes, but destroyed by the Director before a chapter is reloaded.
/// </summary>
public interface IReloadable
{
    void DestroyBeforeReload();
}
