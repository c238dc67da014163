namespace TorneTor.Resource.Revert
{
    /// <summary>
    /// Moves a document back to where it was before a rejected local move.
    /// </summary>
    public interface IDocumentRevertMoveResource : IRevertResource
    {
    }
}
