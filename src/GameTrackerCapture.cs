/*
 * Finds the game's top-level window and copies pixels from it, either the whole client area for
 * calibration or a small tracker region for reading. Find enumerates visible windows, matches the
 * owning process name and records client-area geometry, preferring the foreground window. Capture
 * turns the region's fractions of the client size into screen pixels. It refuses when the game is
 * minimized, not in front or overlapped, copies the screen, then rechecks those conditions before
 * encoding a PNG. Calibration reads run on the thread pool with a timeout, and a shared gate
 * allows only one pending read at a time.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Obronex.Meter;

[SupportedOSPlatform("windows")]
public static partial class GameTrackerCapture
{
    private delegate bool EnumProc(nint hwnd, nint param);
    [StructLayout(LayoutKind.Sequential)] private struct Rect{public int Left,Top,Right,Bottom;}
    [StructLayout(LayoutKind.Sequential)] private struct Point{public int X,Y;}
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc callback,nint param);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd,out Rect rect);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd,out Rect rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint hwnd,ref Point point);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd,out uint pid);
    [DllImport("user32.dll")] private static extern nint SetThreadDpiAwarenessContext(nint context);
    [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(nint hwnd,uint affinity);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd,nint after,int x,int y,int width,int height,uint flags);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd,int attribute,out Rect rect,int size);
    /// <summary>
    /// Guards calibrationRead so the check for a running read and the start of a new one happen
    /// together.
    /// </summary>
    private static readonly object calibrationGate=new();
    /// <summary>
    /// Holds the most recently started calibration task, even after its caller has timed out, until
    /// that task actually finishes.
    /// </summary>
    private static Task<byte[]>? calibrationRead;

    /// <summary>
    /// Takes a full-frame PNG, decodes it only to validate it, and returns the original bytes
    /// unchanged.
    /// </summary>
    public static byte[] CaptureCalibration(GameFrame game){
        var png=GameWindowCapture.Capture(game)??throw new IOException("Capture indisponible. Garde le jeu visible, en mode fenêtré sans bordure, puis réessaie.");
        using var frame=OpenCvSharp.Cv2.ImDecode(png,OpenCvSharp.ImreadModes.Color);
        if(!GameImage.HasPicture(frame))throw new IOException("Capture noire. Passe le jeu en mode fenêtré sans bordure, puis réessaie.");
        // Sizes that differ from the frame recorded by Find, for example 1600x900 decoded against
        // a 1920x1080 frame, mean the window was resized in between.
        if(frame.Width!=game.Width||frame.Height!=game.Height)throw new IOException("La fenêtre a changé de taille. Recommence la calibration.");
        return png;
    }

    internal static Task<byte[]> CaptureCalibrationAsync(GameFrame game)=>ReadCalibrationAsync(()=>CaptureCalibration(game),TimeSpan.FromSeconds(6));

    /// <summary>
    /// Runs the capture on the thread pool and waits at most the given timeout.
    /// </summary>
    internal static async Task<byte[]> ReadCalibrationAsync(Func<byte[]> capture,TimeSpan timeout){
        Task<byte[]> read;
        lock(calibrationGate){
            var current=calibrationRead;
            // A read that timed out keeps running in the background, so a new request is refused
            // rather than stacking a second capture alongside it.
            if(current is not null&&!current.IsCompleted)throw new IOException("Une capture est encore en attente. Patiente avant de réessayer.");
            read=calibrationRead=Task.Run(capture);
        }
        // WaitAsync stops waiting but does not cancel the capture, which keeps running and keeps
        // occupying calibrationRead.
        try{return await read.WaitAsync(timeout);}
        catch(TimeoutException){throw new IOException("La capture ne répond pas. Garde AION visible en mode fenêtré sans bordure, puis réessaie.");}
        finally{
            // After the task ends, observes its exception so it is not left unobserved. The slot
            // is cleared only if no newer read has replaced it since.
            _=read.ContinueWith(done=>{_=done.Exception;lock(calibrationGate){if(ReferenceEquals(calibrationRead,read))calibrationRead=null;}},TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Alias for Find.
    /// </summary>
    public static GameFrame? FindQuest()=>Find();
    public static GameFrame? Find(){
        GameFrame? result=null;
        // Runs the window queries under a fixed thread DPI awareness context and restores the
        // previous context in finally, even if enumeration throws.
        var previous=SetThreadDpiAwarenessContext(new IntPtr(-4));
        try{
            EnumWindows((hwnd,_)=>{
                // Returning true continues enumeration. Hidden and minimized windows are skipped.
                if(!IsWindowVisible(hwnd)||IsIconic(hwnd))return true;
                GetWindowThreadProcessId(hwnd,out var pid);
                try{
                    using var p=Process.GetProcessById((int)pid);
                    // Strips hyphens and underscores so the spelling variants of the process name
                    // compare equal.
                    var normalized=p.ProcessName.Replace("-","").Replace("_","");
                    if(!(normalized.Equals("AION2",StringComparison.OrdinalIgnoreCase)||
                        normalized.Equals("AION2Win64Shipping",StringComparison.OrdinalIgnoreCase)))return true;
                    // The client rectangle starts at 0,0, so Right and Bottom are the width and
                    // height. Areas under 320x200 are skipped.
                    if(!GetClientRect(hwnd,out var client)||client.Right<320||client.Bottom<200)return true;
                    Point point=default;
                    // Converts the client origin (0,0) into screen coordinates.
                    if(!ClientToScreen(hwnd,ref point))return true;
                    var frame=new GameFrame(hwnd,point.X,point.Y,client.Right,client.Bottom);
                    // The first match is kept, and a foreground match overrides it. Returning
                    // false for the foreground window stops enumeration, so with two matching
                    // windows the foreground one wins.
                    if(result is null||hwnd==GetForegroundWindow())result=frame;
                    return hwnd!=GetForegroundWindow();
                }
                catch(ArgumentException){return true;}
                catch(System.ComponentModel.Win32Exception){return true;}
            },0);
        }
        finally{SetThreadDpiAwarenessContext(previous);}
        return result;
    }
    /// <summary>
    /// Cleared at the start of each Capture and set to a user-facing reason whenever Capture
    /// returns null.
    /// </summary>
    public static string? LastBlockReason{get;private set;}
    /// <summary>
    /// Allows the game window itself, any other window of the game's process, or a window of this
    /// application such as its overlay.
    /// </summary>
    private static bool ForegroundAllowed(GameFrame game){
        var foreground=GetForegroundWindow();
        if(foreground==game.Handle)return true;
        GetWindowThreadProcessId(foreground,out var foregroundPid);
        GetWindowThreadProcessId(game.Handle,out var gamePid);
        return foregroundPid==gamePid||foregroundPid==Environment.ProcessId;
    }
    /// <summary>
    /// Only windows visited before enumeration reaches the game's own window are tested, because
    /// returning false there stops it. The first visible window whose rectangle overlaps the area
    /// sets covered and ends the walk.
    /// </summary>
    private static bool TrackerCovered(GameFrame game,int x,int y,int width,int height){
        var covered=false;
        EnumWindows((hwnd,_)=>{
            if(hwnd==game.Handle)return false;
            if(!IsWindowVisible(hwnd)||IsIconic(hwnd)||!GetWindowRect(hwnd,out var rect))return true;
            // Strict comparisons mean touching edges do not count. For x=100 and width=200, a
            // window with Left=300 does not cover the area.
            covered=rect.Left<x+width&&rect.Right>x&&rect.Top<y+height&&rect.Bottom>y;
            return!covered;
        },0);
        return covered;
    }

    public static byte[]? Capture(GameFrame game,TrackerRegion region){
        LastBlockReason=null;
        // Each early return leaves a reason in LastBlockReason for the caller to show.
        if(!region.Valid){LastBlockReason="Zone du tracker invalide · recalibre-la";return null;}
        if(IsIconic(game.Handle)){LastBlockReason="AION 2 est réduit";return null;}
        if(!ForegroundAllowed(game)){LastBlockReason="Une autre application est au premier plan";return null;}
        // Truncates the fraction times the client size and keeps at least 1 pixel. For example,
        // 1920 times 0.25 gives 480.
        var width=Math.Max(1,(int)(game.Width*region.Width));
        var height=Math.Max(1,(int)(game.Height*region.Height));
        if(width>4096||height>4096){LastBlockReason="Zone OCR trop grande · recalibre le tracker";return null;}
        var previous=SetThreadDpiAwarenessContext(new IntPtr(-4));
        try{
        // Screen position is the client origin plus the truncated fraction. For example, origin 0
        // plus 0.75 times 1920 gives 1440.
        var x=game.X+(int)(region.X*game.Width);
        var y=game.Y+(int)(region.Y*game.Height);
        if(TrackerCovered(game,x,y,width,height)){
            LastBlockReason="Tracker couvert par une fenêtre · déplace l’overlay ou recalibre la zone";
            return null;
        }
        using var bitmap=new Bitmap(width,height,PixelFormat.Format32bppArgb);
        using(var graphics=Graphics.FromImage(bitmap))graphics.CopyFromScreen(x,y,0,0,new Size(width,height),CopyPixelOperation.SourceCopy);
        // The window may move, be covered or lose focus during the copy, so the conditions are
        // rechecked and the pixels discarded if they fail.
        if(!ForegroundAllowed(game)||TrackerCovered(game,x,y,width,height)){
            LastBlockReason="Fenêtre déplacée pendant la lecture · nouvelle tentative";
            return null;
        }
        using var memory=new MemoryStream();
        bitmap.Save(memory,ImageFormat.Png);
        return memory.ToArray();
        }finally{SetThreadDpiAwarenessContext(previous);}
    }
}
