/*
 * Builds the overlay's training view for a dummy target, which shows only the user's own damage.
 * It combines a cached heading (duration selector and action buttons), three summary cards and a
 * per-skill table, all placed in the shared rows panel. RenderTraining decides whether the view is
 * visible from preferences, the training tracker, the snapshot and the active tab. It restores the
 * saved window height when the view turns off and skips rebuilding when a composite render key is
 * unchanged. The rest are header helpers: reset and pause button state, connection text, ping
 * colouring with a tooltip mirrored to the toolbar, and icon-only buttons drawn from vector paths.
 */
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obronex.Meter;

public sealed partial class OverlayWindow : Window
{
    private DockPanel TrainingHeading()
    {
        // The heading is built once and cached, so RenderTraining can recognise the same instance
        // at rows[0] and keep it instead of recreating it.
        if(trainingHeading!=null)return trainingHeading;
        trainingHeading=new DockPanel{Margin=new Thickness(0,0,0,3)};
        var actions=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,3,0,2)};DockPanel.SetDock(actions,Dock.Bottom);trainingHeading.Children.Add(actions);
        // Only a stored value of 60 selects "1 minute"; any other duration shows index 0, "Temps
        // libre".
        trainingDuration=new ComboBox{ItemsSource=new[]{"Temps libre","1 minute"},SelectedIndex=preferences.TrainingDurationSeconds==60?1:0,MinWidth=90,FontSize=10,MinHeight=22};
        OverlayUi.Input(trainingDuration);
        // Index 1 maps to 60 seconds and index 0 maps to 0. The equality check keeps
        // TrainingDurationRequested from firing when the chosen duration already matches the saved
        // preference.
        trainingDuration.SelectionChanged+=(_,_)=>{var duration=trainingDuration.SelectedIndex==1?60:0;if(preferences.TrainingDurationSeconds==duration)return;preferences.TrainingDurationSeconds=duration;TrainingDurationRequested?.Invoke(duration);};
        actions.Children.Add(trainingDuration);
        // The Session entry attaches the toolbar and opens its Session module rather than acting
        // on this window.
        foreach(var (label,handler) in new(string,Action)[]{("Recommencer",()=>ResetRequested?.Invoke()),("Session",()=>AttachToolbar(true).OpenModule("Session"))})
        {
            var action=OverlayUi.Action(label,handler,false);action.FontSize=10;action.MinHeight=22;action.Padding=new Thickness(5,1,5,1);actions.Children.Add(action);
        }
        var details=OverlayUi.Action("Détails",OpenTrainingDetails,false);details.FontSize=10;details.MinHeight=22;details.Padding=new Thickness(7,1,7,1);details.Margin=new Thickness(0);DockPanel.SetDock(details,Dock.Right);actions.Children.Add(details);
        trainingHeadingText=new TextBlock{FontSize=10,FontWeight=FontWeights.SemiBold,Foreground=Brush("#BCD4E9"),VerticalAlignment=VerticalAlignment.Center};
        trainingHeading.Children.Add(trainingHeadingText);
        return trainingHeading;
    }
    internal long? ToolbarInspectedId=>inspectedId;
    internal void OpenTrainingDetails()=>OpenTrainingDetails(snapshot);
    private void OpenTrainingDetails(HistorySessionSnapshot? shown)
    {
        // Details open only for a dummy target where the user dealt damage; with several user rows
        // the filtered snapshot holds no player, so the details wait as the panel does.
        if(shown?.TargetIsDummy!=true||!shown.PlayerStats.Any(p=>p.IsUser&&p.TotalDamage>0))return;
        // The guard above guarantees a user row exists, so First cannot throw here.
        AttachToolbar(true).ShowTrainingDetails(TrainingPersonalScope.Filter(shown),shown.PlayerStats.First(p=>p.IsUser).PlayerId);
    }
    internal bool TrainingVisible{get;private set;}
    internal bool RenderTraining(IReadOnlyList<MeterRow> players)
    {
        var wasVisible=TrainingVisible;
        // Shown only when auto-training is on, the tracker reports the snapshot active, the user
        // has dealt damage, and the tab is Global, Combat or DPS.
        TrainingVisible=preferences.AutoTraining&&training.Active(snapshot)&&snapshot!.PlayerStats.Any(p=>p.IsUser&&p.TotalDamage>0)&&activeTab is "Global" or "Combat" or "DPS";
        // Height is restored only on the visible-to-hidden transition, so a hidden view does not
        // keep resetting the window size.
        if(!TrainingVisible){if(wasVisible)Height=preferences.Height;return false;}
        // A user is picked only when exactly one user row exists; with zero or several, the panel
        // shows the waiting message instead.
        players=players.Where(p=>p.IsUser).ToArray();var user=players.Count==1?players[0]:null;
        // Observe receives the cumulative damage and current time; its return value is what the
        // first card shows as current DPS.
        var current=user==null?0:training.Observe(snapshot,user.Id,user.Damage,DateTime.Now);
        // Current DPS is forced to 0 while capture is paused, or when the state is neither
        // Capturing nor Active and CombatActivity.Waiting reports false.
        if(capturePaused||snapshot?.State is not (SessionState.Capturing or SessionState.Active)&&!CombatActivity.Waiting(snapshot,DateTime.Now))current=0;
        var skills=user==null?Array.Empty<SkillStats>():snapshot!.SkillStatsByPlayer.GetValueOrDefault(user.Id)??Array.Empty<SkillStats>();
        // Numbers enter the key in CompactNumber form, so a change that leaves the displayed text
        // the same does not trigger a rebuild.
        var key=$"Training|{snapshot!.State}|{capturePaused}|{preferences.ColorPalette}|{preferences.Language}|{user?.Id}|{user?.Deaths}|{CompactNumber(current)}|{(user==null?"":CompactNumber(user.Damage/MeterMath.Seconds(snapshot)))}|{string.Join(";",players.Select(p=>$"{p.Id}:{p.DisplayName}:{p.IsUser}"))}|{string.Join(";",skills.Select(p=>$"{p.SkillId}:{p.SkillName}:{p.TotalDamage}:{p.CriticalRate}:{p.HitCount}"))}";
        if(renderKey==key)return true;renderKey=key;
        var heading=TrainingHeading();
        // Keeps the cached heading as the first child and drops everything after it. If something
        // else occupies the first slot, the panel is cleared and the heading reinserted.
        if(rows.Children.Count==0||rows.Children[0]!=heading){rows.Children.Clear();rows.Children.Add(heading);}else while(rows.Children.Count>1)rows.Children.RemoveAt(rows.Children.Count-1);
        // The pause suffix appears whenever capture is paused or the state is not Capturing or
        // Active.
        trainingHeadingText!.Text="MANNEQUIN · VOUS"+(!capturePaused&&snapshot?.State is SessionState.Capturing or SessionState.Active?"":" · EN PAUSE");
        if(user==null){Line("En attente de ton personnage. Seuls tes dégâts seront enregistrés.",false);FitCombatHeight(0);return true;}
        // These are six fixed columns: icon 23, name star, damage 55, crit 44, count 34, share 45.
        // The header and every skill row use the same layout so the columns line up.
        Grid Columns(){var g=new Grid{Margin=new Thickness(4,2,4,2)};foreach(var width in new[]{new GridLength(23),new GridLength(1,GridUnitType.Star),new GridLength(55),new GridLength(44),new GridLength(34),new GridLength(45)})g.ColumnDefinitions.Add(new ColumnDefinition{Width=width});return g;}
        var hero=new Grid{Margin=new Thickness(0,1,0,4)};for(var i=0;i<3;i++)hero.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        // Average DPS is damage divided by MeterMath.Seconds, e.g. 120000 over 60 s gives 2000.
        // The index sets the larger font on the first card, the red colour on the third, and
        // removes the outer margins at both ends.
        foreach(var item in new[]{("DPS ACTUEL · 3 S",current),("DPS MOYEN",user.Damage/MeterMath.Seconds(snapshot)),("DÉGÂTS TOTAUX",(double)user.Damage)}.Select((value,index)=>(value.Item1,value.Item2,index)))
        {var card=new StackPanel();card.Children.Add(new TextBlock{Text=item.Item1,FontSize=8,Foreground=Brush("#9DB1CF")});card.Children.Add(new TextBlock{Text=CompactNumber(item.Item2),FontSize=item.index==0?17:15,FontWeight=FontWeights.Bold,Foreground=Brush(item.index==2?"#FF929D":"#EAF1FF")});var block=OverlayUi.Card(card);block.Margin=new Thickness(item.index==0?0:2,0,item.index==2?0:2,0);block.Padding=new Thickness(4);Grid.SetColumn(block,item.index);hero.Children.Add(block);}
        rows.Children.Add(hero);
        if(players.Count<=1)rows.Children.Add(new TextBlock{Text=$"{user.DisplayName} · {DeathMetric(user)} mort(s)",FontSize=10,Foreground=Brush("#AABCD6"),Margin=new Thickness(0,0,0,3)});
        var head=Columns();AddTableCell(head,1,"COMPÉTENCE","#DCE5F1",false);AddTableCell(head,2,"DÉGÂTS","#DCE5F1",false);AddTableCell(head,3,"CRIT.","#DCE5F1",false);AddTableCell(head,4,"Nº","#DCE5F1",false);AddTableCell(head,5,"PART","#DCE5F1",false);rows.Children.Add(head);
        // The floor of 1 means the bar ratio below never divides by zero, even with no skills or
        // all-zero damage.
        var max=Math.Max(1L,skills.Select(s=>s.TotalDamage).DefaultIfEmpty(0).Max());
        foreach(var skill in skills.OrderByDescending(s=>s.TotalDamage))
        {
            var line=Columns();line.Children.Add(new Image{Source=CombatSkillIcons.Local(skill.SkillId)??PvpSkillCatalog.Icon((int)skill.SkillId),Width=16,Height=16,VerticalAlignment=VerticalAlignment.Center});
            // Share is skill damage over the user's total, e.g. 30000 of 120000 shows 25 %; it is
            // 0 when total damage is 0.
            AddTableCell(line,1,FrenchSkillNames.Display(skill.SkillId,skill.SkillName,"Compétence non traduite"),"#DCE5F1",true);AddTableCell(line,2,CompactNumber(skill.TotalDamage),"#FF929D",false);AddTableCell(line,3,$"{skill.CriticalRate:0.#} %","#DCE5F1",false);AddTableCell(line,4,skill.HitCount.ToString(),"#DCE5F1",false);AddTableCell(line,5,$"{(user.Damage>0?skill.TotalDamage*100.0/user.Damage:0):0.#} %","#81D9B3",false);
            // The bar fill is relative to the top skill, so the strongest skill fills fully and a
            // skill with half its damage fills half, tinted by the user's class.
            var pulse=LiveCombatVisuals.Surface(skill.TotalDamage/(double)max,ClassTint(user.Class),24,true,11);pulse.Children.Add(line);pulse.Margin=new Thickness(0,0,0,2);rows.Children.Add(pulse);
        }
        // The row count is stored so the height fit matches what was rendered.
        displayedPlayers=players.Count;
        FitCombatHeight(displayedPlayers);
        return true;
    }
    internal DockPanel PanelHeader=>panelHeader;
    public event Action? SettingsRequested,HistoryRequested;
    public event Action<MeterPreferences>? PositionSaved;
    public void SetResetting(bool busy)
    {
        // Reset and pause are both disabled while a reset is running, so neither can be pressed
        // mid-operation.
        resetButton.IsEnabled=!busy;
        pauseButton.IsEnabled=!busy;
        resetButton.ToolTip=busy?"Réinitialisation en cours…":"Réinitialiser le combat";
    }
    private static SolidColorBrush Brush(string color) => (SolidColorBrush)LivePalette.Brush(color);

    public void SetConnectionState(bool connected)
    {
        accountState.Text=connected?"● Connecté · Obronex / Discord":"○ Compte non connecté";
        accountState.Visibility=Visibility.Collapsed;
    }
    public void SetNetworkPing(NetworkPingSnapshot? ping,bool local)
    {
        static string Value(int? number)=>number is int value?$"{value} ms":"--";
        networkPing.Visibility=local?Visibility.Visible:Visibility.Collapsed;
        var current=ping?.CurrentMs;networkPing.Text=current==null?"PING --":$"PING {current.Value} ms";
        // Colour steps at 40, 70, 120 and 200 ms, e.g. 85 ms falls in the third band. A null ping
        // gets its own colour, checked before the final band for values above 200.
        networkPing.Foreground=Brush(current is<=40?"#80D9B2":current is<=70?"#A8D9B6":current is<=120?"#E3CF86":current is<=200?"#E8B17A":current==null?"#8DA4C8":"#E8A48E");
        networkPing.ToolTip=$"Latence passive AION 2 · trafic observé, aucune sonde envoyée"+
            $"\nActuel : {Value(current)}\nMoyenne : {Value(ping?.AverageMs)}"+
            $"\nMinimum : {Value(ping?.MinimumMs)}\nMaximum : {Value(ping?.MaximumMs)}"+
            $"\nJitter : {Value(ping?.JitterMs)}";
        // The toolbar, if present, receives the same text, tooltip and visibility flag so both
        // displays stay in step.
        toolbar?.SetNetworkPing(networkPing.Text,networkPing.ToolTip,local);
    }
    internal bool DpsIdentityPending{get;set;}
    private static object HeaderIcon(string text)
    {
        // Each glyph maps to path data drawn on a 24×24 canvas; any unknown glyph falls back to
        // the play triangle.
        var paths=new Dictionary<string,string>{["Ⅱ"]="M7,5 L7,19 M17,5 L17,19",["▶"]="M8,4 L19,12 L8,20 Z",["↺"]="M4,8 A9,9 0 1 1 3,14 M3,3 L3,8 L8,8 M12,7 L12,12 L16,14",["−"]="M5,12 L19,12",["□"]="M5,5 L19,5 L19,19 L5,19 Z",["×"]="M6,6 L18,18 M18,6 L6,18",["⚙"]="M12,3 L14,3 L15,6 L18,7 L21,6 L22,10 L19,12 L19,15 L21,17 L18,21 L15,19 L12,20 L10,22 L6,20 L7,17 L5,14 L2,13 L3,9 L6,8 L8,5 Z M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12"};
        var path=new System.Windows.Shapes.Path{Data=Geometry.Parse(paths.GetValueOrDefault(text,paths["▶"])),Stroke=Brush(text=="×"?"#D7909B":"#AEBCCA"),StrokeThickness=1.7,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,StrokeLineJoin=PenLineJoin.Round};
        var canvas=new Canvas{Width=24,Height=24};canvas.Children.Add(path);
        // The Viewbox scales the 24-unit canvas down to 16 px.
        return new Viewbox{Width=16,Height=16,Child=canvas};
    }
    private static Button SmallButton(string text,string label,Action action)
    {
        // The glyph only selects the icon; the label serves as both tooltip and automation name,
        // so the icon-only button still has a readable name.
        var button=OverlayUi.Action(label,action,false);button.Content=HeaderIcon(text);button.Width=30;button.Height=20;button.MinHeight=20;button.Padding=new Thickness(2);button.Margin=new Thickness(1,0,1,0);button.Background=Brushes.Transparent;button.BorderBrush=Brushes.Transparent;button.ToolTip=label;System.Windows.Automation.AutomationProperties.SetName(button,label);return button;
    }
}
