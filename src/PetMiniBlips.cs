/*
 * Finds small round map blips in a BGR minimap image and returns their centres. ColorMask marks
 * near-white and strongly red pixels and blanks the borders plus a bottom-right corner. Find walks
 * the outer contours with size limits scaled to the image. Mid-sized or badly shaped blobs go to
 * SplitCluster, which separates touching blips by distance-transform peaks. A blob or peak is kept
 * only when a ring sampled just outside it is mostly dark. Results are sorted top to bottom, then
 * left to right, and capped at 128.
 */
using OpenCvSharp;
namespace Obronex.Meter;
internal sealed record PetMiniBlip(double X, double Y);
internal static class PetMiniMapBlips
{
    internal static PetMiniBlip[] Find(Mat image)
    {
        // Needs three channels and more than 16 by 30 pixels, otherwise an empty array.
        if (image.Empty() || image.Channels()!=3 || image.Width<=16 || image.Height<=30) return [];
        using var mask=ColorMask(image);
        Cv2.FindContours(mask,out var contours,out _,RetrievalModes.External,ContourApproximationModes.ApproxSimple);
        var result=new List<PetMiniBlip>();
        // Sizes are scaled to a 290-pixel reference: a 580 by 400 image gives 400/290 ≈ 1.38,
        // clamped to 0.8–2.
        var scale=Math.Clamp(Math.Min(image.Width,image.Height)/290.0,.8,2);
        foreach(var contour in contours)
        {
            var box=Cv2.BoundingRect(contour);
            var area=Cv2.ContourArea(contour);
            var perimeter=Cv2.ArcLength(contour,true);
            // At scale 1 a blob must be at least 3 pixels on each side.
            var minimum=Math.Max(2,(int)Math.Round(3*scale));
            if(box.Width<minimum || box.Height<minimum)continue;
            var oversized=box.Width>=5*scale || box.Height>=5*scale;
            // Boxes between 5 and 24 scale units first try a split, which is accepted only when it
            // yields at least two blips.
            if(oversized && box.Width<=24*scale && box.Height<=24*scale)
            {
                var separated=SplitCluster(image,mask,box,scale);
                if(separated.Length>=2){result.AddRange(separated);continue;}
            }
            // Streak-shaped means wider or taller than 10 units, or width/height outside 0.6–1.7.
            var streakShaped=box.Width>10*scale || box.Height>10*scale || box.Width/(double)box.Height<.6 || box.Width/(double)box.Height>1.7;
            // Rejects fill below 25% of the box or circularity 4πA/P² below 0.55; a perfect circle
            // scores 1. Rejected boxes up to 24 units are still split.
            if(streakShaped || area/(box.Width*box.Height)<.25 || perimeter<=0 || 4*Math.PI*area/(perimeter*perimeter)<.55)
            {if(box.Width<=24*scale && box.Height<=24*scale)result.AddRange(SplitCluster(image,mask,box,scale));continue;}
            var moments=Cv2.Moments(contour);
            if(moments.M00<=0)continue;
            var x=moments.M10 / moments.M00;
            var y=moments.M01 / moments.M00;
            // The ring sits one scale unit beyond half the larger box side.
            var ringRadius=Math.Max(box.Width,box.Height)/2.0+scale;
            var innerSupport=0;
            for(var index=0;index<16;index++)
            {
                var angle=index*Math.PI/8;
                var px=(int)Math.Round(x+Math.Cos(angle)*ringRadius);
                var py=(int)Math.Round(y+Math.Sin(angle)*ringRadius);
                if(px<0||py<0||px>=image.Width||py>=image.Height)continue;
                // A sample counts as dark when its brightest channel is below 115. Samples off the
                // image count as not dark.
                var color=image.At<Vec3b>(py,px);if(Math.Max(color.Item0,Math.Max(color.Item1,color.Item2))<115)innerSupport++;
            }
            var outerSupport=0;
            for(var index=0;index<16;index++)
            {
                var angle=index*Math.PI/8;
                var px=(int)Math.Round(x+Math.Cos(angle)*(ringRadius+.7*scale));
                var py=(int)Math.Round(y+Math.Sin(angle)*(ringRadius+.7*scale));
                if(px<0||py<0||px>=image.Width||py>=image.Height)continue;
                var color=image.At<Vec3b>(py,px);if(Math.Max(color.Item0,Math.Max(color.Item1,color.Item2))<115)outerSupport++;
            }
            // Either ring needs at least 7 of its 16 samples dark.
            if(Math.Max(innerSupport,outerSupport)>=7)result.Add(new PetMiniBlip(x,y));
        }
        return [.. result.OrderBy(p=>p.Y).ThenBy(p=>p.X).Take(128)];
    }
    private static PetMiniBlip[] SplitCluster(Mat image,Mat mask,Rect box,double scale)
    {
        // The box grows by one pixel per side, clipped to the image, so edge mask pixels have zero
        // background to measure distance from.
        var crop=new Rect(Math.Max(0,box.X-1),Math.Max(0,box.Y-1),Math.Min(image.Width,box.Right+1)-Math.Max(0,box.X-1),Math.Min(image.Height,box.Bottom+1)-Math.Max(0,box.Y-1));
        using var local=new Mat(mask,crop);using var distance=new Mat();Cv2.DistanceTransform(local,distance,DistanceTypes.L2,DistanceTransformMasks.Mask3);
        // A pixel is a peak where its distance equals the 3×3 dilation, i.e. a local maximum.
        using var dilated=new Mat();Cv2.Dilate(distance,dilated,null,iterations:1);using var peaks=new Mat();Cv2.Compare(distance,dilated,peaks,CmpTypes.GE);
        // Peaks are kept only for radii between 1.4 and 4.5 scale units, which filters out thin
        // necks and large areas.
        using var size=new Mat();Cv2.InRange(distance,new Scalar(1.4*scale),new Scalar(4.5*scale),size);Cv2.BitwiseAnd(peaks,size,peaks);
        Cv2.FindContours(peaks,out var peakContours,out _,RetrievalModes.External,ContourApproximationModes.ApproxSimple);
        var result=new List<PetMiniBlip>();
        foreach(var peak in peakContours)
        {
            // The centre is the mean of the peak contour's points, and its radius is read from the
            // distance map there.
            var x=crop.X+peak.Average(p=>p.X);var y=crop.Y+peak.Average(p=>p.Y);var radius=distance.At<float>((int)Math.Round(y-crop.Y),(int)Math.Round(x-crop.X));
            var support=0;
            // Two rings, 0.5 and 1.5 units beyond the radius, each take 24 samples. The better
            // count must reach 7.
            foreach(var gap in new[]{.5,1.5})
            {
                var count=0;
                for(var index=0;index<24;index++)
                {
                    var angle=index*Math.PI/12;
                    var px=(int)Math.Round(x+Math.Cos(angle)*(radius+gap*scale));
                    var py=(int)Math.Round(y+Math.Sin(angle)*(radius+gap*scale));
                    if(px<0||py<0||px>=image.Width||py>=image.Height)continue;
                    var color=image.At<Vec3b>(py,px);if(Math.Max(color.Item0,Math.Max(color.Item1,color.Item2))<115)count++;
                }
                support=Math.Max(support,count);
            }
            // A peak within 2.5 units of one already accepted is dropped, so the earlier one wins.
            if(support>=7 && result.All(p=>double.Hypot(p.X-x,p.Y-y)>=2.5*scale))result.Add(new PetMiniBlip(x,y));
        }
        // A lone peak is not a split, so fewer than two gives an empty result.
        return result.Count>=2 ? [.. result] : [];
    }
    internal static Mat ColorMask(Mat image)
    {
        using var blue=new Mat();using var green=new Mat();using var red=new Mat();
        Cv2.ExtractChannel(image,blue,0);Cv2.ExtractChannel(image,green,1);Cv2.ExtractChannel(image,red,2);
        using var minimum=new Mat();using var maximum=new Mat();using var warmth=new Mat();using var bright=new Mat();using var low=new Mat();
        Cv2.Min(blue,green,minimum);Cv2.Min(minimum,red,minimum);Cv2.Max(blue,green,maximum);Cv2.Max(maximum,red,maximum);Cv2.Subtract(maximum,minimum,warmth);
        // Bright keeps pixels whose channels are all at least 190 and differ by at most 45, which
        // means near-white or light grey.
        Cv2.InRange(minimum,new Scalar(190),new Scalar(255),bright);Cv2.InRange(warmth,new Scalar(0),new Scalar(45),low);Cv2.BitwiseAnd(bright,low,bright);
        using var structuralSignal=new Mat();using var weightedGreen=new Mat();using var weightedRed=new Mat();using var hotter=new Mat();
        Cv2.InRange(image,new Scalar(0,0,165),new Scalar(109,119,255),structuralSignal);
        // Red pixels must also have red above 1.7×green: R=200, G=110 passes since 200 > 187.
        green.ConvertTo(weightedGreen,MatType.CV_32FC1,1.7);red.ConvertTo(weightedRed,MatType.CV_32FC1,1);Cv2.Compare(weightedRed,weightedGreen,hotter,CmpTypes.GT);Cv2.BitwiseAnd(structuralSignal,hotter,structuralSignal);
        var result=new Mat();Cv2.BitwiseOr(bright,structuralSignal,result);
        // Top 8 rows, left and right 8 columns and an 80 by 22 bottom-right block are cleared.
        Cv2.Rectangle(result,new Rect(0,0,image.Width,8),Scalar.Black,-1);
        Cv2.Rectangle(result,new Rect(Math.Max(0,image.Width-80),image.Height-22,Math.Min(80,image.Width),22),Scalar.Black,-1);
        Cv2.Rectangle(result,new Rect(0,0,8,image.Height),Scalar.Black,-1);
        Cv2.Rectangle(result,new Rect(image.Width-8,0,8,image.Height),Scalar.Black,-1);
        return result;
    }
}
