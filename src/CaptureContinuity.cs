using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Obronex.Meter;

/// <summary>
/// Runs the capture in a helper process of this same program (--capture-host &lt;pipe&gt;), so a fight
/// keeps being captured while the window restarts for an update. The client sends one command a
/// line over a named pipe ("start", "pause", "resume", "reset", "snapshot", "preserve", "release")
/// and reads one JSON answer a line; the host drives an in-process A2ToolsCapture.
/// </summary>
public sealed class CaptureContinuity : IDisposable
{
    /// <summary>How long a host waits for a client: its first one, or the next one after an update.</summary>
    internal static readonly TimeSpan Linger = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    private sealed record Hello(Guid Session, int ProcessId);
    private sealed record Reply(string? Value, string? Error);

    private readonly object gate = new();
    private readonly NamedPipeClientStream pipe;
    private readonly StreamReader reader;
    private readonly StreamWriter writer;

    /// <summary>The host's capture session: it outlives this window when the host is kept for an update.</summary>
    public Guid Session { get; }
    /// <summary>The helper process that captures.</summary>
    public int ProcessId { get; }

    /// <summary>One host per Windows user.</summary>
    internal static string DefaultPipe => "ObronexCapture-" + Environment.UserName;

    /// <summary>
    /// Connects to the host on this pipe (the user's own when null). With start, a missing host is
    /// launched from this program's executable; without, the host must be there already.
    /// </summary>
    public CaptureContinuity(string? pipeName, bool start)
    {
        var name = pipeName ?? DefaultPipe;
        pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        try
        {
            try { pipe.Connect(start ? 500 : (int)ConnectTimeout.TotalMilliseconds); }
            catch (TimeoutException) when (start)
            {
                var program = StageHost(false);
                using var host = Process.Start(new ProcessStartInfo(program, ["--capture-host", name])
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(program) });
                pipe.Connect((int)ConnectTimeout.TotalMilliseconds);
            }
            reader = new StreamReader(pipe, Utf8, false, 4096, leaveOpen: true);
            writer = new StreamWriter(pipe, Utf8, 4096, leaveOpen: true) { AutoFlush = true };
            var hello = JsonSerializer.Deserialize<Hello>(reader.ReadLine() ?? throw Stopped())!;
            Session = hello.Session;
            ProcessId = hello.ProcessId;
        }
        catch (TimeoutException) { pipe.Dispose(); throw new IOException("Le moteur de capture AionLive ne répond pas."); }
        catch { pipe.Dispose(); throw; }
    }

    private static IOException Stopped() => new("Le moteur de capture AionLive s’est arrêté.");

    /// <summary>The host's answer ("snapshot" gives the engine's JSON); a command the host refuses throws its message.</summary>
    public string Request(string command)
    {
        lock (gate)
        {
            writer.WriteLine(command);
            var reply = JsonSerializer.Deserialize<Reply>(reader.ReadLine() ?? throw Stopped())!;
            return reply.Error is null ? reply.Value ?? "" : throw new InvalidOperationException(reply.Error);
        }
    }

    /// <summary>Keeps the host capturing after this client leaves, until the next window connects.</summary>
    public void PreserveForUpdate() => Request("preserve");

    /// <summary>Lets the host stop when this client leaves; a host already gone has nothing to keep.</summary>
    public void CancelPreservation()
    {
        try { Request("release"); }
        catch (IOException) { }
    }

    public void Dispose()
    {
        lock (gate)
        {
            reader.Dispose();
            writer.Dispose();
            pipe.Dispose();
        }
    }

    /// <summary>
    /// Serves one client at a time on this pipe. The host stops when its client leaves, unless that
    /// client asked to be preserved (never for a test host), or when no client comes within Linger.
    /// </summary>
    public static async Task RunHost(string pipe, bool test, CancellationToken cancellation)
    {
        using var capture = new A2ToolsCapture();
        var hello = JsonSerializer.Serialize(new Hello(Guid.NewGuid(), Environment.ProcessId));
        var started = false;
        try
        {
            while (true)
            {
                await using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                using (var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    wait.CancelAfter(Linger);
                    try { await server.WaitForConnectionAsync(wait.Token); }
                    catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return; }
                }
                var preserved = false;
                using var reader = new StreamReader(server, Utf8, false, 4096, leaveOpen: true);
                await using var writer = new StreamWriter(server, Utf8, 4096, leaveOpen: true) { AutoFlush = true };
                try
                {
                    await writer.WriteLineAsync(hello.AsMemory(), cancellation);
                    while (await reader.ReadLineAsync(cancellation) is { } command)
                    {
                        Reply reply;
                        try
                        {
                            reply = new(command switch
                            {
                                // A new window asks again: the engine opens the network once.
                                "start" => Run(() => { if (!started) capture.Start(); started = true; }),
                                "pause" or "resume" => Run(() => capture.SetPaused(command == "pause")),
                                "reset" => Run(capture.Reset),
                                "snapshot" => capture.ReadJson(),
                                "preserve" or "release" => Run(() => preserved = command == "preserve"),
                                _ => throw new InvalidOperationException("Commande de capture inconnue : " + command)
                            }, null);
                        }
                        catch (Exception error) when (error is not OutOfMemoryException) { reply = new(null, error.Message); }
                        await writer.WriteLineAsync(JsonSerializer.Serialize(reply).AsMemory(), cancellation);
                    }
                }
                // A client that breaks the pipe has left like one that closes it.
                catch (IOException) { }
                if (test || !preserved) return;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    private static string Run(Action action)
    {
        action();
        return "";
    }

    /// <summary>
    /// Copies this program's files to the folder the capture host runs from, under Regions.Root, and
    /// writes the local engine it loads, so that no file of the install folder is in use while a host
    /// kept for an update goes on capturing. A copy of another size or date is rewritten; verify also
    /// compares the bytes of the files and of the engine. A running host keeps the files it loaded:
    /// the next capture start uses these. Returns the host's executable.
    /// </summary>
    public static string StageHost(bool verify)
    {
        A2ToolsCapture.StageEngine(verify);
        var program = Environment.ProcessPath ?? throw new IOException("Exécutable introuvable.");
        var installed = AppContext.BaseDirectory;
        var folder = Path.Combine(Regions.Root, "capture-host");
        foreach (var file in Directory.EnumerateFiles(installed, "*", SearchOption.AllDirectories))
        {
            var origin = new FileInfo(file);
            var copy = new FileInfo(Path.Combine(folder, Path.GetRelativePath(installed, file)));
            if (copy.Exists && copy.Length == origin.Length && copy.LastWriteTimeUtc == origin.LastWriteTimeUtc
                && (!verify || File.ReadAllBytes(copy.FullName).AsSpan().SequenceEqual(File.ReadAllBytes(file)))) continue;
            // Copied beside its place, then moved over it, so a host never starts from a partial file.
            Directory.CreateDirectory(copy.DirectoryName!);
            File.Copy(file, copy.FullName + ".tmp", true);
            File.Move(copy.FullName + ".tmp", copy.FullName, true);
        }
        return Path.Combine(folder, Path.GetRelativePath(installed, program));
    }
}
