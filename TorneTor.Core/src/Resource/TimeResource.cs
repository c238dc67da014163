/*
 * Supplies DateTime.UtcNow, read fresh on each access of UtcNow.
 */
namespace TorneTor.Resource
{
  public class TimeResource : ITimeResource
  {
    public DateTime UtcNow => DateTime.UtcNow;
  }
}
