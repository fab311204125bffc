/*
 * Turns JSON state snapshots into running PvP damage statistics for fights the local player takes
 * part in. Each Update call filters the incoming hits, counts usable ones into per-player totals
 * and per-skill records through Count, and parks the rest in a pending list that later calls
 * re-check. Reset clears all accumulated state; Update calls it when the reset marker or the local
 * id changes, when hits are more than 30 seconds apart, or when a mob or party summon shows up in
 * the totals. Every Update then rebuilds Current from scratch, so callers read results only
 * through Current.
 */
using System.Text;
using System.Text.Json;
using AionDpsMeter.Core.GameData.Services;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

internal sealed class NativePvpTracker
{
    /// <summary>
    /// Keyed by player id: the attacker side collects damage, hits and crits, and the target side
    /// collects damage received.
    /// </summary>
    private readonly Dictionary<int,Totals> totals=new();
    /// <summary>
    /// Per attacker, then per normalized skill id.
    /// </summary>
    private readonly Dictionary<int,Dictionary<int,Ability>> skills=new();
    /// <summary>
    /// Hits that passed the filters but whose actor or target is not yet in the players list. The
    /// list is capped at 256 and the oldest entry goes first.
    /// </summary>
    private readonly List<Hit> pending=new();
    /// <summary>
    /// Holds the last 20 counted exchanges, oldest first. Update reverses it so the snapshot lists
    /// the newest first.
    /// </summary>
    private readonly Queue<(DateTime At,int Actor,int Target,long Amount)> recent=new();
    private DateTime? first,last;
    /// <summary>
    /// revision rises on every Count and Reset, so a consumer can tell that Current changed.
    /// resetAt and local keep the previous call's marker and local id.
    /// </summary>
    private long revision,observed,resetAt;
    private int local;

