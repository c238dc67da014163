namespace TorneTor.Utils
{
    /// <summary>
    /// Ids for new rows: a random UUID in its 36-character form, e.g.
    /// "3f2504e0-4f89-41d3-9a0c-0305e82c3301".
    /// </summary>
    public static class Uuid
    {
        public static string GenerateNew()
        {
            return Guid.NewGuid().ToString();
        }
    }
}
