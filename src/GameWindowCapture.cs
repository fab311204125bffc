/*
 * Detects the game process and copies the game's whole client area from the screen as a PNG.
 * Capture checks the frame's size limits, then verifies before and after the copy that the game
 * window is in front, not minimized, and still at the recorded position and size. A moved or
 * resized window therefore raises IOException instead of returning misplaced pixels. Find
 * delegates to GameTrackerCapture.Find.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Obronex.Meter;
[SupportedOSPlatform("windows")]
public static class GameWindowCapture{
 private delegate bool EnumProc(nint hwnd,nint param);
 [StructLayout(LayoutKind.Sequential)] private struct Rect{public int Left,Top,Right,Bottom;}
 [StructLayout(LayoutKind.Sequential)] private struct Point{public int X,Y;}
 [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc callback,nint param);
 [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
 [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
 [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd,out uint pid);
 [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd,out Rect rect);
 [DllImport("user32.dll")] private static extern bool ClientToScreen(nint hwnd,ref Point point);
 [DllImport("user32.dll")] private static extern nint SetThreadDpiAwarenessContext(nint context);
 /// <summary>
 /// Checks three spellings of the process name and disposes every returned Process before
 /// answering.
 /// </summary>
 public static bool LocalProcessDetected(){
  foreach(var name in new[]{"AION2","AION2-Win64-Shipping","AION2_Win64_Shipping"}){
   var matches=Process.GetProcessesByName(name);var found=matches.Length>0;foreach(var p in matches)p.Dispose();if(found)return true;}
  return false;}
 public static GameFrame? Find(){
  return GameTrackerCapture.Find();
}
 public static byte[]? Capture(GameFrame frame){
  // Compares the window's current client origin and size with the frame. Any difference, or any
  // failed query, throws.
  void Verify(){
   if(GameTrackerCapture.GetForegroundWindow()!=frame.Handle||IsIconic(frame.Handle))throw new IOException("Retourne dans AION et garde le jeu visible pendant la capture.");
   Point topLeft=default;if(!GetClientRect(frame.Handle,out var client)||!ClientToScreen(frame.Handle,ref topLeft)||topLeft.X!=frame.X||topLeft.Y!=frame.Y||client.Right!=frame.Width||client.Bottom!=frame.Height)throw new IOException("La fenêtre a changé de taille ou de position. Recommence la capture.");
  }
  // Setting this environment variable to "1" makes every capture fail with IOException.
  if(Environment.GetEnvironmentVariable("OBRONEX_DISABLE_VISUAL_CAPTURE")=="1")throw new IOException("Capture désactivée pour ce test.");
  // Accepts 320x200 up to 7680x4320 and rejects anything outside.
  if(frame.Width<320||frame.Width>7680||frame.Height<200||frame.Height>4320)throw new IOException("Dimensions de capture invalides.");
  var previous=SetThreadDpiAwarenessContext(new IntPtr(-4));
  try{
  Verify();
  using var bitmap=new Bitmap(frame.Width,frame.Height,PixelFormat.Format32bppArgb);
  using(var graphics=Graphics.FromImage(bitmap))graphics.CopyFromScreen(frame.X,frame.Y,0,0,new Size(frame.Width,frame.Height),CopyPixelOperation.SourceCopy);
  // A second check catches a window that moved or lost focus while the screen was being copied.
  Verify();
  using var stream=new MemoryStream();bitmap.Save(stream,ImageFormat.Png);return stream.ToArray();
  }finally{SetThreadDpiAwarenessContext(previous);}
 }
}
