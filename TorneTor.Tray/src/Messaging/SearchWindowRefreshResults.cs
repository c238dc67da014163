using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Asks the search window to search again; the reply is the task of that search.
    /// </summary>
    public class SearchWindowRefreshResults : RequestMessage<Task>
    {
    }
}