    internal PvpSessionSnapshot? Current{get;private set;}
    internal long Dropped{get;private set;}
    private static JsonElement Child(JsonElement e,string k)=> e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(k,out var v)?v:default;
    private static long Number(JsonElement e,string k,long fallback=0)=>Child(e,k).TryNumber(fallback);
    private static string Text(JsonElement e,string k)=>Child(e,k).ValueKind==JsonValueKind.String?Child(e,k).GetString()?? "":"";
    private static JsonElement[] Array(JsonElement e)=>e.ValueKind==JsonValueKind.Array?e.EnumerateArray().ToArray():[];
    /// <summary>
    /// revision is incremented rather than cleared, and resetAt and local are kept, so the
    /// comparisons in Update still work after a reset.
    /// </summary>
    internal void Reset(){totals.Clear();skills.Clear();pending.Clear();recent.Clear();first=last=null;Current=null;observed=Dropped=0;revision++;}
    internal void Update(JsonElement root){
        var pvp=Child(root,"pvp"); if(pvp.ValueKind!=JsonValueKind.Object){Current=null;return;}
        // A zero marker or id never triggers a reset. For example, a marker of 0 followed by 5
        // resets, while 5 followed by 0 does not.
        var resetMarker=Number(pvp,"resetAt"); var localId=(int)Number(root,"localId"); if((resetMarker>0&&resetMarker!=resetAt)||(local>0&&localId>0&&localId!=local))Reset(); resetAt=resetMarker; local=localId;
        // This runs after any reset above, so the dropped count from the current call survives.
        Dropped+=Number(pvp,"dropped"); var names=Child(root,"names"); var mobs=Child(root,"mobs"); var summons=Child(pvp,"summons");
        var spawned=Array(Child(pvp,"summonSpawns")).Select(x=>(int)x.GetInt64()).ToHashSet();
        var players=Array(Child(pvp,"players")).ToDictionary(x=>(int)Number(x,"id"));
        var partyNames=Array(Child(root,"party")).Select(p=>Text(p,"name").Trim().Normalize()).Where(n=>n.Length>0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A party member's summon is recognized only by its name matching a party name,
        // case-insensitively after trimming and Unicode normalization.
        bool OwnSummon(int id)=>id!=local&&partyNames.Contains(Text(names,id.ToString()).Trim().Normalize());
        bool Mob(int id)=>Number(mobs,id.ToString())>0;
        // Maps a summon id to its owner when summons lists a positive owner that fits in an int,
        // so summon damage is credited to the owner.
        int Resolve(int id){var owner=Number(summons,id.ToString());return owner is>0 and<=int.MaxValue?(int)Number(summons,id.ToString()):id;}
        string Name(int id)=>Text(names,id.ToString()).Length==0?$"Joueur {id} · pseudo en attente":Text(names,id.ToString());
        // Requires a known local id, the local player on one side, no party summon, and both sides
        // present in players.
        bool Valid(Hit hit){if(local<=0||(hit.Actor!=local&&hit.Target!=local)||OwnSummon(hit.Actor)||OwnSummon(hit.Target)||!players.ContainsKey(hit.Actor)||!players.ContainsKey(hit.Target))return false;return players.ContainsKey(hit.Actor);}
        foreach(var h in Array(Child(pvp,"hits"))){
            var actor=(int)Number(h,"actor"); var target=(int)Number(h,"target"); actor=Resolve(actor); target=Resolve(target);
            var skill=(int)Number(h,"skill"); var resolved=PvpSkillCatalog.ResolveId(skill); var normalized=resolved>0?resolved:skill;
            // Skips non-positive damage, self-hits, mobs and party summons, spawned summons that
            // have no owner mapping, healing skills under any of three codes, and the listed skill
            // codes.
            if(Number(h,"damage")<=0||actor==target||OwnSummon(actor)||OwnSummon(target)||Mob(actor)||Mob(target)||
               (spawned.Contains((int)Number(h,"actor"))&&actor==Number(h,"actor"))||spawned.Contains((int)Number(h,"target"))||GameDataProvider.Instance.IsHealingSkill(normalized)||GameDataProvider.Instance.IsHealingSkill(skill)||GameDataProvider.Instance.IsHealingSkill(GameDataProvider.Instance.Skills.NormalizeSkillCode(skill))||
               normalized==17290000||GameDataProvider.Instance.Skills.NormalizeSkillCode(skill)==17290000||(skill>=16990000&&skill<=16990009))continue;
            // 253402300799999 is the largest value FromUnixTimeMilliseconds accepts, so the
            // conversion below cannot throw.
            if(Number(h,"heal")>0)continue; var at=Number(h,"at"); if(at<=0||at>253402300799999)continue;
            var hit=new Hit(actor,target,normalized,Text(h,"name"),Number(h,"damage"),DateTimeOffset.FromUnixTimeMilliseconds(at).LocalDateTime,Child(h,"dot").ValueKind==JsonValueKind.True,Child(h,"crit").ValueKind==JsonValueKind.True);
            // last comes only from counted hits. After a reset, observed restarts at 1 for this
            // hit.
            if(local>0&&actor!=local&&target!=local)continue; if(last is {} previous&&hit.At>previous.AddSeconds(30))Reset(); observed++; if(Valid(hit))Count(hit); else{pending.Add(hit);if(pending.Count>256)pending.RemoveAt(0);}
        }
        var now=DateTime.Now;
        // Iterates over a copy so that entries can be removed. Hits more than 30 seconds older
        // than the local clock are discarded.
        foreach(var hit in pending.ToArray()){if(OwnSummon(hit.Actor)||OwnSummon(hit.Target)||Mob(hit.Actor)||Mob(hit.Target)||hit.At<now.AddSeconds(-30)||(local>0&&hit.Actor!=local&&hit.Target!=local)){pending.Remove(hit);continue;}if(Valid(hit)){Count(hit);pending.Remove(hit);}}
        // Resetting here leaves this call's snapshot empty. duration runs from the earliest
        // counted hit to the latest.
        if(totals.Keys.Where(id=>Mob(id)||OwnSummon(id)).Any())Reset(); var duration=first.HasValue&&last.HasValue?last.Value-first.Value:TimeSpan.Zero;
        // DPS divides by at least one second: 4500 damage over 0.4 s gives 4500, and over 3 s
        // gives 1500. A player missing from players yields a default element, so hp falls back to
        // -1 and becomes null.
        Current=new(revision,duration,totals.Select(p=>{var player=players.GetValueOrDefault(p.Key); var hp=Number(player,"hp",-1);var max=Number(player,"maxHp");return new PvpPlayerSnapshot(p.Key,Name(p.Key),p.Key==local,p.Value.Damage,p.Value.Received,p.Value.Damage/Math.Max(1,duration.TotalSeconds),p.Value.Hits>0?p.Value.Crit*100.0/p.Value.Hits:0){HpCurrent=hp<0?null:hp,HpTotal=max>0?max:null,HpMaximumEstimated=max>0,HpObservedAt=hp<0?null:now};}).OrderByDescending(p=>p.Damage).ToArray(),recent.Reverse().Select(e=>new PvpExchangeSnapshot(e.At,Name(e.Actor),Name(e.Target),e.Amount)).ToArray()){ObservedHits=observed,PendingHits=pending.Count,Skills=skills.ToDictionary(p=>p.Key,p=>(IReadOnlyList<PvpSkillSnapshot>)p.Value.Values.OrderByDescending(s=>s.Damage).Select(s=>new PvpSkillSnapshot(s.Id,s.Name,CombatSkillIcons.Url(s.Id),s.Damage,s.Hits,s.Crit*100.0/Math.Max(1,s.Hits),s.Min,s.Max,s.Last){CooldownSeconds=s.Cd,CooldownEndsAt=s.End}).ToArray())};
    }
    /// <summary>
    /// A cooldown end is set on the first non-DoT hit and again once the previous end has passed.
    /// For example, with a 10 s cooldown a hit at t sets t+10, and a hit at t+4 leaves it
    /// unchanged.
    /// </summary>
    private void Count(Hit hit){var a=totals.TryGetValue(hit.Actor,out var ta)?ta:totals[hit.Actor]=new();var t=totals.TryGetValue(hit.Target,out var tt)?tt:totals[hit.Target]=new();a.Damage+=hit.Damage;a.Hits++;if(hit.Crit)a.Crit++;t.Received+=hit.Damage;var bySkill=skills.TryGetValue(hit.Actor,out var sk)?sk:skills[hit.Actor]=new();if(!bySkill.TryGetValue(hit.Skill,out var s))bySkill[hit.Skill]=s=new(){Id=hit.Skill,Name=hit.Name,Cd=PvpSkillCatalog.CooldownSeconds(hit.Skill)};if(!hit.Dot&&s.Cd is>0&&(s.End is null||hit.At>=s.End))s.End=hit.At.AddSeconds(s.Cd.Value);s.Damage+=hit.Damage;s.Hits++;if(hit.Crit)s.Crit++;s.Min=Math.Min(s.Min,hit.Damage);s.Max=Math.Max(s.Max,hit.Damage);s.Last=hit.At;first=first is null||hit.At<first?hit.At:first;last=last is null||hit.At>last?hit.At:last;recent.Enqueue((hit.At,hit.Actor,hit.Target,hit.Damage));while(recent.Count>20)recent.Dequeue();revision++;}
    private sealed class Totals{public long Damage,Received,Hits,Crit;}
    /// <summary>
    /// Min starts at long.MaxValue so the first hit replaces it.
    /// </summary>
    private sealed class Ability{public int Id;public string Name="";public long Damage,Hits,Crit,Min=long.MaxValue,Max;public DateTime Last;public double? Cd;public DateTime? End;}
    private sealed record Hit(int Actor,int Target,int Skill,string Name,long Damage,DateTime At,bool Dot,bool Crit);
}

internal static class NativePvpJson{
/// <summary>
/// Values that are not numbers or don't fit in an Int64, such as fractions, return the fallback.
/// </summary>
internal static long TryNumber(this JsonElement value,long fallback)=>value.ValueKind==JsonValueKind.Number&&value.TryGetInt64(out var parsed)?parsed:fallback;
}
