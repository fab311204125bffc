using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Obronex.Meter;

/// <summary>
/// The reading half. The position reader is a separate program that listens to the client's own
/// movement packets (through Npcap) and writes one JSON position per line on its output, such as
/// {"clientAt":…,"session":…,"opcode":"…","x":…,"y":…,"z":…}, and "Error: message" lines on its
/// error output when it fails.
/// </summary>
internal sealed partial class ClientPositionCapture
{
  private static readonly JsonSerializerOptions lineOptions = new() { PropertyNameCaseInsensitive = true };

  /// <summary>The reader installed beside AionLive; it is not part of this repository (see README).</summary>
  internal static ProcessStartInfo Reader() => new(Path.Combine(AppContext.BaseDirectory, "ClientPosition", "client-position-reader.exe"));

  /// <summary>Starts the reader once; a reader that cannot start leaves the status on the failure.</summary>
  internal void Start(ProcessStartInfo? reader = null)
  {
    var info = reader ?? Reader();
    info.UseShellExecute = false;
    info.CreateNoWindow = true;
    info.RedirectStandardOutput = info.RedirectStandardError = info.RedirectStandardInput = true;
    var next = new Process { StartInfo = info };
    next.OutputDataReceived += Read;
    next.ErrorDataReceived += ReadError;
    next.Exited += Exited;
    lock (gate)
    {
      if (disposed || process is not null) { next.Dispose(); return; }
      process = next;
      phase = "startup";
    }
    try
    {
      next.Start();
      lock (gate) started = true;
      next.BeginOutputReadLine();
      next.BeginErrorReadLine();
      // Exit is watched only once both outputs are read, so Exited can wait for their last lines.
      next.EnableRaisingEvents = true;
    }
    catch (Win32Exception error)
    {
      // 740 is ERROR_ELEVATION_REQUIRED: the reader needs administrator rights.
      lock (gate)
      {
        errorType = nameof(Win32Exception);
        errorCode = error.NativeErrorCode;
        state = error.NativeErrorCode == 740 ? "administrator-required" : "capture-error";
        process = null;
      }
      next.Dispose();
    }
    SaveDiagnostics();
  }

  private void Accept(string line)
  {
    ClientPosition? position;
    try { position = JsonSerializer.Deserialize<ClientPosition>(line, lineOptions); }
    catch (JsonException) { return; }
    // Bounds as for the engine's own positions.
    if (position is null || !new[] { position.X, position.Y, position.Z }.All(v => double.IsFinite(v) && Math.Abs(v) < 2_000_000)) return;
    bool first;
    lock (gate)
    {
      if (disposed) return;
      // At is when AionLive received it, on the same clock as the engine's positions.
      latest = position with { At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
      first = state != "ready";
      state = "ready";
      phase = "reading";
    }
    if (first) SaveDiagnostics();
  }

  private void Exited(object? sender, EventArgs e)
  {
    if (sender is not Process ended) return;
    lock (gate) if (disposed || !ReferenceEquals(ended, process)) return;
    // Waits for the last output lines, so the error that ended the reader is known.
    try { ended.WaitForExit(); }
    catch (InvalidOperationException) { return; }
    lock (gate)
    {
      if (disposed) return;
      exitCode = ended.ExitCode;
      phase = "exited";
      state = errorType switch { "PermissionError" => "administrator-required", "Scapy_Exception" => "npcap-required", _ => "capture-error" };
    }
    SaveDiagnostics();
  }

  public void Dispose()
  {
    Process? running;
    lock (gate)
    {
      if (disposed) return;
      disposed = true;
      running = process;
      process = null;
    }
    if (running is null) return;
    try { if (!running.HasExited) running.Kill(true); }
    catch (Exception error) when (error is InvalidOperationException or Win32Exception) { }
    running.Dispose();
  }
}
