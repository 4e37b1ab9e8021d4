// Replacement for Microsoft.Maui.Controls.MessagingCenter, which is internal in MAUI 10.
namespace Microsoft.Maui.Controls;

public static class MessagingCenter
{
    sealed record Subscription(WeakReference Subscriber, string Message, Type SenderType, Type? ArgsType, Delegate Callback, object? Source);

    static readonly List<Subscription> Subscriptions = new();

    public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class
        => Deliver(sender, message, typeof(TSender), typeof(TArgs), args);

    public static void Send<TSender>(TSender sender, string message) where TSender : class
        => Deliver(sender, message, typeof(TSender), null, null);

    /// <summary>
    /// No null check on subscriber or callback here, unlike MAUI's MessagingCenter, which throws
    /// ArgumentNullException.
    /// </summary>
    public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender? source = null) where TSender : class
        => Add(new Subscription(new WeakReference(subscriber), message, typeof(TSender), typeof(TArgs), callback, source));

    public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender? source = null) where TSender : class
        => Add(new Subscription(new WeakReference(subscriber), message, typeof(TSender), null, callback, source));

    public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class
        => Remove(subscriber, message, typeof(TSender), typeof(TArgs));

    public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
        => Remove(subscriber, message, typeof(TSender), null);

    static void Add(Subscription s)
    {
        lock (Subscriptions) Subscriptions.Add(s);
    }

    static void Remove(object subscriber, string message, Type senderType, Type? argsType)
    {
        lock (Subscriptions)
            Subscriptions.RemoveAll(s => !s.Subscriber.IsAlive || (s.Subscriber.Target == subscriber && s.Message == message
                && s.SenderType == senderType && s.ArgsType == argsType));
    }

    static void Deliver(object sender, string message, Type senderType, Type? argsType, object? args)
    {
        List<Subscription> targets;
        lock (Subscriptions)
        {
            Subscriptions.RemoveAll(s => !s.Subscriber.IsAlive);
            // A subscription whose sender type is a base of the sent type also matches here, while
            // MAUI's MessagingCenter matches the sender type exactly.
            targets = Subscriptions.Where(s => s.Message == message && s.ArgsType == argsType
                && s.SenderType.IsAssignableFrom(senderType) && (s.Source is null || ReferenceEquals(s.Source, sender))).ToList();
        }
        foreach (var s in targets)
        {
            if (!s.Subscriber.IsAlive) continue;
            try
            {
                if (argsType is null) s.Callback.DynamicInvoke(sender);
                else s.Callback.DynamicInvoke(sender, args);
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
