namespace TorneTor.Resource.Revert
{
    /// <summary>
    /// Moves a folder back to where it was before a rejected local move.
    /// </summary>
    public interface IFolderRevertMoveResource : IRevertResource
    {
    }
}
