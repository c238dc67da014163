/*
 * An empty type with no data, so only its type carries meaning, like the other marker messages
 * here.
 */
namespace TorneTor.Tray.Messaging
{
    public class LoadDataPathChanger
    {
    }
}
