// Stand-in for Shiny's local notifications: access is Available, and a sent notification shows on the
// phone stand-in as one console line "NOTIFICATION <Title>: <Message>".
using System;
using System.Threading.Tasks;

namespace Shiny.Notifications
{
    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
    }

    public interface INotificationManager
    {
        Task<AccessState> RequestAccess();
        Task Send(Notification notification);
    }

    internal class NotificationManager : INotificationManager
    {
        public Task<AccessState> RequestAccess() => Task.FromResult(AccessState.Available);

        public Task Send(Notification notification)
        {
            Console.WriteLine($"NOTIFICATION {notification.Title}: {notification.Message}");
            return Task.CompletedTask;
        }
    }
}
