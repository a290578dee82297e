/// <summary>
/// Marked by the Destroyer when a scene starts, to be destroyed when it is no longer needed.
/// </summary>
public interface IDestroyable
{
    void MarkForDestruction();
}
