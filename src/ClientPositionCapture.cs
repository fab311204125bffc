/*
 * Holds the latest player position read from a separate reader process and merges it into radar
 * frames, along with the reader's state. Standard output lines go to Accept and error lines to
 * AcceptError through the process event handlers. Diagnostics takes a snapshot under the gate
 * lock, and SaveDiagnostics writes it as JSON under the radar data root, ignoring I/O and access
 * failures.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using AionDpsMeter.Services.Services;
using AionDpsMeter.Solo;
using Obronex.Meter.Radar;
namespace Obronex.Meter;

/// <summary>
/// World and LocalId are left at their defaults here and filled in from the frame by Merge.
/// </summary>
internal sealed record ClientPosition(
    long At,
    long ClientAt,
    int Session,
    string Opcode,
    double X,
    double Y,
    double Z,
    int? World = null,
    int LocalId = 0);

internal sealed record ClientReaderDiagnostics(
    string State,
    string Phase,
    string? ErrorType,
    int? ErrorCode,
    int? ExitCode,
    bool Started);

internal sealed partial class ClientPositionCapture : IDisposable
{
  internal ClientReaderDiagnostics Diagnostics
  {
    // Built inside the lock so all fields come from one consistent moment.
    get { lock (gate) return new(state, phase, errorType, errorCode, exitCode, started); }
  }

  private void SaveDiagnostics()
  {
    try
    {
      Directory.CreateDirectory(Obronex.Meter.Radar.Regions.Root);
      File.WriteAllText(Path.Combine(Obronex.Meter.Radar.Regions.Root, "radar-reader-status.json"), JsonSerializer.Serialize(Diagnostics));
    }
    catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { }
  }

  internal void AcceptError(string line)
  {
    // The error type is the text before the first colon, e.g. "PermissionError: denied" gives
    // "PermissionError"; other prefixes are ignored.
    var error = line.Split(':', 2)[0].Trim();
    if (error is not ("ImportError" or "ModuleNotFoundError" or "PermissionError" or "Scapy_Exception" or "OSError" or "RuntimeError" or "ValueError" or "AttributeError" or "TypeError")) return;
    lock (gate) { errorType = error; phase = "startup"; }
    SaveDiagnostics();
  }
  /// <summary>
  /// Guards every mutable field below, since output handlers and readers run on different threads.
  /// </summary>
  private readonly object gate = new();
  private Process? process;
  private ClientPosition? latest;
  private string state = "waiting-connection";
  private string phase = "idle";
  private string? errorType;
  private int? errorCode;
  private int? exitCode;
  private bool started;
  private bool disposed;

  internal string Status
  {
    get
    {
      // Unlisted states, including the initial waiting-connection, show the reload-character
      // message.
      lock (gate) return state switch
      {
        "ready" => "Position joueur · lecture locale",
        "administrator-required" => "Radar : lancer AionLive en administrateur",
        "npcap-required" => "Radar : Npcap nécessaire",
        "capture-error" => "Radar : lecture du déplacement interrompue",
        _ => "Radar : recharger le personnage pour suivre sa position",
      };
    }
  }

  internal RadarFrame? Merge(RadarFrame? frame)
  {
    if (frame is null) return null;
    ClientPosition? position;
    lock (gate) position = latest;
    // Status and diagnostics are attached even when the position is not used.
    var updated = frame with { ClientStatus = Status, ClientDiagnostics = Diagnostics };
    // The position is skipped for paused frames, frames with no world or local id, frames with no
    // candidate 0, or when it is older than candidate 0 (e.g. candidate 0 At 100 against position
    // At 90).
    if (position is null || frame.Paused || frame.World is not int world || frame.LocalId <= 0 ||
        !frame.Candidates.TryGetValue(0, out var screen) || position.At < screen.At) return updated;
    if (frame.Candidates.TryGetValue(frame.LocalId, out var fresher) && fresher.At > position.At) return updated;
    // Copies the dictionary so the incoming frame's candidates stay unchanged, and marks the entry
    // as from the client.
    var candidates = new Dictionary<int, RadarCandidate>(frame.Candidates) { [frame.LocalId] = new(frame.LocalId, position.X, position.Y, position.Z, position.At, "client") };
    return updated with { Candidates = candidates, ClientPosition = position with { World = frame.World, LocalId = frame.LocalId } };
  }

  private void Read(object? sender, DataReceivedEventArgs e) { if (e.Data is not null) Accept(e.Data); }
  private void ReadError(object? sender, DataReceivedEventArgs e) { if (e.Data is not null) AcceptError(e.Data); }

  public ClientPositionCapture() { }
}
