/*
 * Tracks, per account scope, which guild events set for later the same day have been seen and
 * which are unread, persisting the state as JSON. Observe filters the incoming list and marks
 * unseen ids unread. On a scope's first observation it only records them, then trims history and
 * saves when something changed. Acknowledge clears the unread set. GuildEventSound plays the alert
 * file on the UI thread, replacing any sound already playing.
 */
using System.IO;

namespace Obronex.Meter;

internal sealed record GuildEventNotice(string Id,string Name,DateTimeOffset Date,bool SignedUp,string Timezone="Europe/Paris");

internal sealed class GuildEventInbox
{
    internal sealed class State
    {
        public int DaySchema{get;set;}
        public List<string> Seen{get;set;}=new();
        public HashSet<string> Unread{get;set;}=new();
    }
    private readonly string path;
    private readonly Dictionary<string,State> scopes;
    private string current=string.Empty;
    private GuildEventNotice[] available=Array.Empty<GuildEventNotice>();
    internal GuildEventInbox(string path)
    {
        this.path=path;
        // A missing, unreadable or malformed file starts with no scopes.
        try{scopes=System.Text.Json.JsonSerializer.Deserialize<Dictionary<string,State>>(File.ReadAllText(path))??new();}
        catch(Exception e)when(e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException){scopes=new();}
    }
    internal int UnreadCount=>current.Length>0&&scopes.TryGetValue(current,out var state)?state.Unread.Count:0;
    /// <summary>
    /// Returns the last unread event in the order of the current filtered list.
    /// </summary>
    internal GuildEventNotice? LatestUnread=>available.LastOrDefault(e=>scopes.GetValueOrDefault(current)?.Unread.Contains(e.Id)==true);
    /// <summary>
    /// Compares calendar dates in the event's time zone, falling back to a fixed default zone when
    /// the id is unknown.
    /// </summary>
    internal static bool IsEventDay(GuildEventNotice entry,DateTimeOffset now)
    {
        TimeZoneInfo zone;
        try{zone=TimeZoneInfo.FindSystemTimeZoneById(entry.Timezone);}
        catch(Exception e)when(e is TimeZoneNotFoundException or InvalidTimeZoneException)
        {zone=TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris");}
        return TimeZoneInfo.ConvertTime(entry.Date,zone).Date==TimeZoneInfo.ConvertTime(now,zone).Date;
    }
    internal GuildEventNotice[] Observe(string scope,IEnumerable<GuildEventNotice> source,DateTimeOffset now)
    {
        current=scope;
        // Keeps ids of 1 to 100 characters for events strictly in the future and on the same
        // calendar day, at most 100 of them.
        available=source.Where(e=>e.Id.Length>0&&e.Id.Length<=100&&e.Date>now&&IsEventDay(e,now)).Take(100).ToArray();
        var first=!scopes.TryGetValue(scope,out var state);
        state??=new State();scopes[scope]=state;
        // A scope saved under a different schema is reset and treated as a first observation.
        const int notificationSchema=1;if(state.DaySchema!=notificationSchema){first=true;state.Seen.Clear();state.Unread.Clear();state.DaySchema=notificationSchema;}
        var unreadBefore=state.Unread.Count;
        var known=state.Seen.ToHashSet();
        // known.Add returns false for ids already seen or repeated within this batch, so each new
        // id appears once.
        var fresh=available.Where(e=>known.Add(e.Id)).ToArray();
        // On a first observation nothing becomes unread and an empty array is returned, so events
        // already present raise no notification.
        if(!first)foreach(var entry in fresh)state.Unread.Add(entry.Id);
        // Persist without listing every vanished remote event forever.
        if(fresh.Length>0)state.Seen=state.Seen.Concat(fresh.Select(e=>e.Id)).Distinct().TakeLast(512).ToList();
        // Unread ids are limited to events still in the filtered list, so passed or withdrawn
        // events stop counting.
        state.Unread.IntersectWith(available.Select(e=>e.Id));
        var changed=first||fresh.Length>0||unreadBefore!=state.Unread.Count;
        // Keeps at most 8 scopes by removing the first key in enumeration order other than the
        // current one.
        var pruned=false;while(scopes.Count>8){scopes.Remove(scopes.Keys.First(k=>k!=scope));pruned=true;}
        if(changed||pruned)Save();
        return first?Array.Empty<GuildEventNotice>():fresh;
    }
    internal void ClearAccount(){current=string.Empty;available=Array.Empty<GuildEventNotice>();}
    internal void Acknowledge()
    {
        if(scopes.TryGetValue(current,out var state)&&state.Unread.Count>0){state.Unread.Clear();Save();}
    }
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writes to a temporary file and then replaces the target, so a failed write leaves
            // the previous file intact. Write errors are ignored.
            var temporary=path+".tmp";File.WriteAllText(temporary,System.Text.Json.JsonSerializer.Serialize(scopes));File.Move(temporary,path,true);
        }
        catch(Exception e)when(e is IOException or UnauthorizedAccessException){}
    }
}

internal static class GuildEventSound
{
    private static System.Windows.Media.MediaPlayer? player;
    internal static string FilePath=>Path.Combine(AppContext.BaseDirectory,"CombatData","guild-event-alert.mp3");
    /// <summary>
    /// Marshals itself to the UI dispatcher and does nothing without an application. Volume 0 or a
    /// missing file only stops the current sound.
    /// </summary>
    internal static void Play(int volume)
    {
        var dispatcher=System.Windows.Application.Current?.Dispatcher;if(dispatcher is null)return;
        if(!dispatcher.CheckAccess()){dispatcher.BeginInvoke(()=>Play(volume));return;}
        Stop();
        if(volume<=0||!File.Exists(FilePath))return;
        // Clamps the volume to 0..100 and scales it to 0..1, so 40 becomes 0.4.
        var next=new System.Windows.Media.MediaPlayer{Volume=Math.Clamp(volume,0,100)/100.0};
        player=next;
        // The handlers check identity so that a replaced player's events cannot stop a newer
        // sound.
        next.MediaEnded+=(_,_)=>{if(ReferenceEquals(player,next))Stop();};
        next.MediaFailed+=(_,_)=>{if(ReferenceEquals(player,next))Stop();};
        next.Open(new Uri(FilePath));next.Play();
    }
    internal static void Stop()
    {
        player?.Stop();player?.Close();player=null;
    }
}
