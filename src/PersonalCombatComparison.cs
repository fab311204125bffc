/*
 * Turns one history snapshot into a record of the local user's result and formats it against an
 * earlier combat. A separate helper filters history entries by text, duration bucket and favourite
 * flag.
 */
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;
internal sealed record PersonalCombat(Guid Id,string Player,string Class,string Target,DateTime Start,double Seconds,long Damage,double Dps,string BestSkill,bool Dummy)
{
 /// <summary>
 /// Returns null when there is no user row, the user's name is still pending, or damage is zero or
 /// less. The best skill is the one with the highest total damage, with a fallback text when that
 /// player has no skill stats.
 /// </summary>
 internal static PersonalCombat? From(HistorySessionSnapshot snapshot){var row=MeterMath.Players(snapshot).FirstOrDefault(p=>p.IsUser);if(row is null||row.NamePending||row.Damage<=0)return null;var skill=snapshot.SkillStatsByPlayer.GetValueOrDefault(row.Id)?.MaxBy(s=>s.TotalDamage);return new(snapshot.SessionId,row.Name,row.Class,FrenchTargetNames.Display(snapshot.TargetName),snapshot.SessionStart.ToLocalTime(),MeterMath.Seconds(snapshot),row.Damage,row.Dps,skill is null?"Détail indisponible":FrenchSkillNames.Display(skill.SkillId,skill.SkillName,"Compétence non traduite"),MeterPreferences.Kind(snapshot)=="Mannequin");}
 internal bool Comparable(PersonalCombat other)=>Player.Equals(other.Player,StringComparison.OrdinalIgnoreCase)&&Class==other.Class&&Target==other.Target;
 /// <summary>
 /// Only combats with the same player (case ignored), class and target are compared. For example,
 /// 1100 DPS against 1000 gives "+10.0".
 /// </summary>
 internal string Difference(PersonalCombat? previous)=>previous is null||!Comparable(previous)||previous.Dps<=0?"Premier résultat comparable":$"{(Dps/previous.Dps-1)*100:+0.0;-0.0;0.0} % face au combat précédent";
 internal string Summary(PersonalCombat? previous)=>$"{Player} · {Target}\n{OverlayWindow.CombatValue(Dps)} DPS · {OverlayWindow.CombatValue(Damage)} dégâts · {TimeSpan.FromSeconds(Seconds):mm\\:ss}\nMeilleur sort · {BestSkill}\n{Difference(previous)}";
}
internal static class LiveHistorySearch
{
 /// <summary>
 /// The query is trimmed before matching. 60 seconds falls in the middle bucket, and any other
 /// duration label matches every length.
 /// </summary>
 internal static bool Matches(string label,double seconds,string query,string duration,bool favoriteOnly,bool favorite)=>(!favoriteOnly||favorite)&&label.Contains(query.Trim(),StringComparison.CurrentCultureIgnoreCase)&&duration switch{"Moins de 1 min"=>seconds<60,"1 à 5 min"=>seconds>=60&&seconds<300,"5 min et plus"=>seconds>=300,_=>true};
}
