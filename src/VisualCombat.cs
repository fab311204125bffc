using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;
namespace Obronex.Meter;
/// <summary>Données déjà affichées à l'écran, jamais déduites de la mémoire du jeu.</summary>
public sealed record VisualDamage(DateTime Time,long Damage,string Skill,bool Critical,string Evidence,string Zone);
/// <summary>Lecture HUD, typée pour rester indépendante du moteur OCR choisi.</summary>
public sealed record VisualRead(string Text,float Confidence);
/// <summary>Compétence HUD connue du catalogue déjà embarqué.</summary>
public sealed record VisualSkill(long Id,string Name,string? Icon);
public static class VisualCombatParser
{
    /// <summary>Compare la ligne sans dépendre de la langue ou des accents affichés.</summary>
    public static string Key(string value)=>System.Text.RegularExpressions.Regex.Replace(value.Normalize(NormalizationForm.FormKC).Trim().ToLowerInvariant(),@"\s+"," ");

    /// <summary>
    /// Accepts either grouped thousands with space, comma, dot or non-breaking space separators, or
    /// a plain run of up to 9 digits.
    /// </summary>
    static readonly Regex Damage=new(@"(?<n>\d{1,3}(?:[ ,\.\u00a0\u202f]\d{3})+|\d{1,9})\s*(?:points?\s+de\s+)?(?:d[ée]g[âa]ts|damage)\b",
        RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50));
    static readonly Regex Skill=new(@"(?:avec|with|using)\s+\[?(?<s>[^\]\r\n.!]{2,80})|\[(?<s>[^\]\r\n]{2,80})\]",
        RegexOptions.IgnoreCase,TimeSpan.FromMilliseconds(50));

    /// <summary>Rejette les lignes ambiguës tant qu'aucune source multijoueur n'a confirmé l'acteur.</summary>
    public static VisualDamage? Parse(string line,DateTime now)
    {
        // Lines over 500 characters are ignored, alongside the 50 ms regex timeouts, to limit
        // matching cost.
        if(line.Length>500)return null;
        var match=Damage.Match(line);
        // A line with a damage figure is still dropped when it contains heal or received-damage
        // wording, so only outgoing damage is counted.
        if(!match.Success||Regex.IsMatch(line,@"\b(?:heal|healing|soin|absorbe|absorbed|re[çc]u|received?|subissez|suffer|taken|to you)\b",RegexOptions.IgnoreCase))return null;
        // Digit grouping is stripped before parsing, so "1 234 567" and "1,234,567" both give
        // 1234567; zero, non-positive and values above 100 million are rejected.
        if(!long.TryParse(Regex.Replace(match.Groups["n"].Value,@"\D",""),out var amount)||amount<=0||amount>100_000_000)return null;
        // Compétence connue d'abord puis pattern de sécurité: aucun texte libre inventé.
        var namedSkill=Skill.Match(line);
        // A catalog match anywhere in the line wins; otherwise a captured name is used only if it
        // has no digit, else a fixed placeholder name.
        var skill=VisualSkillCatalog.Find(line)?.Name??(namedSkill.Success&&!namedSkill.Groups["s"].Value.Any(char.IsDigit)?namedSkill.Groups["s"].Value.Trim():"Compétence non identifiée");
        return new(now,amount,skill,Regex.IsMatch(line,@"\b(?:critiques?|critical|crit)\b",RegexOptions.IgnoreCase),Key(line),"combat_log");
    }
}
public sealed class VisualLogTracker
{
    string[] previous=[];
    bool seeded;
    public int Suppressed{get;private set;}
    /// <summary>Réinitialise l'ancre lors d'un changement d'écran ou d'un reset de session.</summary>
    public void Reset(){previous=[];seeded=false;}
    public IReadOnlyList<VisualDamage> Observe(string text,DateTime now)
    {
        // At most 100 non-empty trimmed lines are kept per capture, so the overlap search stays
        // bounded.
        var lines=text.Split('\n').Select(x=>x.Trim()).Where(x=>x.Length>0).Take(100).ToArray();
        var keys=lines.Select(VisualCombatParser.Key).ToArray();
        // Le premier snapshot pose seulement l'ancre: jamais de burst parce que le jeu était déjà visible.
        if(!seeded){previous=keys;seeded=true;return [];}
        // Recouvrement permissif = tolérant au scroll ET aux doublons légitimes (toutes clés vues
        // se ré-extrayaient en boucle : 81 événements fictifs observés sur 27 lignes distinctes).
        var overlap=0;
        // Finds the longest suffix of the previous capture that equals a prefix of this one,
        // trying larger sizes first so a scrolled log re-aligns on the biggest match. Example:
        // previous [a,b,c], new [b,c,d] gives overlap 2, so only d is parsed.
        for(var size=Math.Min(previous.Length,keys.Length);size>0;size--)
            if(previous.TakeLast(size).SequenceEqual(keys.Take(size))){overlap=size;break;}
        // Trou de capture : reprendre le flux plutôt que d'injecter un historique fabriqué.
        // An empty previous capture (HUD hidden) is no anchor either: the lines then shown are history.
        if(overlap==0){previous=keys;Suppressed+=lines.Length;return [];}
        // Only lines after the overlap are parsed; lines that fail Parse drop out through OfType,
        // and every event gets the same capture time.
        var output=lines.Skip(overlap).Select(x=>VisualCombatParser.Parse(x,now)).OfType<VisualDamage>().ToArray();
        Suppressed+=overlap;previous=keys;
        return output;
    }
}
public sealed class VisualCombatSession
{
    readonly object gate=new();
    readonly List<VisualDamage> events=[];
    readonly Action<HistorySessionSnapshot> save;
    Guid id;DateTime first,last,observedAt;
    string target="Cible non identifiée";
    public int TimeoutSeconds{get;set;}=8;
    /// <summary>En Auto, un HUD absent finalise vite; en maintien manuel, la pause reste affichable.</summary>
    public bool ManualReset{get;set;}
    bool completed;
    HistorySessionSnapshot? cached;
    public VisualCombatSession(Action<HistorySessionSnapshot> save)=>this.save=save;
    /// <summary>Le nom de cible vu par le joueur n'est accepté qu'avant la première trace.</summary>
    public void Target(string name)
    {lock(gate) if(events.Count==0&&name.Length is >=2 and <=100)target=name;}
    /// <summary>DPS en direct sur 5 s (plancher 1 s pour la première seconde), fenêtre fixe en
    /// combat léger. Nul hors combat ou combat terminé — contrairement au fichier de trace qui ne
    /// disparaît jamais entièrement immédiatement.</summary>
    public double CurrentDps(DateTime now){lock(gate)return events.Count==0||completed?0:events.Where(x=>(now-x.Time).TotalSeconds<=5).Sum(x=>x.Damage)/Math.Clamp((now-first).TotalSeconds,1,5);}
    public void Accept(VisualDamage hit)
    {lock(gate){
        // Après Résultat, la prochaine attaque sur la même cible commence un nouveau combat.
        if(completed){events.Clear();completed=false;}
        // A new id and start time are taken only for the first hit of a fight; observedAt is
        // cleared so a stale tick cannot extend it.
        if(events.Count==0){id=Guid.NewGuid();first=hit.Time;observedAt=default;}
        // Plafond technique SEULEMENT en Auto : en maintien manuel l'utilisateur contrôle l'arrêt
        // (sinon un fight continu finalisait/coupait à 50000 — combat volontairement limité). The hit
        // past the cap opens the next fight.
        if(!ManualReset&&events.Count>=50000){Finish();Accept(hit);return;}
        events.Add(hit);last=hit.Time;cached=null;
    }}
    /// <summary>Rend la main au timeout si l'HUD disparaît sans fichier de log.</summary>
    public void Tick(DateTime now){lock(gate){if(ManualReset&&!completed&&events.Count>0){observedAt=now;cached=null;}if(!ManualReset&&!completed&&events.Count>0&&(now-last).TotalSeconds>=TimeoutSeconds)Finish();}}
    /// <summary>Fin explicite: deux captures sans HUD ou timeout configuré.</summary>
    public void Finish(){lock(gate){if(events.Count==0||completed)return;completed=true;cached=null;save(Build());}}
    /// <summary>Réinitialisation utilisateur: préserve les sessions déjà enregistrées.</summary>
    public void Reset(){lock(gate){Finish();events.Clear();completed=false;observedAt=default;cached=null;target="Cible non identifiée";}}
    /// <summary>
    /// Returns the cached snapshot when nothing changed since the last Build; every mutation clears
    /// cached for this reason.
    /// </summary>
    public HistorySessionSnapshot? Snapshot(){lock(gate)return events.Count==0?null:Build();}
    HistorySessionSnapshot Build()
    {
        // Build runs under the gate in all callers, so the cache is read and set without races.
        if(cached!=null)return cached;
        // 300 combats visibles = catégories, pas 300 compétences “inconnues” incomparables dans le graphique.
        var skills=events.GroupBy(e=>e.Skill).Select((g,i)=>new SkillStats{SkillId=VisualSkillCatalog.Find(g.Key)?.Id??-i-1,SkillName=g.Key,SkillIcon=VisualSkillCatalog.Find(g.Key)?.Icon,TotalDamage=g.Sum(x=>x.Damage),HitCount=g.Count(),CriticalHits=g.Count(x=>x.Critical),MaxHit=g.Max(x=>x.Damage),MinHit=g.Min(x=>x.Damage)}).ToArray();
        // In manual mode the end time follows the last Tick, so a paused fight keeps lengthening;
        // in Auto it is the last hit.
        return cached=new(){SessionId=id,TargetName="[GFN · estimation] "+target,SessionStart=first,SessionEnd=ManualReset&&observedAt>last?observedAt:last,State=completed?SessionState.Completed:SessionState.Active,PlayerStats=new List<PlayerStats>{new(){PlayerId=-9001,PlayerName="Dégâts visibles · attribution inconnue",ClassName="Non identifiée",FirstHit=first,LastHit=last,TotalDamage=events.Sum(e=>e.Damage),HitCount=events.Count,CriticalHits=events.Count(e=>e.Critical)}},SkillStatsByPlayer=new Dictionary<long,IReadOnlyCollection<SkillStats>>{[-9001]=skills}};
    }
}
public static class VisualSkillCatalog
{
    // Chargé une seule fois, loin du polling GPU : l'ancien code relisait ~5 MB à chaque lecture OCR.
    static readonly Lazy<VisualSkill[]> skills=new(()=>{var path=Path.Combine(AppContext.BaseDirectory,"CombatData","skills.json");
        // Entries without "name" are skipped, a non-numeric id becomes 0, and names under 4
        // characters are dropped to avoid spurious substring hits.
        try{using var json=JsonDocument.Parse(File.ReadAllText(path));return json.RootElement.EnumerateArray().Where(x=>x.TryGetProperty("name",out _)).Select(x=>new VisualSkill(long.TryParse(x.GetProperty("id").ToString(),out var id)?id:0,x.GetProperty("name").GetString()??"",x.TryGetProperty("icon",out var icon)?icon.GetString():null)).Where(x=>x.Name.Length>=4).OrderByDescending(x=>x.Name.Length).ToArray();}
        catch(Exception e)when(e is IOException or JsonException){return[];}});
    /// <summary>
    /// Because the catalog is sorted longest name first, the longest contained skill name wins over
    /// shorter names it includes.
    /// </summary>
    public static VisualSkill? Find(string text){var words=VisualCombatParser.Key(text);return skills.Value.FirstOrDefault(x=>words.Contains(VisualCombatParser.Key(x.Name),StringComparison.Ordinal));}
}
