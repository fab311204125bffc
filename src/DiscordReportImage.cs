/*
 * Builds a PNG combat report for sharing: Create downloads allowed skill icons and the avatar in
 * parallel, then hands them to Render, which draws the report JSON onto a 1600-pixel-wide
 * DrawingVisual and encodes it. Both methods apply the same size limits, so oversized reports are
 * rejected before any download starts. Icons that fail to load are simply missing from the
 * dictionary, and Render falls back to a placeholder image. The helpers at the end read JSON
 * numbers leniently and format them in French.
 */
using System.IO; using System.Net.Http; using System.Globalization; using System.Text.Json.Nodes; using System.Windows; using System.Windows.Media; using System.Windows.Media.Imaging;
using System.Collections.Concurrent;
namespace Obronex.Meter;
internal static class DiscordReportImage{
 /// <summary>
 /// Redirects are disabled so the host checked by Allowed is the host actually contacted; each
 /// request gives up after five seconds.
 /// </summary>
 static readonly HttpClient http=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(5)};
 static readonly CultureInfo french=CultureInfo.GetCultureInfo("fr-FR");
 internal static bool Allowed(string? value, bool avatar=false){
  // Accepts only absolute https URLs with no user info and the default port.
  if(!Uri.TryCreate(value,UriKind.Absolute,out var u)||u.Scheme!="https"||u.UserInfo.Length>0||!u.IsDefaultPort)return false;
  // In avatar mode only the two avatar path prefixes on the fixed CDN host pass; otherwise only
  // the other fixed host is allowed.
  return avatar?u.Host=="cdn.discordapp.com"&&(u.AbsolutePath.StartsWith("/avatars/")||u.AbsolutePath.StartsWith("/embed/avatars/")):u.Host=="assets.playnccdn.com";
 }
 static async Task<ImageSource?> Load(string url,CancellationToken cancel){
  // The body is streamed with a running byte count, so a missing or false Content-Length still
  // cannot push it past 512 KiB. OnLoad decoding lets the stream be disposed, and Freeze makes the
  // image usable from other threads.
  try{using var response=await http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,cancel);if(!response.IsSuccessStatusCode||response.Content.Headers.ContentLength>512*1024)return null;using var stream=await response.Content.ReadAsStreamAsync(cancel);using var memory=new MemoryStream();var buffer=new byte[8192];int n;while((n=await stream.ReadAsync(buffer,cancel))>0){if(memory.Length+n>512*1024)return null;await memory.WriteAsync(buffer.AsMemory(0,n),cancel);}memory.Position=0;var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.DecodePixelWidth=64;image.StreamSource=memory;image.EndInit();image.Freeze();return image;}
  catch(OperationCanceledException){cancel.ThrowIfCancellationRequested();return null;}catch{return null;}
 }
 internal static async Task<byte[]> Create(JsonNode report,string avatar,CancellationToken cancel=default){
  var players=report["Players"]!.AsArray();
  if(players.Count>20||players.Sum(p=>(p?["Skills"]as JsonArray)?.Count??0)>190)throw new InvalidOperationException("Ce combat est trop long pour une image lisible. Exporte le JSON ou partage uniquement ton personnage.");
  // Collects distinct, allowed skill icon URLs across all players.
  var urls=players.SelectMany(p=>(p?["Skills"]as JsonArray)??new JsonArray()).Select(s=>(string?)s?["SkillIcon"]).Where(s=>Allowed(s)).Select(s=>s!).Distinct().ToList();
  if(Allowed(avatar,true))urls.Add(avatar);
  // At most six downloads run at once; the concurrent dictionary is needed because these tasks
  // write results in parallel.
  using var slots=new SemaphoreSlim(6);var images=new ConcurrentDictionary<string,ImageSource>();
  await Task.WhenAll(urls.Distinct().Select(async url=>{await slots.WaitAsync(cancel);try{if(await Load(url,cancel)is{}image)images[url]=image;}finally{slots.Release();}}));
  cancel.ThrowIfCancellationRequested();
  return Render(report,avatar,images);
 }
 internal static byte[] Render(JsonNode report,string avatar,IReadOnlyDictionary<string,ImageSource> images){
  // Players are ordered by damage descending, so the rank shown is by damage.
  var players=report["Players"]!.AsArray().Where(p=>p is not null).OrderByDescending(p=>(long?)p?["Damage"]??0).ToArray();var skillCount=players.Sum(p=>(p?["Skills"]as JsonArray)?.Count??0);Brush Color(string bar)=>(Brush)new BrushConverter().ConvertFromString(bar)!;
  if(players.Length>20||skillCount>190)throw new InvalidOperationException("Bilan trop grand pour une image.");
  // Every player block costs 174 pixels and every skill row 44. For example, 2 players with 10
  // skills give 220+348+440 = 1008.
  var height=220+players.Length*174+skillCount*44;
  // The pixel cap is the stricter limit, since anything over 5000 pixels tall already exceeds
  // 8,000,000 pixels at width 1600. For example, 20 players with 100 skills give 8100 and are
  // rejected.
  if(height>8000||1600L*height>8_000_000)throw new InvalidOperationException("Ce bilan est trop long pour rester lisible. Partage uniquement ton personnage ou un combat plus court.");var visual=new DrawingVisual();using(var dc=visual.RenderOpen()){
   Brush muted=Color("#B7C7DB"),white=Color("#F4F7FC"),blue=Color("#B9CDFB"),gold=Color("#F1D38F");
   dc.DrawRoundedRectangle(Color("#111C2B"),new Pen(Color("#354862"),1),new Rect(0,0,1600,height),18,18);dc.DrawImage(UiAssets.Brand,new Rect(28,24,42,42));
   // The avatar is clipped to a circle and drawn only if it loaded.
   Text("OBRONEX · BILAN DE COMBAT",84,28,26,white,1100,true);if(images.TryGetValue(avatar,out var head)){dc.PushClip(new EllipseGeometry(new Rect(1510,22,60,60)));dc.DrawImage(head,new Rect(1510,22,60,60));dc.Pop();}
   var source=(string?)report["Source"];var self=(string?)report["Mode"]=="SELF_TRAINING";Text(source=="DEMONSTRATION"?"DÉMONSTRATION · données fictives":source=="GFN_OCR_ESTIMATE"?"ESTIMATION OCR · dégâts visibles":self?"MANNEQUIN · TON PERSONNAGE UNIQUEMENT":"CAPTURE · COMBAT DE GROUPE",28,82,16,muted,1000);
   // Duration is clamped to at least one second, so per-second figures never divide by zero.
   Text((string?)report["Target"],28,111,24,white,1490,bold:true);var seconds=Math.Max(1,Number(report,"DurationSeconds"));var total=players.Sum(p=>Number(p,"Damage"));Text($"{seconds.ToString("0.#",french)} secondes    ·    {Format(total)} dégâts    ·    {Format(total/seconds)} DPS",28,150,22,blue,1490,bold:true);
   double y=196;int rank=0;foreach(var p in players){var skills=(p!["Skills"]as JsonArray)??new JsonArray();dc.DrawRoundedRectangle(Color("#213249"),null,new Rect(22,y,1556,112),10,10);Text($"{++rank}. {p["Name"]} · {p["Class"]}",36,y+10,24,white,850,true);Text($"{Format(Number(p,"Damage")/seconds)} DPS    ·    {Format(Number(p,"Damage"))} dégâts",910,y+12,22,gold,620,true);
    Text($"GS {Known(p,"GearScore")}   ·   Puissance {Known(p,"CombatPower")}   ·   {Format(Stat("Hits"))} coups   ·   {Pct(p,"Critical")} critiques   ·   {p["Deaths"]?.ToString()??"—"} mort(s)",36,y+47,19,muted,1490);
    // Each header's Key picks how its cell is filled: "dps" is computed, keys ending in Rate and
    // Share are percentages, and null marks the name column.
    Text($"Dos {Format(Stat("BackAttacks"))}   ·   Face {Format(Stat("FrontAttacks"))}   ·   Parfaits {Format(Stat("PerfectHits"))}   ·   Doubles {Format(Stat("DoubleDamageHits"))}   ·   Parades {Format(Stat("ParryHits"))}",36,y+77,18,muted,1490);   y+=124;(string Title,string? Key,int Width)[] headers={("Compétence",null,292),("Dégâts","Damage",129),("DPS","dps",96),("Part","Share",74),("Coups","Hits",68),("Crit.","CritRate",74),("Dos","BackAttackRate",65),("Face","FrontAttackRate",65),("Parfait","PerfectRate",78),("Double","DoubleDamageRate",78),("Parade","ParryRate",78),("Min.","Min",95),("Max.","Max",95),("Moy.","AverageDamage",104)};
    double x=34;foreach(var(title,_,width)in headers){Text(title,x,y+1,17,muted,width-8,true);x+=width;}y+=34;int row=0;
     // Skill rows alternate between two shades. Skills without a loaded icon show
     // UiAssets.Unknown, and a missing value prints "—".
     foreach(var s in skills.OrderByDescending(k=>Number(k,"Damage"))){if(s is null)continue;dc.DrawRectangle(Color((row++)%2==0?"#18283B":"#142234"),null,new Rect(24,y,1552,42));var icon=(string?)s["SkillIcon"];dc.DrawImage(icon!=null&&images.TryGetValue(icon,out var skillIcon)?skillIcon:UiAssets.Unknown,new Rect(34,y+7,28,28));Text((string?)s["Name"]??"Sort inconnu",72,y+10,18,white,244,true);x=34+headers[0].Width;foreach(var col in headers.Skip(1)){var key=col.Key!;Text(key=="dps"?Format(Number(s,"Damage")/seconds):key.EndsWith("Rate")||key=="Share"?Pct(s,key):s[key]==null?"—":Format(Number(s,key)),x,y+11,17,key=="Damage"?gold:muted,col.Width-8,key=="Damage");x+=col.Width;}y+=44;}y+=16;
    // Uses the player's Statistics entry when the key exists there; otherwise it sums that key
    // across the player's skills.
    double Stat(string key)=>p["Statistics"]?[key]==null?skills.Sum(k=>Number(k,key)):Number(p["Statistics"],key);
   }
   Text("DPS = dégâts / durée du combat · — : donnée indisponible · toutes les compétences du bilan sont affichées",28,height-28,15,muted,1544);
   // Line breaks become spaces, and text is kept to one line with an ellipsis at the maximum
   // width.
   void Text(string? value,double x,double y,double size,Brush brush,double max=1000,bool bold=false){var text=new FormattedText((value??"").Replace('\n',' ').Replace('\r',' '),french,FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,bold?FontWeights.SemiBold:FontWeights.Normal,FontStretches.Normal),size,brush,1){MaxTextWidth=Math.Max(1,max),MaxLineCount=1,Trimming=TextTrimming.CharacterEllipsis};dc.DrawText(text,new Point(x,y));}}
  // Output is rendered at 96 DPI, and the encoded PNG is rejected above 2 MiB.
  var bitmap=new RenderTargetBitmap(1600,height,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var stream=new MemoryStream();encoder.Save(stream);if(stream.Length>2*1024*1024)throw new InvalidOperationException("Image du bilan trop volumineuse. Partage uniquement ton personnage ou un combat plus court.");return stream.ToArray();
 }
 /// <summary>
 /// A missing, unparsable or non-finite value reads as 0; parsing uses the invariant culture.
 /// </summary>
 internal static double Number(JsonNode? node,string key)=>node?[key] is JsonNode value&&double.TryParse(value.ToString(),NumberStyles.Float,CultureInfo.InvariantCulture,out var n)&&double.IsFinite(n)?n:0;
 internal static string Format(double n)=>n.ToString("N0",french);
 /// <summary>
 /// For example, 12.34 becomes "12,3 %".
 /// </summary>
 internal static string Pct(JsonNode? node,string key)=>Number(node,key).ToString("0.#",french)+" %";
 /// <summary>
 /// Zero, negative or missing values show "—" rather than a number.
 /// </summary>
 internal static string Known(JsonNode? node,string key)=>Number(node,key)>0?Format(Number(node,key)):"—";
}
