/*
 * Shows a guild member's avatar, clipped to a circle and loaded asynchronously from the row in its
 * DataContext. A revision counter is bumped on every refresh, context change and unload. A load
 * that finishes after any of these is dropped rather than shown on the wrong row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obronex.Meter;

public sealed class GuildAvatarImage:Image
{
    private readonly Func<string,Task<BitmapSource?>> load;
    private int revision;
    public GuildAvatarImage():this(url=>GameArtwork.Load(url,48)){}
    internal GuildAvatarImage(Func<string,Task<BitmapSource?>> load)
    {
        this.load=load;
        Stretch=Stretch.UniformToFill;
        // Circle centred at (17,17) with radius 17, filling a 34x34 box.
        Clip=new EllipseGeometry(new Point(17,17),17,17);
        Loaded+=(_,_)=>Refresh();
        DataContextChanged+=(_,_)=>{revision++;Source=null;if(IsLoaded)Refresh();};
        Unloaded+=(_,_)=>{revision++;Source=null;};
    }
    private async void Refresh()
    {
        var version=++revision;
        var row=DataContext as GuildWorkspaceView.MemberRow;
        if(row is null||!GameArtwork.GuildAvatarAllowed(row.AvatarUrl))return;
        var bitmap=await load(row.AvatarUrl!);
        // Applies the bitmap only if no later refresh started and the control still shows the same
        // row.
        if(version==revision&&IsLoaded&&ReferenceEquals(DataContext,row))Source=bitmap;
    }
}
