namespace Obronex.Meter;

/// <summary>
/// Messages from later launches ("activate" or an obronex-live:// link) that arrive before the
/// workspace exists. Links wait in arrival order until Unlock hands them to the main window; an
/// activation meanwhile only brings the waiting window (the tutorial) forward.
/// </summary>
internal sealed class StartupInbox
{
    private readonly Queue<string> links = new();
    private Action? activate;
    private Action<string>? openLink;

    internal Action? ActivateWaiting { get; set; }

    internal void Accept(string message)
    {
        if (message == "activate")
        {
            if (activate is not null) activate();
            else ActivateWaiting?.Invoke();
            return;
        }
        if (openLink is not null) openLink(message);
        else links.Enqueue(message);
    }

    /// <summary>
    /// The workspace is already open when this runs, so a queued activation is not replayed; the
    /// queued links are, in order.
    /// </summary>
    internal void Unlock(Action activate, Action<string> openLink)
    {
        this.activate = activate;
        this.openLink = openLink;
        while (links.TryDequeue(out var link)) openLink(link);
    }
}

/// <summary>Runs its callback once, on the first Raise; later calls do nothing.</summary>
internal sealed class StartupReadySignal(Action onReady)
{
    private Action? pending = onReady;

    internal void Raise()
    {
        var run = pending;
        pending = null;
        run?.Invoke();
    }
}
