/*
 * Sends Task-returning request messages through a WeakReferenceMessenger and returns the replied
 * Task so callers can await the recipient's work. When no recipient replied, a completed Task is
 * returned, so awaiting never waits on anything.
 */
using System.Threading.Tasks;
using TorneTor.Tray.Messaging;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;


namespace TorneTor.Tray.Extensions
{
    public static class MessagingExtensions
    {
        public static Task SendAsync<T>(this WeakReferenceMessenger messenger, T message) where T : RequestMessage<Task>
        {
            T resultMessage = messenger.Send(message);

            // The flag is checked first because the toolkit's Response property throws when no
            // reply was set.
            if (resultMessage.HasReceivedResponse)
            {
                return resultMessage.Response;
            }
            else
            {
                return Task.CompletedTask;
            }
        }

        public static Task SendAsync<T>(this WeakReferenceMessenger messenger) where T : RequestMessage<Task>, new()
        {
            // The message is built through its parameterless constructor, so callers pass no
            // instance.
            T resultMessage = messenger.Send<T>();

            if (resultMessage.HasReceivedResponse)
            {
                return resultMessage.Response;
            }
            else
            {
                return Task.CompletedTask;
            }
        }
    }
}
