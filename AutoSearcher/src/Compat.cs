using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace AutoSearcher;

/// <summary>
/// Newer .NET and WinForms APIs that Mono's class library lacks, each written with what Mono has.
/// </summary>
internal static class Compat
{
    static readonly ConditionalWeakTable<TextBox, string> placeholders = new();
    extension(Control control)
    {
        // Mono's WinForms lays out at 96 DPI and does not scale controls.
        public int DeviceDpi => 96;
        /// <summary>
        /// Mono's DrawToBitmap paints the control alone, without its child controls, so pictures
        /// of windows are taken from the screen as they are shown there.
        /// </summary>
        public void CaptureScreen(Bitmap bitmap, Rectangle target)
        {
            control.Refresh(); Application.DoEvents();
            var screen = control.Parent is null ? control.Bounds : control.Parent.RectangleToScreen(control.Bounds);
            using var g = Graphics.FromImage(bitmap);
            g.CopyFromScreen(screen.X, screen.Y, target.X, target.Y, target.Size);
        }
    }
    extension(TextBox box)
    {
        // Mono's TextBox draws no cue banner; the text is only kept.
        public string PlaceholderText
        {
            get => placeholders.TryGetValue(box, out var text) ? text : "";
            set { placeholders.Remove(box); placeholders.Add(box, value); }
        }
    }
    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        public static string ProcessPath => System.Reflection.Assembly.GetEntryAssembly()!.Location;
    }
    extension(Enum)
    {
        public static T[] GetValues<T>() where T : struct, Enum => (T[])Enum.GetValues(typeof(T));
    }
    extension(Task task)
    {
        public async Task WaitAsync(TimeSpan timeout, CancellationToken ct = default)
        {
            // The cancellation is taken up asynchronously, as on .NET, so the other callbacks
            // registered on ct still run before the waiter goes on.
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var delay = new CancellationTokenSource();
            using (ct.Register(() => cancelled.TrySetResult(true)))
            {
                var first = await Task.WhenAny(task, cancelled.Task, Task.Delay(timeout, delay.Token));
                delay.Cancel();
                if (first == cancelled.Task) ct.ThrowIfCancellationRequested();
                if (first != task) throw new TimeoutException();
            }
            await task;
        }
    }
    extension<T>(Task<T> task)
    {
        public async Task<T> WaitAsync(TimeSpan timeout, CancellationToken ct = default) { await ((Task)task).WaitAsync(timeout, ct); return await task; }
        public Task<T> WaitAsync(CancellationToken ct) => task.WaitAsync(Timeout.InfiniteTimeSpan, ct);
    }
    extension(string text)
    {
        public string ReplaceLineEndings() => Regex.Replace(text, "\r\n|[\r\n\f\u0085\u2028\u2029]", Environment.NewLine);
    }
    /// <summary>Runs configure on the value and returns the value, for building controls inline.</summary>
    public static T With<T>(this T value, Action<T> configure) { configure(value); return value; }
}

/// <summary>The plain net48 form of the bootstrap that WinForms generates on .NET 6 and later.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}

/// <summary>The non-generic TaskCompletionSource of .NET 5, as far as the program uses it.</summary>
internal sealed class TaskCompletionSource(TaskCreationOptions options)
{
    readonly TaskCompletionSource<bool> inner = new(options);
    public Task Task => inner.Task;
    public bool TrySetResult() => inner.TrySetResult(true);
    public bool TrySetException(Exception exception) => inner.TrySetException(exception);
}
