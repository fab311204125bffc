/*
 * Shows a signed-in player's guild as a tabbed WPF panel, backed by JSON from the guild API. Start
 * creates the client, the cancellation source and the 30-second timer and begins a Load. Load
 * fetches the guild, then the rosters, and redraws the current tab. Run performs a change,
 * re-enables the view and reloads. The shared busy flag keeps loads and changes from overlapping,
 * and the revision counter lets Stop make every pending await drop its result.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace Obronex.Meter;
internal sealed partial class GuildWorkspaceView:Grid,IDisposable
{
/// <summary>
/// Tab body, cleared and rebuilt by every Load and by the roster buttons.
/// </summary>
readonly StackPanel content=new();
readonly StackPanel header=new(){VerticalAlignment=VerticalAlignment.Center,MaxWidth=240};
readonly WrapPanel navigation=new();
/// <summary>
/// Shows "Actualisation…" while loading, the refresh time on success, or the last error message.
/// </summary>
readonly TextBlock status=OverlayUi.Label("");
readonly ScrollViewer scroll=new(){VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
/// <summary>
/// Started in Start and stopped in Stop, so ticks only arrive while the view is running.
/// </summary>
readonly System.Windows.Threading.DispatcherTimer refresh=new(){Interval=TimeSpan.FromSeconds(30)};
/// <summary>
/// Handed to a new NativeGuildClient on each Start.
/// </summary>
readonly Func<CancellationToken,Task<JsonDocument>> session;
/// <summary>
/// Invoked by the "Connecter mon compte" button shown when the reply has no guild.
/// </summary>
readonly Action connect;
/// <summary>
/// Set by automation to answer every Api call in place of the guild client.
/// </summary>
internal Func<string,string,object?,CancellationToken,Task<JsonElement>>? fixture;
/// <summary>
/// Non-null exactly while the view runs; its token goes to every Api call.
/// </summary>
CancellationTokenSource? lifetime;
NativeGuildClient? client;
/// <summary>
/// Both stay default until a Load succeeds and return to default in Stop; the JSON helpers accept
/// default, so rendering code never has to check for it.
/// </summary>
JsonElement guild,rosterData;
/// <summary>
/// The tab and filters are not touched by Stop, so a restart reopens the same tab.
/// </summary>
string tab="overview",error="",eventFilter="open",editableRosterId="",memberSearch="",memberSort="gs",memberScope="all";
/// <summary>
/// requestedEvent is also compared with RosterKey, so it can hold either an event id or a
/// "guild:roster" key.
/// </summary>
string? selectedMember,requestedEvent;
/// <summary>
/// busy is held by a Load or a Run and blocks the other from starting. editing is set by Form and
/// cleared by Load and Stop; while it is set, leaving the page asks for confirmation.
/// </summary>
bool busy,editing;
/// <summary>
/// Bumped by each Load and by Stop. Every await compares its captured version with this value and
/// drops its results when they differ.
/// </summary>
int revision;
/// <summary>
/// CreateEvent starts its date field on this day when the calendar tab is open and the day is after
/// today.
/// </summary>
DateTime calendarDay=DateTime.Today;
/// <summary>
/// Cleared before each render and reported by Inspect.
/// </summary>
readonly List<string> renderedEvents=new();
/// <summary>
/// Keyed by RosterKey; a roster with no entry counts as expanded.
/// </summary>
readonly Dictionary<string,bool> expandedRosters=new(),expandedEvents=new();
readonly Dictionary<string,Expander> eventDisclosures=new();
/// <summary>
/// Tabs on the top row with the guild name on the right, the status line below and the tab content
/// in the scroller; loading follows Loaded and stops on Unloaded.
/// </summary>
internal GuildWorkspaceView(Func<CancellationToken,Task<JsonDocument>> session,Action connect)
{
 this.session=session;this.connect=connect;
 InstallDisclosureStyle();
 // The top bar and the status line size to their content, and the scroller takes the remaining
 // height, so only the tab body scrolls.
 RowDefinitions.Add(new(){Height=GridLength.Auto});RowDefinitions.Add(new(){Height=GridLength.Auto});RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)});
 // The header is added before the navigation so that, as the DockPanel's last child, the
 // navigation fills the width the header leaves.
 var top=new DockPanel();DockPanel.SetDock(header,Dock.Right);top.Children.Add(header);top.Children.Add(navigation);Children.Add(top);
 status.FontSize=10;status.Margin=new(2,0,2,6);SetRow(status,1);Children.Add(status);
 scroll.Content=content;SetRow(scroll,2);Children.Add(scroll);
 refresh.Tick+=OnTick;Loaded+=OnLoaded;Unloaded+=OnUnloaded;
}
/// <summary>
/// Loaded may fire again while the view is already running; only a stopped view starts.
/// </summary>
void Start(){if(lifetime is not null)return;lifetime=new();client=new NativeGuildClient(session);refresh.Start();_=Load();}
/// <summary>
/// The JSON helpers accept any element, including default: a missing key or a non-object gives the
/// fallback, strings come unquoted and numbers or booleans as their raw text.
/// </summary>
static string S(JsonElement e,string key,string fallback=""){var v=P(e,key);return v.ValueKind switch{JsonValueKind.String=>v.GetString()??fallback,JsonValueKind.Undefined or JsonValueKind.Null=>fallback,_=>v.GetRawText()};}
/// <summary>
/// Yields default (Undefined) for a missing key or a non-object, so chained lookups such as
/// P(P(x,"a"),"b") never throw.
/// </summary>
static JsonElement P(JsonElement e,string key)=>e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(key,out var v)?v:default;
/// <summary>
/// Anything other than an array gives an empty array.
/// </summary>
static JsonElement[] Rows(JsonElement e)=>e.ValueKind==JsonValueKind.Array?e.EnumerateArray().ToArray():[];
/// <summary>
/// Only a JSON true counts; the string "true" or the number 1 does not.
/// </summary>
static bool Yes(JsonElement e,string key)=>P(e,key).ValueKind==JsonValueKind.True;
/// <summary>
/// Rights come with the guild as permissions flags; they only shape the interface, the server
/// checks them again.
/// </summary>
bool Can(string right)=>Yes(P(guild,"permissions"),right);
bool CanRaid=>Can("raid");
/// <summary>
/// An empty code reads "Rôle libre"; an unknown code is shown as it is.
/// </summary>
static string Role(string role)=>role switch{"tank"=>"Tank","heal"=>"Soin","support"=>"Support","dps"=>"DPS","auto"=>"Automatique",""=>"Rôle libre",_=>role};
static string RoleIcon(string role)=>role switch{"tank"=>"🛡","heal"=>"✚","support"=>"✦","dps"=>"⚔",_=>"•"};
/// <summary>
/// Escapes a value before it is put into a query string.
/// </summary>
static string Encode(string value)=>Uri.EscapeDataString(value);
static Border GuildCard(UIElement child)=>new(){Background=OverlayUi.Color("#1A2639"),BorderBrush=OverlayUi.Color("#34455F"),BorderThickness=new(1),CornerRadius=new(12),Padding=new(12),Margin=new(0,0,0,8),Child=child};
static System.Windows.Controls.Primitives.UniformGrid GroupCards()=>new(){Columns=2};
/// <summary>
/// Group cards scroll sideways; the wheel is handed to the page so the inner scroller never traps
/// it.
/// </summary>
ScrollViewer GroupScroll(Panel panel){var viewer=new ScrollViewer{Content=panel,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled};viewer.PreviewMouseWheel+=(_,e)=>{scroll.ScrollToVerticalOffset(scroll.VerticalOffset-e.Delta);e.Handled=true;};return viewer;}
/// <summary>
/// The reply's warning, when there is one, is shown before the caller goes on.
/// </summary>
async Task Mutate(string path,object data,string method="POST"){var r=await Api(path,method,data);if(S(r,"warning","").Length>0)LiveMessageBox.Show(S(r,"warning",""),"AionLive",MessageBoxButton.OK,MessageBoxImage.None,MessageBoxResult.None,MessageBoxOptions.None);}
/// <summary>
/// The revision is bumped first, so in-flight Load or Run calls skip their UI updates and their
/// busy reset; busy and IsEnabled are therefore reset here. The source is cancelled before it is
/// disposed.
/// </summary>
void Stop(){revision++;refresh.Stop();lifetime?.Cancel();lifetime?.Dispose();lifetime=null;client?.Dispose();client=null;busy=editing=false;IsEnabled=true;content.Children.Clear();header.Children.Clear();navigation.Children.Clear();guild=rosterData=default;}
/// <summary>
/// Restarts at once only when the view is in the visual tree.
/// </summary>
internal void ResetAccount(){selectedMember=null;Stop();if(IsLoaded)Start();}
/// <summary>
/// A non-blank id also widens the event filter to "all". When the view is busy or not loaded, no
/// reload happens here; the tab and requested event wait for the next Load.
/// </summary>
internal void ShowEvent(string id){requestedEvent=id;if(!string.IsNullOrWhiteSpace(id))eventFilter="all";tab="events";if(IsLoaded&&!busy)Load();}
/// <summary>
/// The automation fixture, when set, takes precedence over the client. After Stop, the call gets an
/// already-cancelled token.
/// </summary>
Task<JsonElement> Api(string path,string method="GET",object? body=null)=>fixture?.Invoke(path,method,body,lifetime?.Token??new(true))??client!.Request(path,method,body,lifetime?.Token??new(true));
async Task Load()
{
 // The version captured here is compared after every await below.
 if(busy||lifetime is null)return;busy=true;var version=++revision;
 // Any open form is about to be replaced, so editing is cleared.
 editing=false;status.Text="Actualisation…";
 try
 {
  // The members tab asks for view=members; every other tab asks for view=events.
  var live=await Api("/api/games/aion2/guild?view="+(tab=="members"?"members":"events"));if(version!=revision)return;
  // Without a guild object, the page shows only a connect prompt, with no tabs. The return still
  // runs finally, which releases busy.
  guild=P(live,"guild");if(guild.ValueKind!=JsonValueKind.Object){header.Children.Clear();header.Children.Add(OverlayUi.Heading("Ta guilde","Connecte ton compte et rejoins une guilde sur Obronex."));content.Children.Clear();content.Children.Add(OverlayUi.Action("Connecter mon compte",connect,false));navigation.Children.Clear();status.Text="Aucune guilde associée à ce compte.";return;}
  // Leaves the raid tab when the raid permission is no longer granted.
  if(tab=="raid"&&!CanRaid)tab="overview";
  var rosters=await Api("/api/games/aion2/roster");if(version!=revision)return;
  rosterData=rosters;
  RenderHeader();
  RenderNavigation();
  content.Children.Clear();renderedEvents.Clear();
  // Any tab name not listed here falls through to RenderRaid. The members tab shows a profile when
  // a member is selected.
  if(tab=="overview")RenderOverview();
  else if(tab=="events")RenderEvents();
  else if(tab=="calendar")RenderCalendar();
  else if(tab=="roster")RenderRosters();
  else if(tab=="members"){if(selectedMember is null)RenderMembers();else await RenderMemberProfile(version,selectedMember);}
  else if(tab=="progress")await RenderProgress(version);
  else if(tab=="discord")RenderRosterDiscord();
  else await RenderRaid(version);
  // The async renderers may have been overtaken by Stop; a stale run must not overwrite the
  // status.
  if(version!=revision)return;error="";
  // Shows the local time as hours and minutes, for example "À jour · 21:05".
  status.Text="À jour · "+DateTime.Now.ToString("HH:mm");
  status.ToolTip="Synchronisation automatique toutes les 30 secondes";
 }catch(OperationCanceledException){}
 catch(Exception x){if(version==revision){error=x.Message;status.Text=error;}}
 finally{if(version==revision)busy=false;}
}
void RenderHeader()
{
 RenderCompactHeader();
}
void RenderNavigation()
{
 navigation.Children.Clear();
 // The raid tab needs the raid permission and the Discord tab needs manageRosters; the other tabs
 // are always listed.
 var visible=new[]{("overview","Vue d’ensemble"),("calendar","Calendrier"),("events","Activités"),("roster","Groupes & rôles"),("members","Membres"),("progress","Évolution"),("discord","Discord"),("raid","Discord Raid")}.Where(pair=>(pair.Item1!="raid"||CanRaid)&&(pair.Item1!="discord"||Can("manageRosters")));
 // Switching tabs drops the selected member, and an open form first asks for confirmation. The
 // current tab's button is drawn highlighted.
 foreach(var pair in visible)navigation.Children.Add(OverlayUi.Action(pair.Item2,()=>{if(editing&&!Confirm("Quitter le formulaire sans enregistrer ?"))return;tab=pair.Item1;selectedMember=null;Load();},tab==pair.Item1).With(b=>{b.Height=28;b.Padding=new(8,0,8,0);b.Margin=new(0,0,4,3);}));
 navigation.Children.Add(OverlayUi.Action("↻",()=>{if(!editing||Confirm("Actualiser et fermer le formulaire ?"))Load();}));
}
/// <summary>
/// Attaches the box to the owning window when there is one; only Yes returns true.
/// </summary>
bool Confirm(string text){var owner=Window.GetWindow(this);return (owner is null?LiveMessageBox.Show(text,"AionLive · Guilde",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.None,MessageBoxOptions.None):LiveMessageBox.Show(owner,text,"AionLive · Guilde",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.None,MessageBoxOptions.None))==MessageBoxResult.Yes;}
async Task Run(Func<Task> work)
{
 // Unlike Load, this does not bump the revision. The whole view is disabled while the work runs.
 if(busy||lifetime is null)return;busy=true;var version=revision;IsEnabled=false;
 // busy must be cleared before Load, because Load returns at once while busy is set.
 try{await work();if(version==revision){busy=false;IsEnabled=true;await Load();}}
 catch(OperationCanceledException){}
 catch(Exception x){if(version==revision)status.Text=x.Message;}
 finally{if(version==revision){busy=false;IsEnabled=true;}}
}
Button Action(string label,Func<Task> work,bool primary=false)=>OverlayUi.Action(label,()=>_=Run(work),primary);
/// <summary>
/// With confirm set, the question is the label followed by " ?".
/// </summary>
void Mutate(WrapPanel actions,string label,string path,object data,string method="POST",bool confirm=false,bool solid=false)=>actions.Children.Add(Action(label,async()=>{if(confirm&&!Confirm(label+" ?"))return;await Mutate(path,data,method);},solid));
/// <summary>
/// An unparseable or missing date is shown as its raw text; otherwise it is formatted in French
/// local time as weekday, day, month and hours.
/// </summary>
static string Date(JsonElement e){if(!DateTimeOffset.TryParse(S(e,"date",""),out var d))return S(e,"date","");return d.ToLocalTime().ToString("ddd dd MMM · HH:mm",CultureInfo.GetCultureInfo("fr-FR"));}
void RenderEvents()=>RenderCompactEvents(null);

static TextBox Field(Panel panel,string label,string text="",int max=1000)
{
 // The label is stored in Tag, and MaxLength caps the input.
 panel.Children.Add(OverlayUi.Label(label));var input=new TextBox{Tag=label,Text=text,MaxLength=max,Margin=new(0,3,0,8),MinHeight=30};OverlayUi.Input(input);panel.Children.Add(input);return input;
}
static ComboBox Combo(IEnumerable<(string Id,string Label)> choices,string selected="")
{var box=new ComboBox{DisplayMemberPath="Label",SelectedValuePath="Id",MinWidth=135,Margin=new(0,3,8,6)};OverlayUi.Input(box);box.ItemsSource=choices.Select(x=>new Option(x.Id,x.Label)).ToArray();box.SelectedValue=selected;if(box.SelectedIndex<0&&box.Items.Count>0)box.SelectedIndex=0;return box;}
/// <summary>
/// Returns "" when nothing is selected.
/// </summary>
static string Choice(ComboBox combo)=>combo.SelectedItem is Option option?option.Id:"";
/// <summary>
/// Setting editing makes tab switches and refreshes ask before discarding the form; "Retour"
/// reloads, which clears it.
/// </summary>
void Form(string title,Action<StackPanel> fill){editing=true;content.Children.Clear();content.Children.Add(OverlayUi.Heading(title,"Les changements seront enregistrés seulement avec le bouton de validation."));fill(content);content.Children.Add(OverlayUi.Action("Retour sans enregistrer",()=>Load()));}
/// <summary>
/// Does nothing without manageEvents. The date field starts on the chosen future calendar day, or
/// else tomorrow, at 21:00. Wrong text makes ParseExact throw, and Run shows the message in the
/// status line. The payload sends date and time as separate fields. Run reloads after the request
/// either way, and a reply with ok set switches the reload to the events tab.
/// </summary>
void CreateEvent(){if(!Can("manageEvents"))return;Form("Nouvel événement",panel=>{var name=Field(panel,"Nom de la sortie","",60);var description=Field(panel,"Description","",1000);var initial=(tab=="calendar"&&calendarDay>DateTime.Today?calendarDay:DateTime.Today.AddDays(1)).AddHours(21);var date=Field(panel,"Date et heure locales · jj/mm/aaaa hh:mm",initial.ToString("dd/MM/yyyy HH:mm",CultureInfo.InvariantCulture),20);var type=Combo([("Raid","Raid · équilibré par GS"),("Ludra","Ludra · manuel"),("Abysse","Abysse · automatique")]);panel.Children.Add(type);panel.Children.Add(OverlayUi.Label("Raid : groupes équilibrés par GS et par rôle. Ludra : composition manuelle. Abysse : groupes selon les inscriptions."));var roster=Combo(new[]{("","Sans roster prédéfini")}.Concat(Rows(P(rosterData,"rosters")).Select(r=>(S(r,"id",""),S(r,"name","")))));panel.Children.Add(roster);panel.Children.Add(Action("Créer l’événement",async()=>{var parsed=DateTime.ParseExact(date.Text,"dd/MM/yyyy HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.AssumeLocal);var payload=new{guildId=S(guild,"id",""),date=parsed.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),time=parsed.ToString("HH:mm",CultureInfo.InvariantCulture),name=name.Text,description=description.Text,type=Choice(type),roster=Choice(roster)};var result=await Api("/api/games/aion2/guild/events?guildId="+Encode(payload.guildId),"POST",payload);if(Yes(result,"ok"))tab="events";},true));});}

/// <summary>
/// The user of the member flagged isMe, or "" when there is none.
/// </summary>
string MyUser=>S(Rows(P(guild,"members")).FirstOrDefault(m=>Yes(m,"isMe")),"user","");
/// <summary>
/// True when the current user holds any slot in any group or appears in the reserve; an empty user
/// never matches. Reserve entries are compared as their string values.
/// </summary>
bool IsAssigned(JsonElement roster)=>Rows(P(roster,"groups")).SelectMany(g=>Rows(P(g,"slots"))).Any(s=>S(s,"user","")==MyUser&&MyUser.Length>0)||Rows(P(roster,"reserve")).Any(x=>x.ToString()==MyUser&&MyUser.Length>0);
/// <summary>
/// An unknown id reads "Membre indisponible"; an empty id reads "Place libre".
/// </summary>
string Member(string id)=>S(Rows(P(guild,"members")).FirstOrDefault(m=>S(m,"user","")==id),"name",id.Length>0?"Membre indisponible":"Place libre");

/// <summary>
/// One card per group. The badge counts slots that have a user or a guest name, for example "3 /
/// 6", and turns green when the current user is in the group. A group without a name is titled
/// "Groupe" plus its number.
/// </summary>
void RosterGroups(Panel panel,JsonElement roster){var wrap=GroupCards();panel.Children.Add(GroupScroll(wrap));foreach(var group in Rows(P(roster,"groups"))){var slots=Rows(P(group,"slots"));var mine=slots.Any(s=>S(s,"user","")==MyUser&&MyUser.Length>0);var inner=new StackPanel();var header=new DockPanel();var badge=Pill(slots.Count(s=>S(s,"user","").Length>0||S(s,"guestName","").Length>0)+" / "+slots.Length,mine?"#24473E":"#26354B");badge.SetValue(DockPanel.DockProperty,Dock.Right);header.Children.Add(badge);header.Children.Add(OverlayUi.Heading((mine?"★ ":"")+S(group,"name","Groupe "+S(group,"number","")),mine?"Tu es assigné à ce groupe":""));inner.Children.Add(header);
// A guest name takes precedence over the user. The name is gold for the current user, light for
// other members and grey for an empty slot.
foreach(var slot in slots){var role=S(slot,"role","");var user=S(slot,"user","");var color=user==MyUser&&MyUser.Length>0?"#EBCF8C":user.Length>0?"#E5EDFA":"#71849E";var row=new Grid{Margin=new(0,4,0,4)};row.ColumnDefinitions.Add(new(){Width=new(30)});row.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});var roleDot=OverlayUi.Label(RoleIcon(role));roleDot.FontSize=16;roleDot.ToolTip=Role(role);row.Children.Add(roleDot);var who=OverlayUi.Label(S(slot,"guestName","").Length>0?S(slot,"guestName","")+" · invité":Member(user));who.Foreground=OverlayUi.Color(color);Grid.SetColumn(who,1);row.Children.Add(who);
 inner.Children.Add(row);
}
wrap.Children.Add(GuildCard(inner).With(c=>{c.Padding=new(8);c.Margin=new(3);}));}
// Reserve entries are listed by member name after the group cards.
var reserves=Rows(P(roster,"reserve"));if(reserves.Length>0)panel.Children.Add(OverlayUi.Label("Réserve · "+string.Join(", ",reserves.Select(x=>Member(x.ToString())))));}

/// <summary>
/// Joins guild id and roster id as "guild:roster".
/// </summary>
string RosterKey(JsonElement r)=>S(guild,"id","")+":"+S(r,"id","");
void RenderRosters(){
// Rosters that include the current user come first; the stable sort keeps server order within each
// part.
var items=Rows(P(rosterData,"rosters")).OrderByDescending(IsAssigned).ToArray();
if(Can("manageRosters")){
 var selected=items.FirstOrDefault(r=>RosterKey(r)==requestedEvent);
 // Falls back to the first roster, or to default when there are none.
 EditRoster(selected.ValueKind==JsonValueKind.Object?selected:items.FirstOrDefault(),false);
 return;
}
content.Children.Add(OverlayUi.Heading("Rosters de guilde","Retrouve ton équipe et les places disponibles."));
var commands=new WrapPanel{Margin=new(0,0,0,10)};
if(Can("manageRosters"))commands.Children.Add(OverlayUi.Action("+ Nouveau roster",()=>{content.Children.Clear();EditRoster(default,false);},true));
// Sets the state of every roster, then rebuilds the page from scratch.
foreach(var (label,all) in new[]{("Tout réduire",false),("Tout développer",true)})commands.Children.Add(OverlayUi.Action(label,()=>{foreach(var r in items)expandedRosters[RosterKey(r)]=all;content.Children.Clear();RenderRosters();}));
content.Children.Add(commands);
if(items.Length==0)content.Children.Add(OverlayUi.Card(OverlayUi.Label("Aucun roster enregistré.")));
foreach(var roster in items){
 var card=new StackPanel();var top=new DockPanel();
 var key=RosterKey(roster);var expanded=expandedRosters.GetValueOrDefault(key,true);
 var details=new StackPanel{Visibility=expanded?Visibility.Visible:Visibility.Collapsed};var created=false;Button? toggle=null;
 // Group cards are built only once, on the first expansion.
 void Fill(){if(created)return;created=true;RosterGroups(details,roster);}
 toggle=OverlayUi.Action(expanded?"Réduire ⌃":"Développer ⌄",()=>{expanded=!expanded;expandedRosters[key]=expanded;details.Visibility=expanded?Visibility.Visible:Visibility.Collapsed;toggle!.Content=expanded?"Réduire ⌃":"Développer ⌄";if(expanded)Fill();});
 toggle.VerticalAlignment=VerticalAlignment.Center;toggle.SetValue(DockPanel.DockProperty,Dock.Right);top.Children.Add(toggle);
 var groups=Rows(P(roster,"groups"));var slots=groups.SelectMany(g=>Rows(P(g,"slots"))).ToArray();
 // Counts only slots with a user, unlike the group badge, which also counts guests. For example,
 // two groups of six with seven users read "2 groupe(s) · 7 / 12 places attribuées".
 var summary=groups.Length+" groupe(s) · "+slots.Count(slot=>S(slot,"user","").Length>0)+" / "+slots.Length+" places attribuées";
 top.Children.Add(OverlayUi.Heading(S(roster,"name",""),(IsAssigned(roster)?"★ Tu es assigné à ce roster · ":"")+summary));
 card.Children.Add(top);card.Children.Add(details);
 if(expanded)Fill();
 content.Children.Add(GuildCard(card));
}
}

void RenderMembers()=>RenderNativeMembers();

/// <summary>
/// Serialized twice, so the result is a JSON string whose content is the state object. loaded also
/// requires that the load is not busy and that the header has been filled.
/// </summary>
internal Task<string> Inspect()=>Task.FromResult(JsonSerializer.Serialize(JsonSerializer.Serialize(new{guild=S(guild,"name",""),loaded=IsLoaded&&!busy&&header.Children.Count>0,headerHeight=header.ActualHeight,tab,tabs=navigation.Children.OfType<Button>().Select(b=>b.Content?.ToString()).ToArray(),raid=tab=="raid"&&!busy&&content.Children.Count>0,error,ready=true,renderedEvents=renderedEvents.ToArray()})));
/// <summary>
/// Load may itself change the tab, for example when the raid permission is missing, so the tab in
/// effect is returned.
/// </summary>
internal async Task<string> Navigate(string name){tab=name=="raid"&&!CanRaid?"overview":name;await Load();return tab;}
internal Task Capture(string path)
{
 // Forces layout, so ActualWidth and ActualHeight are current.
 UpdateLayout();
 var dpi=System.Windows.Media.VisualTreeHelper.GetDpi(this);
 // Pixel size is the layout size scaled by DPI, with at least one pixel; for example, 400 units at
 // a scale of 1.5 gives 600 pixels.
 var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap(Math.Max(1,(int)(ActualWidth*dpi.DpiScaleX)),Math.Max(1,(int)(ActualHeight*dpi.DpiScaleY)),dpi.PixelsPerInchX,dpi.PixelsPerInchY,System.Windows.Media.PixelFormats.Pbgra32);
 bitmap.Render(this);
 var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
 // File.Create replaces any existing file at the path.
 using var file=System.IO.File.Create(path);encoder.Save(file);
 return Task.CompletedTask;
}
public void Dispose(){Stop();}
}
