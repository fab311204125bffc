/*
 * A frame has a picture when its three channel deviations sum above 3.
 */
using OpenCvSharp;

namespace Obronex.Meter;

internal static class GameImage
{
    internal static bool HasPicture(Mat frame)
    {
        Cv2.MeanStdDev(frame, out _, out var deviation);
        return deviation.Val0 + deviation.Val1 + deviation.Val2 > 3;
    }
}
