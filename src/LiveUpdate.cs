using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Obronex.Meter;

/// <summary>The handoff plan.json that the running app writes for the update helper.</summary>
internal sealed record UpdatePlan(string Target, string Payload, string Sha256, long Size, int ParentProcessId, long ParentStartTicksUtc, string Nonce);

/// <summary>
/// Software updates. The running app downloads the new AionLive.exe to UpdateRoot\&lt;nonce&gt;\update.exe,
/// writes plan.json beside it and starts that download as the helper (--apply-update). The helper
/// writes "ready", waits for "go" and for the app to exit, swaps the install, checks that the new
/// version starts (--update-probe) and relaunches it with --update-ack, which marks the download
/// completed. A failed check puts the previous version back and starts it again.
/// </summary>
internal static class LiveUpdate
{
    /// <summary>The release announcement: {version, size, sha256, notes[]}, beside the downloads.</summary>
    internal const string FeedUrl = "https://obronex.example/downloads/latest.json";
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    internal static string InstalledVersion => typeof(LiveUpdate).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    internal static string UpdateRoot => Path.Combine(Regions.Root, "updates");
    internal static string PlanPath(string nonce) => Path.Combine(UpdateRoot, nonce, "plan.json");

    /// <summary>Missing parts count as 0, so "1.2" equals "1.2.0"; text that is no version gives null.</summary>
    internal static Version? ParseVersion(string? value) => Version.TryParse(value, out var v)
        ? new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision)) : null;

    internal static bool Newer(string candidate, string installed) =>
        ParseVersion(candidate) is { } next && ParseVersion(installed) is { } current && next > current;

    /// <summary>Written by the new version once it runs: by the probe, then by the relaunched app.</summary>
    internal static void Acknowledge(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, InstalledVersion);
    }

    /// <summary>The announced release when it is newer than this one, null when already up to date.</summary>
    internal static async Task<LiveRelease?> CheckAsync(CancellationToken cancellation)
    {
        var text = await http.GetStringAsync(FeedUrl, cancellation);
        var release = JsonSerializer.Deserialize<LiveRelease>(text, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("Annonce de mise à jour vide.");
        if (ParseVersion(release.Version) is null || release.Size <= 0 || release.Sha256 is null || !Regex.IsMatch(release.Sha256, "^[0-9a-fA-F]{64}$"))
            throw new InvalidDataException("Annonce de mise à jour invalide.");
        return Newer(release.Version, InstalledVersion) ? release with { Notes = release.Notes ?? [] } : null;
    }

    internal static async Task DownloadAsync(LiveRelease release, string path, IProgress<double> percent, CancellationToken cancellation)
    {
        // Ten minutes for the whole file; a stalled transfer ends as a cancellation.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        using (var response = await http.GetAsync(release.Download, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(timeout.Token);
            await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, timeout.Token)) > 0)
            {
                total += read;
                if (total > release.Size) throw new InvalidDataException("Le téléchargement dépasse la taille annoncée.");
                await target.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                percent.Report(total * 100.0 / release.Size);
            }
        }
        Verify(path, release.Sha256, release.Size);
    }

    internal static void Verify(string path, string sha256, long size)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length != size) throw new InvalidDataException("Téléchargement incomplet.");
        using var stream = file.OpenRead();
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Téléchargement corrompu : l’empreinte ne correspond pas.");
    }

    /// <summary>Throws UnauthorizedAccessException when the folder of the executable cannot be written.</summary>
    internal static void ProbeWritable(string exePath)
    {
        var probe = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(exePath))!, ".aionlive-update-" + Guid.NewGuid().ToString("N"));
        try { File.WriteAllBytes(probe, []); }
        finally { if (File.Exists(probe)) File.Delete(probe); }
    }

    /// <summary>
    /// The plan must sit as plan.json in its own &lt;nonce&gt; folder and name the update.exe beside it,
    /// an absolute .exe target and a SHA-256, so a plan file cannot point the helper anywhere else.
    /// </summary>
    internal static UpdatePlan ReadPlan(string planPath)
    {
        var path = Path.GetFullPath(planPath);
        var file = new FileInfo(path);
        if (!file.Exists || file.Length > 65536) throw new InvalidDataException("Plan de mise à jour introuvable.");
        UpdatePlan? plan;
        try { plan = JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(path)); }
        catch (JsonException) { plan = null; }
        var folder = Path.GetDirectoryName(path)!;
        if (plan is null || plan.Nonce is null || !Regex.IsMatch(plan.Nonce, "^[a-f0-9]{32}$")
            || file.Name != "plan.json" || Path.GetFileName(folder) != plan.Nonce
            || plan.Payload is null || !Path.IsPathFullyQualified(plan.Payload)
            || !Path.GetFullPath(plan.Payload).Equals(Path.Combine(folder, "update.exe"), StringComparison.OrdinalIgnoreCase)
            || plan.Target is null || !Path.IsPathFullyQualified(plan.Target) || !plan.Target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || plan.Size <= 0 || plan.Sha256 is null || !Regex.IsMatch(plan.Sha256, "^[0-9a-fA-F]{64}$"))
            throw new InvalidDataException("Plan de mise à jour invalide.");
        return plan;
    }

    /// <summary>Starts the downloaded version as the helper and returns once it has written "ready".</summary>
    internal static async Task<Process> StartHelperAsync(string planPath, CancellationToken cancellation)
    {
        var plan = ReadPlan(planPath);
        var folder = Path.GetDirectoryName(Path.GetFullPath(planPath))!;
        var start = new ProcessStartInfo(plan.Payload) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder };
        start.ArgumentList.Add("--apply-update");
        start.ArgumentList.Add(Path.GetFullPath(planPath));
        var helper = Process.Start(start) ?? throw new IOException("La préparation de la mise à jour n’a pas démarré.");
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromMinutes(1));
            while (!File.Exists(Path.Combine(folder, "ready")))
            {
                if (helper.HasExited) throw new IOException("La préparation de la mise à jour s’est arrêtée.");
                await Task.Delay(200, timeout.Token);
            }
            return helper;
        }
        catch
        {
            if (!helper.HasExited) helper.Kill(true);
            helper.Dispose();
            throw;
        }
    }

    /// <summary>The helper side (--apply-update): it runs from the download, never from the install.</summary>
    internal static async Task ApplyAsync(string planPath)
    {
        var plan = ReadPlan(planPath);
        var folder = Path.GetDirectoryName(Path.GetFullPath(planPath))!;
        Verify(plan.Payload, plan.Sha256, plan.Size);
        File.WriteAllText(Path.Combine(folder, "ready"), plan.Nonce);
        // The app writes "go" (holding the nonce) only after its last save; it may first wait for
        // a fight to end. An app that closes or crashes without it abandons the update.
        var go = Path.Combine(folder, "go");
        var deadline = DateTime.UtcNow.AddMinutes(30);
        while (!(File.Exists(go) && File.ReadAllText(go) == plan.Nonce))
        {
            if (DateTime.UtcNow > deadline || !ParentRunning(plan)) throw new IOException("La mise à jour a été abandonnée avant son lancement.");
            await Task.Delay(250);
        }
        for (var waited = 0; ParentRunning(plan); waited += 200)
        {
            if (waited >= 60_000) throw new IOException("L’ancienne version ne s’est pas fermée.");
            await Task.Delay(200);
        }
        Install(plan, folder);
    }

    /// <summary>The parent is matched by id and start time, so a reused process id is not waited for.</summary>
    private static bool ParentRunning(UpdatePlan plan)
    {
        try
        {
            using var parent = Process.GetProcessById(plan.ParentProcessId);
            return !parent.HasExited && parent.StartTime.ToUniversalTime().Ticks == plan.ParentStartTicksUtc;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
    }

    private static void Install(UpdatePlan plan, string folder)
    {
        var probe = Path.Combine(folder, "probe");
        var swap = CleanUpdateFolder.Prepare(plan.Target, plan.Payload, plan.Nonce, CleanUpdateFolder.RegisteredDirectory());
        if (swap is not null)
        {
            try
            {
                swap.Install();
                if (!Probe(plan.Target, probe)) throw new IOException("La nouvelle version n’a pas démarré.");
                swap.Complete();
            }
            catch
            {
                swap.Rollback();
                Start(plan.Target)?.Dispose();
                throw;
            }
            finally { swap.CleanStaging(); }
        }
        else
        {
            // Outside the registered install folder only the executable is replaced; the previous
            // one waits beside it until the new one has started.
            var previous = plan.Target + ".previous-" + plan.Nonce;
            File.Move(plan.Target, previous);
            try
            {
                File.Copy(plan.Payload, plan.Target);
                if (!Probe(plan.Target, probe)) throw new IOException("La nouvelle version n’a pas démarré.");
            }
            catch
            {
                if (File.Exists(plan.Target)) File.Delete(plan.Target);
                File.Move(previous, plan.Target);
                Start(plan.Target)?.Dispose();
                throw;
            }
            File.Delete(previous);
        }
        Start(plan.Target, "--update-ack", Path.Combine(folder, "ack"))?.Dispose();
    }

    /// <summary>The installed version must start, acknowledge with this version and exit 0 within a minute.</summary>
    private static bool Probe(string target, string path)
    {
        if (File.Exists(path)) File.Delete(path);
        using var process = Start(target, "--update-probe", path);
        if (process is null) return false;
        if (!process.WaitForExit(60_000))
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
            return false;
        }
        return process.ExitCode == 0 && File.Exists(path) && File.ReadAllText(path) == InstalledVersion;
    }

    private static Process? Start(string target, params string[] arguments)
    {
        var start = new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target)! };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start);
    }

    /// <summary>Folders of updates whose new version has started ("ack") are deleted; one in use stays for next time.</summary>
    internal static void CleanCompletedDownloads()
    {
        if (!Directory.Exists(UpdateRoot)) return;
        foreach (var folder in Directory.EnumerateDirectories(UpdateRoot))
        {
            if (!File.Exists(Path.Combine(folder, "ack"))) continue;
            try { Directory.Delete(folder, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
