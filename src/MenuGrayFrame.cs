using OpenCvSharp;

namespace Obronex.Meter;

/// <summary>Version en niveaux de gris d'une image capturée.</summary>
internal sealed class MenuGrayFrame(Mat source) : IDisposable
{
    /// <summary>
    /// Created before Image is initialized, so Image can pick either the source or this converted
    /// copy.
    /// </summary>
    private readonly Mat? converted = CreateGrayImage(source);

    /// <summary>Matrice prête à traiter, quel que soit le format renvoyé par la capture.</summary>
    internal Mat Image => source.Channels() == 1 ? source : converted!;

    static Mat? CreateGrayImage(Mat source)
    {
        if (source.Channels() == 1) return null;
        var converted = new Mat();
        try
        {
            // Four channels are treated as BGRA and anything else as BGR, matching common screen
            // capture formats.
            var conversion = source.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY;
            Cv2.CvtColor(source, converted, conversion);
            return converted;
        }
        catch
        {
            // The partly filled Mat is released before rethrowing, since no owner exists yet to
            // dispose it.
            converted.Dispose();
            throw;
        }
    }

    /// <summary>Libère la copie créée uniquement pour les frames non grises.</summary>
    public void Dispose() => converted?.Dispose();
}
