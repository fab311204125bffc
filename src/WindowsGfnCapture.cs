/*
 * Styles WPF windows through desktop window manager attributes, keeps managed windows hidden until
 * a fresh frame has rendered, and reads game pixels either from a window capture stream or by
 * copying the screen. WindowAppearance only sends fixed attribute values and keeps no state.
 * WindowPresentation keeps per-window state in a weak table and merges an awaiting-frame flag and
 * a policy flag into one attribute, which it writes after each change. WindowsGfnCapture builds a
 * D3D11 device, a capture item for a window handle and a two-buffer frame pool; a read copies a
 * region into a CPU-readable staging texture and maps it, sometimes across two calls.
 * ResourceMapCapture turns a fractional region into screen pixels, tries such a stream first when
 * streamable, and otherwise falls back to a screen copy.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;
namespace Obronex.Meter;
internal static class WindowAppearance
{
    /// <summary>
    /// Every attribute written through this import is a 4-byte int passed by reference with size
    /// sizeof(int), so each value below travels as a single int.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint handle, int attribute, ref int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(nint handle, ref Margins margins);
    [DllImport("user32.dll")] private static extern int SetWindowCompositionAttribute(nint handle, ref CompositionData data);
    [DllImport("dwmapi.dll")] private static extern int DwmEnableBlurBehindWindow(nint handle, ref BlurBehind blur);
    private struct Margins { public int Left, Right, Top, Bottom; }
    private struct CompositionData { public int Attribute; public nint Data; public int Size; }
    /// <summary>
    /// The MarshalAs(Bool) fields marshal as 4-byte Win32 BOOLs, so the managed layout lines up
    /// with the native struct the blur call reads.
    /// </summary>
    private struct BlurBehind { public uint Flags; [MarshalAs(UnmanagedType.Bool)] public bool Enable; public nint Region; [MarshalAs(UnmanagedType.Bool)] public bool Transition; }
    private struct Accent { public int State, Flags, Color, Animation; }
    /// <summary>
    /// Negative margins on every side ask the call to extend the frame across the whole client
    /// area; the returned HRESULT is not inspected.
    /// </summary>
    internal static void ExtendGlass(Window window) { var m = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 }; DwmExtendFrameIntoClientArea(new WindowInteropHelper(window).Handle, ref m); }
    /// <summary>
    /// Writes -2 to attribute 34 and ignores the result; RoundOverlay, ApplyOverlayBlur,
    /// ApplyBackdrop and Apply all call it first.
    /// </summary>
    internal static void HideBorder(nint handle) { var color = -2; DwmSetWindowAttribute(handle, 34, ref color, sizeof(int)); }
    internal static void RoundOverlay(nint handle)
    {
        HideBorder(handle);
        var preference = 2;
        DwmSetWindowAttribute(handle, 33, ref preference, sizeof(int));
    }
    internal static bool DisableTransitions(nint handle)
    {
        var disabled = 1;
        // Any non-negative HRESULT counts as success, so success codes with extra information also
        // return true.
        return DwmSetWindowAttribute(handle, 3, ref disabled, sizeof(int)) >= 0;
    }
    /// <summary>
    /// Stacks several effects: border, attribute 20, blur-behind, then the composition accent; only
    /// the last step decides the return value, and a missing user32 export yields false instead of
    /// an exception.
    /// </summary>
    internal static bool ApplyOverlayBlur(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        HideBorder(handle);
        var dark = 1;
        DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
        var blur = new BlurBehind { Flags = 1, Enable = true };
        DwmEnableBlurBehindWindow(handle, ref blur);
        var accent = new Accent { State = 3 };
        // CompositionData carries a raw pointer, so the Accent is marshaled into an unmanaged
        // buffer of its own size; the finally frees it on every path, including the early return
        // and the caught exception.
        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<Accent>());
        try
        {
            Marshal.StructureToPtr(accent, pointer, false);
            var data = new CompositionData { Attribute = 19, Data = pointer, Size = Marshal.SizeOf<Accent>() };
            // This call reports success with a nonzero value, unlike the HRESULT-returning DWM
            // calls, which use a non-negative test.
            return SetWindowCompositionAttribute(handle, ref data) != 0;
        }
        catch (EntryPointNotFoundException) { return false; }
        finally { Marshal.FreeHGlobal(pointer); }
    }
    /// <summary>
    /// Repeats the border and attribute-20 steps, adds attributes 33 and 38, and returns only the
    /// outcome of the attribute-38 write.
    /// </summary>
    internal static bool ApplyBackdrop(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        HideBorder(handle);
        var dark = 1;
        var round = 2;
        var backdrop = 3;
        DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
        DwmSetWindowAttribute(handle, 33, ref round, sizeof(int));
        return DwmSetWindowAttribute(handle, 38, ref backdrop, sizeof(int)) >= 0;
    }
    /// <summary>
    /// Same sequence as ApplyBackdrop without attribute 33, plus a fixed value for attribute 35;
    /// nothing is returned, so failures go unnoticed by callers.
    /// </summary>
    public static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        HideBorder(handle);
        var dark = 1;
        DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
        var backdrop = 3;
        DwmSetWindowAttribute(handle, 38, ref backdrop, sizeof(int));
        var color = 0x00292119;
        DwmSetWindowAttribute(handle, 35, ref color, sizeof(int));
    }
}
internal static class WindowPresentation
{
    /// <summary>
    /// ConditionalWeakTable ties each State to its window's lifetime without keeping the window
    /// alive; GetOrCreateValue creates a fresh State the first time a window is seen.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, State> States = new();
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmFlush();
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);
    internal static bool ContributesPixels(Window window)
    {
        if (window.Visibility != Visibility.Visible) return false;
        var handle = new WindowInteropHelper(window).Handle;
        // A failed attribute-14 query (nonzero HRESULT) counts as contributing, as does a read
        // value of zero; a window without a handle yet never contributes.
        return handle != 0 && (DwmGetWindowAttribute(handle, 14, out var cloaked, sizeof(int)) != 0 || cloaked == 0);
    }
    internal static void Install(Window window)
    {
        // The Installed flag makes repeat calls no-ops, so handlers are never attached twice to
        // the same window.
        var state = States.GetOrCreateValue(window);
        if (state.Installed) return;
        state.Installed = true;
        // pending holds at most one queued dispatcher operation shared by the local functions;
        // Void aborts it before anything new is queued, so only the latest Prepare chain can reach
        // Clear.
        DispatcherOperation pending = null;
        void Void()
        {
            pending?.Abort();
            pending = null;
        }
        void Clear()
        {
            // The guard makes Clear idempotent, so ContentRendered after the dispatcher chain
            // already cleared does not flush again.
            if (!state.AwaitingFrame) return;
            Void();
            // DwmFlush waits for the compositor before the hidden flag drops; Apply then
            // re-evaluates against PolicyHidden, so a policy-masked window stays hidden.
            DwmFlush();
            state.AwaitingFrame = false;
            Apply(window, state);
        }
        void Prepare()
        {
            // The window is hidden before it is invalidated, so nothing stale shows while the new
            // content renders.
            Void();
            state.AwaitingFrame = true;
            Apply(window, state);
            window.InvalidateVisual();
            // Two Render-priority hops run in sequence: the first forces layout and queues the
            // second from inside itself, so the clear runs on a later dispatcher pass than the
            // layout update; if the window is no longer visible at either hop the chain stops and
            // AwaitingFrame stays true.
            pending = window.Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                pending = null;
                if (window.Visibility != Visibility.Visible) return;
                window.UpdateLayout();
                pending = window.Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                {
                    pending = null;
                    if (window.Visibility == Visibility.Visible) Clear();
                });
            });
        }
        // Stored so Hold can restart the hide-until-rendered cycle from outside Install.
        state.Prepare = Prepare;
        window.SourceInitialized += (_, _) => Prepare();
        var visibility = DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(Window));
        void Changed(object _, EventArgs __)
        {
            // Becoming visible restarts the cycle; becoming hidden or collapsed only cancels the
            // queued chain and leaves AwaitingFrame unchanged.
            if (window.Visibility == Visibility.Visible) Prepare();
            else Void();
        }
        visibility.AddValueChanged(window, Changed);
        window.Closed += (_, _) =>
        {
            Void();
            // The descriptor handler is detached on close, together with aborting any queued
            // operation, so no callback runs against a closed window.
            visibility.RemoveValueChanged(window, Changed);
        };
        // ContentRendered can end the wait before the dispatcher chain does; Clear's guard makes
        // whichever comes second harmless.
        window.ContentRendered += (_, _) => Clear();
    }
    internal static bool Mask(Window window, bool hidden)
    {
        // Works even before Install because the state is created on demand; returns false while
        // the window has no handle, and the flag is then applied by the next Apply call.
        var state = States.GetOrCreateValue(window);
        state.PolicyHidden = hidden;
        return Apply(window, state);
    }
    internal static void Hold(Window window)
    {
        // Does nothing for unknown or invisible windows, and nothing for a window only passed to
        // Mask, since Prepare is set only by Install.
        if (States.TryGetValue(window, out var state) && window.Visibility == Visibility.Visible) state.Prepare?.Invoke();
    }
    internal static string Diagnostic(Window window)
    {
        return States.TryGetValue(window, out var state)
            ? $"pending={state.AwaitingFrame}, policy={state.PolicyHidden}, visible={window.IsVisible}, loaded={window.IsLoaded}"
            : "unmanaged";
    }
    private static bool Apply(Window window, State state)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0) return false;
        // The window is hidden when either flag is set; for example, AwaitingFrame false with
        // PolicyHidden true still writes 1.
        var hidden = state.AwaitingFrame || state.PolicyHidden ? 1 : 0;
        // Success is an HRESULT of exactly zero here, stricter than the non-negative test in
        // WindowAppearance.
        return DwmSetWindowAttribute(handle, 13, ref hidden, sizeof(int)) == 0;
    }
    private sealed class State
    {
        internal bool Installed;
        internal bool AwaitingFrame;
        internal bool PolicyHidden;
        internal System.Action Prepare;
    }
}
/// <summary>
/// The constructor builds a device, a WinRT device wrapper, a capture item from the window handle
/// through the activation factory, a two-buffer free-threaded pool and a started session; reads
/// then move pixels GPU texture to staging texture to mapped memory to an OpenCV Mat.
/// </summary>
internal sealed class WindowsGfnCapture : IGamePixelCapture, IDisposable
{
    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(nint adapter, int driver, nint software, uint flags, nint levels, uint levelCount, uint sdk, out nint device, out int feature, out nint context);
    [DllImport("d3d11.dll")] private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgi, out nint device);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string text, int length, out nint value);
    [DllImport("combase.dll")] private static extern int WindowsDeleteString(nint value);
    [DllImport("combase.dll")] private static extern int RoGetActivationFactory(nint name, ref Guid iid, out nint factory);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetInterface(nint self, ref Guid iid, out nint result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateItem(nint self, nint window, ref Guid iid, out nint item);
    [StructLayout(LayoutKind.Sequential)]
    private struct TextureDesc
    {
        public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality;
        public uint Usage, BindFlags, CpuAccessFlags, MiscFlags;
    }
    [StructLayout(LayoutKind.Sequential)] private struct TextureBox
    {
        public uint Left, Top, Front, Right, Bottom, Back;
    }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CopyRegion(nint self, nint destination, uint destinationSubresource, uint x, uint y, uint z, nint source, uint sourceSubresource, ref TextureBox box);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateTexture(nint self, ref TextureDesc desc, nint data, out nint texture);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void GetDesc(nint self, out TextureDesc desc);
    [StructLayout(LayoutKind.Sequential)]
    private struct Mapped
    {
        public nint Data;
        public uint RowPitch;
        public uint DepthPitch;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Map(nint self, nint resource, uint subresource, uint map, uint flags, out Mapped mapped);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Unmap(nint self, nint resource, uint subresource);
    /// <summary>
    /// Reads the object's vtable pointer, indexes slot * IntPtr.Size into it and wraps that entry
    /// as a delegate; callers pass the instance again as self, and the slot numbers must match the
    /// interface layout.
    /// </summary>
    private static T Method<T>(nint instance, int slot) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), slot * IntPtr.Size));
    /// <summary>
    /// ThrowExceptionForHR returns for non-negative HRESULTs and throws for failures.
    /// </summary>
    private static void Check(int hr) => Marshal.ThrowExceptionForHR(hr);
    private static void Release(ref nint value)
    {
        // Zeroing after release lets Dispose and the staging rebuild call this repeatedly without
        // releasing a pointer twice.
        if (value == 0) return;
        Marshal.Release(value);
        value = 0;
    }
    /// <summary>
    /// Raw COM pointers owned by this instance and released in Dispose; width and height record the
    /// current staging texture size, and poolSize the size the pool was last created with.
    /// </summary>
    private nint device, context, staging;
    private uint width, height;
    private SizeInt32 poolSize;
    private IDirect3DDevice winDevice;
    private GraphicsCaptureItem item;
    private Direct3D11CaptureFramePool pool;
    private GraphicsCaptureSession session;
    /// <summary>
    /// A copy into staging has been issued but not yet mapped; the crop and tick are recorded so
    /// the later completion can reject a result that no longer matches.
    /// </summary>
    private bool pendingRead;
    private OpenCvSharp.Rect? pendingCrop;
    private long pendingAt;
    /// <summary>
    /// Version compares component by component: 10.0.22000 passes and 10.0.19045 fails; a reported
    /// 10.0.20348.0 also passes because its revision 0 exceeds the unset revision of the threshold.
    /// </summary>
    internal static bool SupportsBorderless(Version version) => version >= new Version(10, 0, 20348);
    public WindowsGfnCapture(nint window, bool borderless = false)
    {
        try
        {
            // Both support checks run before any native allocation, so these failures have nothing
            // to clean up beyond the catch's Dispose.
            if (borderless && !SupportsBorderless(Environment.OSVersion.Version))
                throw new NotSupportedException("Capture sans cadre Windows indisponible · lecture écran classique");
            if (!GraphicsCaptureSession.IsSupported())
                throw new NotSupportedException("Windows Graphics Capture indisponible");
            Check(D3D11CreateDevice(0, 1, 0, 0x20, 0, 0, 7, out device, out _, out context));
            var dxgiId = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
            // Each raw pointer obtained while wrapping the device is released in a finally,
            // whether or not the next step succeeds; only device, context and the wrapper survive.
            Check(Marshal.QueryInterface(device, in dxgiId, out var dxgi));
            try
            {
                Check(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out var direct));
                try { winDevice = MarshalInterface<IDirect3DDevice>.FromAbi(direct); }
                finally { Marshal.Release(direct); }
            }
            finally { Marshal.Release(dxgi); }
            var className = "Windows.Graphics.Capture.GraphicsCaptureItem";
            // The class name is passed as an HSTRING to look up the activation factory; the string
            // is deleted in the outer finally on every path.
            Check(WindowsCreateString(className, className.Length, out var name));
            try
            {
                var factoryId = new Guid("3628e81b-3cac-4c60-b7f4-23ce0e0c3356");
                Check(RoGetActivationFactory(name, ref factoryId, out var factory));
                try
                {
                    var itemId = new Guid("79c3f95b-31f7-4ec2-a464-632ef5d30760");
                    // Slot 3 of the factory creates the capture item for the window handle given
                    // to the constructor.
                    Check(Method<CreateItem>(factory, 3)(factory, window, ref itemId, out var abi));
                    try { item = MarshalInterface<GraphicsCaptureItem>.FromAbi(abi); }
                    finally { Marshal.Release(abi); }
                }
                finally { Marshal.Release(factory); }
            }
            finally { _ = WindowsDeleteString(name); }
            // The starting size is recorded so ReadNext can notice when the window's content size
            // departs from the pool's buffers.
            poolSize = item.Size;
            pool = Direct3D11CaptureFramePool.CreateFreeThreaded(winDevice, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
            session = pool.CreateCaptureSession(item);
            session.IsCursorCaptureEnabled = false;
            // The access request blocks for up to 3 seconds; WaitAsync throws TimeoutException on
            // expiry, which reaches the catch below like any refusal.
            if (borderless && OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348)
                && GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless).AsTask()
                    .WaitAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult() != Windows.Security.Authorization.AppCapabilityAccess.AppCapabilityAccessStatus.Allowed)
                throw new NotSupportedException("Capture sans cadre non autorisée · lecture écran classique");
            if (borderless && OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348))
                session.IsBorderRequired = false;
            session.StartCapture();
        }
        catch
        {
            // Dispose tolerates null and zero fields, so partially built state is torn down before
            // the exception propagates.
            Dispose();
            throw;
        }
    }
    public string Diagnostic { get; private set; } = "no frame";
    /// <summary>
    /// Next passes newest false and takes the oldest queued frame without draining; the crop
    /// variants always drain to the newest.
    /// </summary>
    public OpenCvSharp.Mat Next() => ReadNext(null, false, false);
    internal OpenCvSharp.Mat NextLatest() => ReadNext(null, false, true);
    OpenCvSharp.Mat IGamePixelCapture.NextLatest() => NextLatest();
    internal OpenCvSharp.Mat NextGray(OpenCvSharp.Rect crop) => ReadNext(crop, true, true);
    internal OpenCvSharp.Mat NextColor(OpenCvSharp.Rect crop) => ReadNext(crop, false, true);
    private OpenCvSharp.Mat ReadNext(OpenCvSharp.Rect? crop, bool gray, bool newest)
    {
        if (pool is null || item is null) return null;
        // While a copy is pending no new frame is taken, so the call only retries mapping and
        // frames wait in the pool.
        if (pendingRead) return CompletePending(crop, gray);
        var frame = pool.TryGetNextFrame();
        if (frame is null) return null;
        // Up to two later frames replace the first, matching the pool's two buffers; each replaced
        // frame is disposed at once.
        if (newest)
            for (var drained = 0; drained < 2; drained++)
            {
                var next = pool.TryGetNextFrame();
                if (next is null) break;
                frame.Dispose();
                frame = next;
            }
        var size = frame.ContentSize;
        Diagnostic = $"frame {size.Width}x{size.Height}, pool {poolSize.Width}x{poolSize.Height}";
        // For example, with a 1920x1080 pool and a 1280x720 frame this is true: the read returns
        // null at the texture check and the finally recreates the pool at 1280x720.
        var poolUpdated = size.Width > 0 && size.Height > 0 && (size.Width != poolSize.Width || size.Height != poolSize.Height);
        try
        {
            // Empty or oversized frames return null; the same 7680x4320 limit also blocks pool
            // recreation in the finally.
            if (size.Width <= 0 || size.Height <= 0 || size.Width > 7680 || size.Height > 4320) return null;
            var access = (IWinRTObject)frame.Surface;
            var accessId = new Guid("a9b3d012-3df2-4ee3-b8d1-8695f457d3c1");
            Check(Marshal.QueryInterface(access.NativeObject.ThisPtr, in accessId, out var dxgiAccess));
            nint texture = 0;
            try
            {
                var textureId = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
                Check(Method<GetInterface>(dxgiAccess, 3)(dxgiAccess, ref textureId, out texture));
                // The texture description both bounds the content size and serves as the template
                // for the staging texture, keeping formats identical for the copy.
                Method<GetDesc>(texture, 10)(texture, out var desc);
                Diagnostic += $", texture {desc.Width}x{desc.Height}";
                if (poolUpdated || size.Width > desc.Width || size.Height > desc.Height) return null;
                // Without a crop the whole content area is read; for example, in 1280x720 content
                // a crop at (100,50) sized 300x200 ends at 400,250 and passes, while one reaching
                // past 1280 throws.
                var source = crop ?? new OpenCvSharp.Rect(0, 0, size.Width, size.Height);
                if (source.X < 0 || source.Y < 0 || source.Width < 1 || source.Height < 1 ||
                    source.Right > size.Width || source.Bottom > size.Height)
                    throw new IOException("La fenêtre a changé de taille : nouvelle lecture en cours.");
                // The staging texture is reused while the requested size stays the same and
                // rebuilt whenever the crop size changes.
                if (staging == 0 || width != source.Width || height != source.Height)
                {
                    Release(ref staging);
                    width = (uint)source.Width;
                    height = (uint)source.Height;
                    desc.Width = width;
                    desc.Height = height;
                    desc.Usage = 3; // staging
                    desc.BindFlags = 0;
                    desc.CpuAccessFlags = 0x20000; // CPU read
                    desc.MiscFlags = 0;
                    Check(Method<CreateTexture>(device, 5)(device, ref desc, 0, out staging));
                }
                // The box is in source texel coordinates with exclusive Right and Bottom; Front 0
                // and Back 1 select a single slice.
                var box = new TextureBox
                {
                    Left = (uint)source.X,
                    Top = (uint)source.Y,
                    Front = 0,
                    Right = (uint)source.Right,
                    Bottom = (uint)source.Bottom,
                    Back = 1
                };
                // The copy lands at the staging origin; it is only queued on the GPU, so the map
                // that follows may report WasStillDrawing.
                Method<CopyRegion>(context, 46)(context, staging, 0, 0, 0, 0, texture, 0, ref box);
                // The read is marked pending before the map attempt, so a still-drawing result is
                // retried on the next call instead of lost.
                pendingRead = true;
                pendingCrop = crop;
                pendingAt = Environment.TickCount64;
                return CompletePending(crop, gray);
            }
            finally
            {
                if (texture != 0) Marshal.Release(texture);
                Marshal.Release(dxgiAccess);
            }
        }
        finally
        {
            // The frame goes back to the pool on every path, before any recreation at the new
            // size.
            frame.Dispose();
            if (poolUpdated && size.Width <= 7680 && size.Height <= 4320)
            {
                poolSize = size;
                pool.Recreate(winDevice, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
            }
        }
    }
    private OpenCvSharp.Mat CompletePending(OpenCvSharp.Rect? crop, bool gray)
    {
        const int WasStillDrawing = unchecked((int)0x887A000A);
        // If the map reports WasStillDrawing, null is returned and pendingRead stays set, so the
        // next ReadNext call only retries this map.
        var result = Method<Map>(context, 14)(context, staging, 0, 1, 0x00100000, out var mapped);
        if (result == WasStillDrawing)
        {
            Diagnostic = "GPU copy pending · next tick";
            return null;
        }
        // Any other result clears the pending state; a failure throws before the try, so Unmap
        // runs only after a successful map.
        pendingRead = false;
        Check(result);
        try
        {
            // The copy is discarded if the caller now wants another crop or it is older than 300
            // ms; for example, issued at tick 1000 and mapped at 1350 gives null, and the finally
            // still unmaps.
            if (!Nullable.Equals<OpenCvSharp.Rect>(pendingCrop, crop) || Environment.TickCount64 - pendingAt > 300) return null;
            // The wrapper points straight at mapped memory with RowPitch as stride; CvtColor
            // copies into a new Mat, so the result stays valid after Unmap.
            using var wrapped = OpenCvSharp.Mat.FromPixelData((int)height, (int)width,
                OpenCvSharp.MatType.CV_8UC4, mapped.Data, mapped.RowPitch);
            var color = new OpenCvSharp.Mat();
            try
            {
                OpenCvSharp.Cv2.CvtColor(wrapped, color, gray ? OpenCvSharp.ColorConversionCodes.BGRA2GRAY : OpenCvSharp.ColorConversionCodes.BGRA2BGR);
                return color;
            }
            catch
            {
                // The caller owns the returned Mat; it is disposed only when the conversion
                // throws.
                color.Dispose();
                throw;
            }
        }
        finally { Method<Unmap>(context, 15)(context, staging, 0); }
    }
    public void Dispose()
    {
        // Session and pool go first, then the device wrapper and raw pointers; fields are nulled
        // or zeroed, so a second call does nothing more.
        pendingRead = false;
        session?.Dispose(); session = null;
        pool?.Dispose(); pool = null;
        item = null;
        winDevice?.Dispose(); winDevice = null;
        Release(ref staging);
        Release(ref context);
        Release(ref device);
    }
}
/// <summary>
/// Reads a region given as fractions of the game window, preferring a window stream when streamable
/// and otherwise copying from the screen.
/// </summary>
internal sealed class ResourceMapCapture : IDisposable
{
    private readonly bool streamable;
    internal string StreamUnavailable { get; private set; } = "";

    [StructLayout(LayoutKind.Sequential)]
    private struct Bounds
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out Bounds rect, int size);
    /// <summary>
    /// Rounds half away from zero; for example, 0.25 * 1366 = 341.5 gives 342.
    /// </summary>
    private static int Pixel(double value, int size) => (int)Math.Round(value * size, MidpointRounding.AwayFromZero);
    internal ResourceMapCapture(bool streamable = false) => this.streamable = streamable;
    private bool directFrame;
    private System.Drawing.Bitmap bitmap;
    private System.Drawing.Graphics graphics;
    private SharedGamePixels direct;
    internal bool WindowCaptureActive => directFrame;
    internal OpenCvSharp.Mat Read(GameFrame game, TrackerRegion region, bool color = false)
    {
        directFrame = false;
        // The variable set to "1" disables capture entirely, returning null before the foreground
        // check.
        if (Environment.GetEnvironmentVariable("OBRONEX_DISABLE_VISUAL_CAPTURE") == "1") return null;
        if (!region.Valid || GameTrackerCapture.GetForegroundWindow() != game.Handle)
            throw new IOException("Le jeu doit être au premier plan.");
        // For example, a game at X=100 that is 1600 wide with region.X 0.1 gives left = 100 + 160
        // = 260.
        var left = game.X + Pixel(region.X, game.Width);
        var top = game.Y + Pixel(region.Y, game.Height);
        var width = Pixel(region.Width, game.Width);
        var height = Pixel(region.Height, game.Height);
        // Either dimension under 80 pixels throws, so callers retry after the window settles.
        if (width < 80 || height < 80) throw new IOException("La fenêtre a changé de taille : nouvelle lecture en cours.");
        if (streamable)
        {
            // A different game window discards the stream, screen buffers and attempt flag, so a
            // stream is tried again for the new window.
            if (window != game.Handle)
            {
                Reset();
                window = game.Handle;
            }
            // Stream creation is attempted once per window; on failure the message is kept and the
            // screen copy is used until Reset.
            if (!attempted)
            {
                attempted = true;
                try { direct = new SharedGamePixels(game.Handle, null); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { StreamUnavailable = exception.Message; }
            }
            if (direct is not null)
            {
                // The crop is made relative to the window bounds from attribute 9; for example,
                // bounds Left 100 and left 260 give crop X 160.
                if (DwmGetWindowAttribute(game.Handle, 9, out var frame, Marshal.SizeOf<Bounds>()) != 0)
                    throw new IOException("Impossible de repérer la fenêtre du jeu.");
                var cropped = new OpenCvSharp.Rect(left - frame.Left, top - frame.Top, width, height);
                try
                {
                    var stable = color ? direct.NextColor(cropped) : direct.NextGray(cropped);
                    // Focus is rechecked after reading; losing it discards the frame and returns
                    // null without falling back.
                    if (GameTrackerCapture.GetForegroundWindow() != game.Handle)
                    {
                        stable?.Dispose();
                        return null;
                    }
                    // A null frame (pending copy or resize) keeps the stream but falls through to
                    // a screen copy on this call and records a message.
                    if (stable is not null) { directFrame = true; return stable; }
                    StreamUnavailable = "La capture de fenêtre ne fournit pas d’image · lecture écran";
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // Any other failure drops the stream; attempted stays true, so it is not
                    // rebuilt until Reset or a window change.
                    StreamUnavailable = exception.Message;
                    direct.Dispose();
                    direct = null;
                }
            }
        }
        // The bitmap and its Graphics are reused while the region size stays the same.
        if (bitmap is null || bitmap.Width != width || bitmap.Height != height)
        {
            graphics?.Dispose();
            bitmap?.Dispose();
            bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            graphics = System.Drawing.Graphics.FromImage(bitmap);
        }
        graphics.CopyFromScreen(left, top, 0, 0, new System.Drawing.Size(width, height), System.Drawing.CopyPixelOperation.SourceCopy);
        // Focus is checked again after the copy, because it may have changed while the screen was
        // read.
        if (GameTrackerCapture.GetForegroundWindow() != game.Handle) return null;
        var locked = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // The wrapper uses the locked Scan0 and Stride; CvtColor copies into a new Mat, so the
            // result outlives UnlockBits in the finally.
            using var wrapped = OpenCvSharp.Mat.FromPixelData(height, width,
                OpenCvSharp.MatType.CV_8UC4, locked.Scan0, locked.Stride);
            var result = new OpenCvSharp.Mat();
            OpenCvSharp.Cv2.CvtColor(wrapped, result, color ? OpenCvSharp.ColorConversionCodes.BGRA2BGR : OpenCvSharp.ColorConversionCodes.BGRA2GRAY);
            return result;
        }
        finally { bitmap.UnlockBits(locked); }
    }
    /// <summary>
    /// Clears the attempt flag and StreamUnavailable, so the next streamable Read tries a stream
    /// afresh.
    /// </summary>
    internal void Reset()
    {
        directFrame = false;
        direct?.Dispose();
        direct = null;
        window = 0;
        attempted = false;
        StreamUnavailable = "";
        graphics?.Dispose();
        graphics = null;
        bitmap?.Dispose();
        bitmap = null;
    }
    private nint window;
    private bool attempted;
    public void Dispose() => Reset();
}
