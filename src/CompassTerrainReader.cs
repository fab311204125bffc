/*
 * Turns a minimap capture from the foreground game window into a bearing and distance toward the
 * nearest tracked monster. Request starts at most one background read per 250 ms, and Read runs
 * ReadCore off the caller's thread. Read publishes the result and raises Changed only if the
 * reader is still active and the session, world, local id and code key is unchanged. ReadCore
 * builds per-world alignment state when the world changes, places the player on the map, then
 * projects fresh candidates through the same matrix. The busy flag decides who cleans up: Pause
 * and Dispose release state only when no read runs, otherwise the finishing read does.
 */
using OpenCvSharp;
using System.Text.Json;
using System.IO;
namespace Obronex.Meter;
internal sealed class CompassTerrainReader:IDisposable
{
 private readonly ResourceMapCapture capture=new(false);
 private readonly NearbyCompassAxes axes=NearbyCompassAxes.Load();
 /// <summary>
 /// generation holds the key of the last request; a read whose key no longer matches is discarded.
 /// </summary>
 private ResourceMapAlignment? reference;private PetMiniMapTracking? tracking;private string? world,generation="";
 /// <summary>
 /// nextRead is a TickCount64 deadline that spaces reads at least 250 ms apart.
 /// </summary>
 private bool busy,closed,active;private long nextRead;
 internal string Status{get;private set;}="En attente des positions";
 internal PetCompassBearing? Current{get;private set;}
 internal bool PlacementConfirmed{get;private set;}
 internal bool CameraConfirmed{get;private set;}
 internal int CaptureCount{get;private set;}
 internal async Task<object> Probe()
 {
  // This makes up to 20 attempts 500 ms apart and stops once placement is confirmed. An attempt
  // is skipped while another read runs, and none starts once the reader is closed.
  for(var i=0;i<20 && !PlacementConfirmed && !closed;i++)
  {
   // Code 0 matches every monster code, and a fresh session makes the key unique. If Dispose ran
   // during the attempt, cleanup happens here because Dispose skipped it while busy.
   if(!busy){busy=true;try{await Task.Run(()=>ReadCore(new RadarFrame(DateTime.Now,false,new Dictionary<int,int>()){Session=Guid.NewGuid()},0));}finally{busy=false;if(closed){Release();capture.Dispose();}}}
   if(!PlacementConfirmed)await Task.Delay(500);
  }
  return new{Status,PlacementConfirmed,CameraConfirmed,CaptureCount};
 }
 internal event Action? Changed;
 internal void Request(RadarFrame frame,int code)
 {
  active=frame is not null && !frame.Paused;
  if(!active)
  {
   Current=null;
   if(!busy)Release();
   return;
  }
  var key=$"{frame.Session}:{frame.World}:{frame.LocalId}:{code}";
  // A new key clears Current at once so a bearing for the previous target is never shown against
  // the new one.
  if(key!=generation){generation=key;Current=null;}
  if(closed||busy||Environment.GetEnvironmentVariable("OBRONEX_DISABLE_VISUAL_CAPTURE")=="1"||CompassCaptureGate.MenuOpen||System.Environment.TickCount64<nextRead)return;
  // busy is set before the unawaited Read starts, so the next Request returns until Read's finally
  // clears it.
  nextRead=System.Environment.TickCount64+250;busy=true;_=Read(frame,code,key);
 }
 private async Task Read(RadarFrame frame,int code,string key)
 {
  try
  {
   var result=await Task.Run(()=>ReadCore(frame,code));
   if(closed||!active||key!=generation)return;
   Current=result;
   Changed?.Invoke();
  }
  catch(Exception ex) when(ex is not OutOfMemoryException){Status=ex.Message;Current=null;}
  finally{busy=false;if(closed||!active)Release();if(closed)capture.Dispose();}
 }
 private PetCompassBearing? ReadCore(RadarFrame frame,int code)
 {
  // Returns null unless the tracked game window is also the foreground window, so nothing is
  // captured from other windows.
  if(GameTrackerCapture.FindQuest() is not GameFrame window||GameTrackerCapture.GetForegroundWindow()!=window.Handle)return null;
  using var document=JsonDocument.Parse(File.ReadAllText(Path.Combine(Regions.Root,"pet-game-map.json")));var root=document.RootElement;
  var id=frame.World?.ToString()??(root.TryGetProperty("World",out var world)?world.GetString():null);if(string.IsNullOrWhiteSpace(id))return null;
  if(!root.TryGetProperty("MiniRegion",out var regionElement) || regionElement.ValueKind!=JsonValueKind.Object)return null;
  var region=JsonSerializer.Deserialize<TrackerRegion>(regionElement.GetRawText());if(region?.Valid!=true)return null;
  // A world change drops the old alignment and rebuilds it. Either the map file or the snapshot is
  // enough; with only the snapshot, reference stays null.
  if(this.world!=id){Release();var mapFile=Path.Combine(AppContext.BaseDirectory,"CombatData","PetMaps",id+".webp");var visual=PetMiniMapSnapshot.Load(id);if(!File.Exists(mapFile) && visual is null){Status="Référence de zone indisponible";return null;}reference=File.Exists(mapFile) ? new ResourceMapAlignment(File.ReadAllBytes(mapFile)) : null;tracking=visual?.Tracker() ?? new PetMiniMapTracking();this.world=id;}
  using var color=capture.Read(window,region,true);if(color is null)return null;CaptureCount++;
  using var image=new Mat();Cv2.CvtColor(color,image,ColorConversionCodes.BGR2GRAY);
  var placement=tracking.Read(image,reference,DateTime.UtcNow,false,false,reference is not null);
  if(placement is null){Status=tracking.Diagnostic;return null;}
  // PlacementConfirmed is never reset here, which is what ends Probe's loop.
  PlacementConfirmed=true;
  var camera=PetCameraHeading.Read(color);CameraConfirmed=camera!=null;
  var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
  // Maps the capture centre back through the alignment matrix, then axes.Native turns it into
  // world coordinates for the distance below.
  var mapped=CompassGeometry.Inverse(placement.Matrix,color.Width/2.0,color.Height/2.0);
  if(mapped==null)return null;
  var own=axes.Native(id,mapped.Value.x,mapped.Value.y);
  if(own==null)return null;
  // The monster must match the code (0 matches any), be present and known. Only the smallest
  // finite distance is returned.
  var target=frame.Mobs.Where(p=>(code==0||p.Value==code)&&PetRadar.Present(frame,p.Key,now)&&NearbyRadar.Known(p.Value))
   .Select(p=>{
    var has=frame.Candidates.TryGetValue(p.Key,out var item);
    if(!has||item.Source is not("npc-spawn" or "movement")||!NearbyRadar.Fresh(item,now))return null;
    var located=axes.Map(id,item.X,item.Y);if(located==null)return null;
    var projected=CompassGeometry.Apply(placement.Matrix,located.Value.X,located.Value.Y);
    // Bearing in radians from the capture centre to the projected candidate, with image y growing
    // downward.
    var absolute=Math.Atan2(projected.Item2-color.Height/2.0,projected.Item1-color.Width/2.0);
    // World units divided by 100: candidates 2500 units apart give 25.
    var distance=double.Hypot(item.X-own.Value.X,item.Y-own.Value.Y)/100.0;
    // With a camera yaw the bearing becomes relative to the camera. Without one the absolute angle
    // is kept and DirectionKnown is false.
    return new PetCompassBearing(p.Key,NearbyRadar.Name(p.Value),camera is double yaw ? PetCameraHeading.Delta(yaw-absolute-Math.PI/2) : absolute,distance,p.Value){DirectionKnown=camera!=null};
   })
   .Where(p=>p is not null && double.IsFinite(p.DistanceMeters ?? double.NaN)).OrderBy(p=>p!.DistanceMeters).FirstOrDefault();
  Status=target is null ? "Position du monstre en attente" : "Position et orientation vérifiées";
  return target;
 }
 internal void Pause(){active=false;Current=null;if(!busy)Release();}
 /// <summary>
 /// Clearing world forces the next ReadCore to rebuild alignment even for the same world.
 /// </summary>
 private void Release(){tracking?.Dispose();tracking=null;reference?.Dispose();reference=null;capture.Reset();world=null;}
 public void Dispose(){closed=true;active=false;Current=null;if(!busy){Release();capture.Dispose();}}
}
