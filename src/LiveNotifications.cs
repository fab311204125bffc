/*
 * Queues popup notifications and shows at most three at a time, keeping up to eight more waiting
 * and dropping any pushes beyond that. Each popup gets callbacks that read the host's anchor,
 * saved position and background opacity when it needs them. Closing a popup frees its slot and
 * pulls the next queued item. After Dispose, nothing new is queued or shown.
 */
using System.Windows;

namespace Obronex.Meter;

internal sealed class LiveNotifications : IDisposable
{
    private readonly Queue<(string Title, string Message, string Color, bool Sound, int Volume, Action? Action, string ActionLabel)> pending = new();
    private readonly List<LiveNotification> active = [];
    private bool disposed;
    internal Func<(Rect Target, Rect Area)>? Anchor { get; set; }
    internal Func<Point?>? SavedPosition { get; set; }
    internal Action<Point?>? PositionChanged { get; set; }
    internal Func<double>? BackgroundOpacity { get; set; }
    internal int ActiveCount => active.Count;
    internal double StackHeight => active.Sum(w => w.ActualHeight + 4);
    internal IReadOnlyList<LiveNotification> Active => active;

    internal void Push(string title, string message, string color, bool sound = false, int volume = 25, Action? action = null, string actionLabel = "Ouvrir")
    {
        if (disposed) return;
        // Once eight items wait, a new push is lost, but Next still runs. Volume is clamped here,
        // so 150 becomes 100.
        if (pending.Count < 8) pending.Enqueue((title, message, color, sound, Math.Clamp(volume, 0, 100), action, actionLabel));
        Next();
    }
    private void Next()
    {
        while (!disposed && active.Count < 3 && pending.Count > 0)
        {
            var content = pending.Dequeue();
            // The variable exists before construction so the offset lambda can find this popup in
            // active by reference.
            LiveNotification? popup = null;
            // With no Anchor set, the target falls back to a 300-wide, zero-height strip at the
            // top right of the work area. The offset is the height plus a 4 px gap of each popup
            // ahead of this one in active, so popups of 80 and 60 above it give 148.
            popup = new LiveNotification(content.Title, content.Message, content.Color,
                () => Anchor?.Invoke() ?? (new Rect(SystemParameters.WorkArea.Right - 300, SystemParameters.WorkArea.Top, 300, 0), SystemParameters.WorkArea),
                () => active.TakeWhile(w => w != popup).Sum(w => w.ActualHeight + 4),
                () => SavedPosition?.Invoke(),
                point => PositionChanged?.Invoke(point),
                () => BackgroundOpacity?.Invoke() ?? 0.90,
                content.Action, content.ActionLabel);
            active.Add(popup);
            // Closing frees a slot and refills it from the queue. After Dispose, Next's disposed
            // check stops the refill.
            popup.Closed += (_, _) =>
            {
                active.Remove(popup);
                Next();
            };
            popup.Show();
            if (content.Sound) EventAlertSound.Play(content.Volume);
        }
    }
    public void Dispose()
    {
        disposed = true;
        pending.Clear();
        // The loop works on a copy because each Close raises Closed, which removes the popup from
        // active.
        foreach (var popup in active.ToArray()) popup.Close();
        active.Clear();
    }
}
