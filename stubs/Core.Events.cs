// Stand-in for the host SDK's toast notifications, published through Prism's event aggregator.
using Prism.Events;

namespace SDM.Core.Events;

public enum ToastLevel
{
    Info,
    Warning,
    Error,
}

public sealed record ToastNotification(string Message, ToastLevel Level, int DurationMs);

public sealed class ToastNotificationEvent : PubSubEvent<ToastNotification>
{
}

public static class ToastNotificationPublisher
{
    public static void PublishToast(IEventAggregator aggregator, string message, ToastLevel level, int durationMs)
        => aggregator.GetEvent<ToastNotificationEvent>().Publish(new ToastNotification(message, level, durationMs));
}
