// Stand-in for the maker's notification channel (Foundation.Common.NotificationChannel): no server pushes messages here;
// a message handed to Deliver (a test's call) is raised to the subscribers.
using System;
using System.Runtime.Serialization;
using Foundation.Vpn.Sdk;

namespace Foundation.Common.NotificationChannel
{
    [DataContract]
    public class MarketingMessage
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Content { get; set; }
    }

    [DataContract]
    public class NotificationMetadata
    {
        [DataMember]
        public string Id { get; set; }
    }

    public interface INotificationChannelService<T>
    {
        event EventHandler<ValueEventArgs<T>> NotificationReceived;

        void Deliver(T notification);
    }

    public sealed class NotificationChannelService<T> : INotificationChannelService<T>
    {
        public event EventHandler<ValueEventArgs<T>> NotificationReceived;

        public void Deliver(T notification)
        {
            if (notification == null) throw new ArgumentNullException(nameof(notification));
            NotificationReceived?.Invoke(this, new ValueEventArgs<T>(notification));
        }
    }

    public sealed class NotificationChannelModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            registrar.RegisterSingleton<INotificationChannelService<MarketingMessage>, NotificationChannelService<MarketingMessage>>();
            registrar.RegisterSingleton<INotificationChannelService<NotificationMetadata>, NotificationChannelService<NotificationMetadata>>();
        }
    }
}
