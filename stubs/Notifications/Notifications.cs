// Stand-in for the toast API of CommunityToolkit.WinUI.Notifications (ToastContentBuilder,
// ToastNotificationManagerCompat) and Windows.UI.Notifications (ToastNotification). Windows toasts and
// the Action Center do not exist on Linux/Mono, and the toolkit package is not served here. Only the
// members the program calls. A shown toast goes to the history (a newer one with the same Tag and
// Group replaces the older one, expired ones drop out, as on Windows) and is written to standard
// output as one line: its texts and the activation URI.
using Windows.UI.Notifications;

namespace CommunityToolkit.WinUI.Notifications
{
    public sealed class ToastContentBuilder
    {
        readonly List<string> texts = [];
        Uri activation;
        public ToastContentBuilder AddText(string text) { texts.Add(text); return this; }
        public ToastContentBuilder SetProtocolActivation(Uri protocol) { activation = protocol; return this; }
        public void Show(Action<ToastNotification> customize)
        {
            var toast = new ToastNotification(texts.ToArray(), activation);
            customize?.Invoke(toast);
            ToastNotificationManagerCompat.History.Add(toast);
            Console.WriteLine(("Powiadomienie: " + string.Join(" | ", toast.Texts) + " -> " + toast.ActivationUri)
                .Replace('\r', ' ').Replace('\n', ' '));
        }
    }

    public static class ToastNotificationManagerCompat
    {
        public static ToastNotificationHistoryCompat History { get; } = new();
    }

    public sealed class ToastNotificationHistoryCompat
    {
        readonly List<ToastNotification> shown = [];
        internal ToastNotificationHistoryCompat() { }
        internal void Add(ToastNotification toast)
        {
            lock (shown)
            {
                if (!string.IsNullOrEmpty(toast.Tag)) shown.RemoveAll(t => t.Tag == toast.Tag && t.Group == toast.Group);
                shown.Add(toast);
            }
        }
        public IReadOnlyList<ToastNotification> GetHistory()
        {
            lock (shown) return shown.Where(t => t.ExpirationTime is not { } end || end > DateTimeOffset.Now).ToArray();
        }
    }
}

namespace Windows.UI.Notifications
{
    public sealed class ToastNotification
    {
        internal ToastNotification(IReadOnlyList<string> texts, Uri activationUri) { Texts = texts; ActivationUri = activationUri; }
        public IReadOnlyList<string> Texts { get; }
        public Uri ActivationUri { get; }
        public string Tag { get; set; }
        public string Group { get; set; }
        public DateTimeOffset? ExpirationTime { get; set; }
    }
}
