/*
 * Keeps small static selector helpers and nested scope objects whose methods act as event
 * handlers. Each scope holds the owning MainWindow and the controls it needs, and reads or writes
 * owner state such as companionToken, browsing and demo. Pairing opens a browser link, then polls
 * the pair-token endpoint every two seconds; once a token arrives, ConnectAsync fetches the
 * profile, saves credentials and refreshes the Discord account. The share dialog scope registers
 * UpdateState in owner.discordViews when loaded and removes it, cancelling its lifetime source,
 * when closed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

public partial class MainWindow:Window
{
private static bool IsActiveCharacter(SiteCharacterChoice c)=>c.Active;
private static double RowDamage(MeterRow p)=>p.Damage;
private static double SampleDamage(LiveCombatSample c)=>c.Damage;
private static double SampleSeconds(LiveCombatSample c)=>c.Seconds;
/// <summary>
/// Reads DateTime.Now on each call, so the same hit stops counting as recent as time passes.
/// </summary>
private static bool IsRecentHit(PvpExchangeSnapshot hit)=>RecentCombat(DateTime.Now,hit.At);
private static double RowDps(MeterRow p)=>p.Dps;
private static bool IsUserPlayer(PlayerStats p)=>p.IsUser;
private static bool IsPresent(string x)=>x!=null;
private static long SkillDamage(SkillStats s)=>s.TotalDamage;
private static (string Name,long Damage,int Hits,double CriticalRate) SkillSummary(SkillStats s)=>
 (FrenchSkillNames.Display(s.SkillId,s.SkillName,"Compétence non traduite"),s.TotalDamage,s.HitCount,s.CriticalRate);
/// <summary>
/// TimeSpan "mm" is only the minutes component, so a 1 h 05 min session shows as 05:00; the damage
/// total uses the current culture's digit grouping.
/// </summary>
private static HistoryChoice ToHistoryChoice(HistorySessionSnapshot h)=>
 new HistoryChoice(h.SessionId,$"{h.SessionStart:dd/MM HH:mm} · {FrenchTargetNames.Display(h.TargetName)} · {h.Duration:mm\\:ss} · {h.PlayerStats.Sum(p=>p.TotalDamage):N0} dégâts");
private static bool WindowContributesPixels(Window w)=>WindowPresentation.ContributesPixels(w);
private static nint HandleOf(Window w)=>new WindowInteropHelper(w).Handle;
/// <summary>
/// WindowInteropHelper gives a zero handle until the window's native source exists.
/// </summary>
private static bool IsValidHandle(nint h)=>h!=0;
/// <summary>
/// Rectangles with zero or negative width or height are treated as empty.
/// </summary>
private static bool HasArea(OpenCvSharp.Rect r)=>r.Width>0&&r.Height>0;

private sealed class HistoryView
{
 public UniformGrid totals=null!;
 public MainWindow owner=null!;
 public ComboBox histories=null!;
 public Button refresh=null!;

 /// <summary>
 /// The caller's own TextBlock is placed in the card, so later changes to its Text show up in the
 /// totals grid.
 /// </summary>
 internal void AddTotal(string label,TextBlock value)
 {
  value.FontSize=20;
  value.FontWeight=FontWeights.SemiBold;
  value.Foreground=OverlayUi.Color("#EDD394");
  var panel=new StackPanel();
  panel.Children.Add(new TextBlock{Text=label,FontSize=9,Foreground=OverlayUi.Color("#94ADCE"),Margin=new Thickness(0,0,0,8)});
  panel.Children.Add(value);
  var card=OverlayUi.Card(panel);
  card.Margin=new Thickness(2,3,2,8);
  card.Padding=new Thickness(10);
  totals.Children.Add(card);
 }

 /// <summary>
 /// Goes through the owner's LiveClicked handler with a fresh RoutedEventArgs, then switches the
 /// overlay to the Combat tab.
 /// </summary>
 internal void ShowLive()
 {
  owner.LiveClicked(owner,new RoutedEventArgs());
  owner.overlay?.SelectTab("Combat");
 }

 internal void HistorySelected(object sender,SelectionChangedEventArgs e)
 {
  // Selection changes raised while the history list is being refilled are ignored, so repopulating
  // does not render a session.
  if(owner.sessionHistoryRefreshing)
   return;
  if(histories.SelectedItem is HistoryChoice choice)
  {
   owner.UpdateFavoriteButton();
   // Marks a stored session as shown; BuildPayload reads browsing to leave out live ping data.
   owner.browsing=true;
   owner.demo=false;
   // With no runtime, Render receives null.
   owner.Render(owner.runtime?.History.GetSession(choice.Id));
   owner.Status.Text="Historique · "+choice.Label;
   owner.overlay?.SetStatus(owner.Status.Text);
  }
 }

 internal void Export()
 {
  owner.ExportClicked(owner,new RoutedEventArgs());
 }

 internal async void RefreshClicked(object sender,RoutedEventArgs e)
 {
  // The button stays disabled until the refresh ends, so clicks cannot start overlapping
  // refreshes; errors become status text instead of escaping this async void handler.
  refresh.IsEnabled=false;
  try
  {
   try
   {
    await owner.RefreshHistoryAsync();
   }
   catch(Exception ex)
   {
    owner.Status.Text="Historique indisponible : "+ex.Message;
    owner.overlay?.SetStatus(owner.Status.Text);
   }
  }
  finally
  {
   refresh.IsEnabled=true;
  }
 }
}

private sealed class ReceptionPopupScope
{
 public MainWindow owner=null!;
 public CaptureReceptionWindow popup=null!;
 public OverlayWindow overlayOwner=null!;

 internal void ClosePopup(object sender,EventArgs args)
 {
  popup.Close();
 }

 /// <summary>
 /// Unsubscribes both handlers so the overlay and owner no longer reference the closed popup;
 /// receptionWindow is cleared only if it still points to this popup, so a newer one is kept.
 /// </summary>
 internal void PopupClosed(object sender,EventArgs e)
 {
  overlayOwner.AppearanceChanged-=popup.Apply;
  owner.Closed-=ClosePopup;
  owner.receptionReminder.Dismiss();
  if(ReferenceEquals(owner.receptionWindow,popup))
   owner.receptionWindow=null;
 }
}

private sealed class CompanionRequestScope
{
 public string token=null!;
 public MainWindow owner=null!;
 public string account=null!;
 public int generation;

 /// <summary>
 /// A response counts only if the token, account and generation captured at request time all still
 /// match the owner and the companion lifetime is not cancelled; any change means it belongs to an
 /// earlier state.
 /// </summary>
 internal bool IsCurrent()
 {
  return token==owner.companionToken&&account==owner.characterAccount&&generation==owner.characterGeneration&&!owner.companionLifetime.IsCancellationRequested;
 }

 internal bool IsSelected(SiteCharacterChoice c)
 {
  return c.Id==owner.characterId;
 }
}

private sealed class CompanionDialogScope
{
 public CancellationTokenSource cancel=null!;
 public MainWindow owner=null!;
 public Window dialog=null!;
 public Button open=null!;
 public TextBlock status=null!;
 public PasswordBox code=null!;
 public Button save=null!;

 internal void CancelPairing(object sender,EventArgs e)
 {
  cancel.Cancel();
 }

 /// <summary>
 /// Credentials are saved only after the profile request succeeds, so a token that makes it throw
 /// is not written to disk.
 /// </summary>
 internal async Task ConnectAsync(string token)
 {
  owner.ClearSiteCharacter();
  owner.companionToken=token;
  using var profile=await owner.CompanionRequest("profile",null,default);
  // A null profile id becomes an empty account string.
  owner.CharacterAccount(profile.RootElement.GetProperty("id").GetString()??"");
  CompanionCredentials.Save(owner.root,token);
  await owner.RefreshDiscordAccount();
  owner.overlay?.SetConnectionState(true);
  owner.overlay?.SetStatus("Compte Discord synchronisé.");
  if(!cancel.IsCancellationRequested)
   dialog.Close();
 }

 internal async void OpenClicked(object sender,RoutedEventArgs e)
 {
  open.IsEnabled=false;
  // Only the code and challenge go into the browser link; the verifier is sent later, in the token
  // poll.
  var (connectCode,verifier,challenge)=CompanionCredentials.Pair();
  try
  {
   try
   {
    owner.Open("https://meter-site.example/aion-2/live?meter_connect="+connectCode+"&meter_challenge="+challenge+"#companion");
    status.Text="Dans ton navigateur, clique sur Autoriser AionLive. Tu as 5 minutes.";
    var expires=DateTime.UtcNow.AddMinutes(5);
    // Polls every 2 s for up to 5 minutes, about 150 requests; 202 Accepted means not authorised
    // yet.
    while(DateTime.UtcNow<expires)
    {
     // Closing the dialog cancels this token through CancelPairing; the resulting
     // OperationCanceledException is swallowed, so nothing is shown.
     await Task.Delay(2000,cancel.Token);
     using var request=new HttpRequestMessage(HttpMethod.Post,"https://meter-site.example/api/games/aion2/meter/pair-token");
     request.Content=new StringContent(JsonSerializer.Serialize(new{code=connectCode,verifier}),Encoding.UTF8,"application/json");
     using var response=await owner.companionHttp.SendAsync(request,cancel.Token);
     var body=await response.Content.ReadAsStringAsync(cancel.Token);
     // The body is parsed before the status is checked, so a non-JSON reply throws and its message
     // lands in status.
     using var document=JsonDocument.Parse(body);
     if(response.StatusCode==HttpStatusCode.Accepted)
      continue;
     if(!response.IsSuccessStatusCode)
      throw new InvalidOperationException(document.RootElement.TryGetProperty("error",out var error)?error.GetString():"Connexion indisponible.");
     var token=document.RootElement.GetProperty("token").GetString();
     if(!CompanionCredentials.Valid(token))
      throw new InvalidOperationException("Connexion invalide.");
     // Checked again so a token that arrives after cancellation is not applied.
     cancel.Token.ThrowIfCancellationRequested();
     await ConnectAsync(token!);
     return;
    }
    status.Text="L’autorisation a expiré. Relance la connexion.";
   }
   catch(OperationCanceledException)
   {
   }
   catch(Exception ex)
   {
    status.Text=ex.Message;
   }
  }
  finally
  {
   open.IsEnabled=true;
  }
 }

 internal async void SaveClicked(object sender,RoutedEventArgs e)
 {
  // A typed code must pass the same Valid check as a polled token; the box is cleared only on
  // success, so a failed code can be corrected.
  if(!CompanionCredentials.Valid(code.Password))
  {
   status.Text="Code invalide.";
   return;
  }
  save.IsEnabled=false;
  try
  {
   await ConnectAsync(code.Password);
   code.Clear();
  }
  catch(Exception ex)
  {
   status.Text=ex.Message;
  }
  finally
  {
   save.IsEnabled=true;
  }
 }
}

private sealed partial class ShareDialogScope
{
 public Window dialog=null!;
 public OverlayWindow appearanceOwner=null!;
 public MainWindow owner=null!;
 public Button discord=null!;
 public Button guild=null!;
 /// <summary>
 /// True while a share is in flight; UpdateState disables the controls meanwhile.
 /// </summary>
 public bool sending;
 public DiscordDestinationPicker destinationPicker=null!;
 public CheckBox group=null!;
 public TextBlock note=null!;
 public bool loadConnection;
 public bool closed;
 public bool initializedConnection;
 public string synchronizedToken=null!;
 public HistorySessionSnapshot shared=null!;
 public bool sharedDemo;
 public CancellationTokenSource lifetime=null!;
 public string requestId=null!;

 internal void ApplyAppearance(MeterPreferences value)
 {
  LivePalette.Apply(dialog);
  LiveGlass.SetOpacity(dialog,value.Opacity);
  dialog.Topmost=value.AlwaysOnTop;
 }

 internal void DetachAppearance(object sender,EventArgs e)
 {
  if(appearanceOwner!=null)
   appearanceOwner.AppearanceChanged-=ApplyAppearance;
 }

 internal void UpdateState()
 {
  var connected=owner.companionToken!=null;
  // Connection is judged solely by a non-null owner.companionToken.
  discord.IsEnabled=guild.IsEnabled=connected&&!sending;
  destinationPicker.View.IsEnabled=connected&&!sending;
  group.IsEnabled=!sending;
  // The note is overwritten only when disconnected and idle, so a message set during sending
  // stays.
  if(!connected&&!sending)
   note.Text="Connecte ton compte Obronex pour choisir un salon et partager ce combat.";
 }

 internal JsonNode BuildPayload()
 {
  // Starts from the full session JSON; when group is unchecked, only rows flagged IsUser are kept.
  var payload=JsonNode.Parse(MeterMath.Json(shared,"Global",sharedDemo))!;
  if(!group.IsChecked.GetValueOrDefault())
  {
   var rows=MeterMath.Players(shared);
   var players=payload["Players"]!.AsArray();
   // Walks backwards so each RemoveAt leaves the indexes still to visit unchanged; this assumes
   // the "Players" array comes out in the same order as MeterMath.Players, so index i names the
   // same player in both.
   for(int i=rows.Count-1;i>=0;i--)
   {
    if(!rows[i].IsUser)
     players.RemoveAt(i);
   }
  }
  // An empty array here means no row is flagged IsUser (or the session had no players), so sharing
  // is refused.
  if(payload["Players"]!.AsArray().Count==0)
   throw new InvalidOperationException("Ton personnage n’est pas identifié dans ce combat. Attends son identification avant de partager.");
  // Ping figures are added only for a live, non-demo LOCAL capture with at least one sample.
  if(!sharedDemo&&!owner.browsing)
  {
   if(owner.runtime?.Source=="LOCAL")
   {
    var ping=owner.runtime.NetworkPing;
    if(ping!=null&&ping.Samples>0)
     payload["network"]=JsonSerializer.SerializeToNode(new{averageMs=ping.AverageMs,minimumMs=ping.MinimumMs,maximumMs=ping.MaximumMs,jitterMs=ping.JitterMs});
   }
  }
  return payload;
 }

 /// <summary>
 /// Both buttons go through ShareAsync; the flag picks guild (true) or channel (false).
 /// </summary>
 internal async void ShareToChannelClicked(object sender,RoutedEventArgs e)
 {
  await ShareAsync(false);
 }

 internal async void ShareToGuildClicked(object sender,RoutedEventArgs e)
 {
  await ShareAsync(true);
 }

 internal async void DialogLoaded(object sender,RoutedEventArgs e)
 {
  // Method-group delegates with the same target and method compare equal, so DialogClosed can
  // remove this entry.
  owner.discordViews.Add(UpdateState);
  UpdateState();
  await LoadDestinationsAsync();
 }

 internal async void ConnectionChanged(object sender,EventArgs e)
 {
  UpdateState();
  await LoadDestinationsAsync();
 }

 internal void DialogClosed(object sender,EventArgs e)
 {
  // Set before cancelling, because Cancel runs registered callbacks synchronously and they can
  // check closed.
  closed=true;
  owner.discordViews.Remove(UpdateState);
  lifetime.Cancel();
  lifetime.Dispose();
 }
}
}
