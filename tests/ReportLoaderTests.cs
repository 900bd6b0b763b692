/*
 * Renders a QR code for a URL and samples pixels to check its size, colours, scale and quiet
 * border.
 */
using System.Drawing;
using Xunit;

public class ReportLoaderTests
{
    [Fact]
    public void QrCode_IsDrawnDarkOnLightAtTheScaleInsideTheBorder()
    {
        Bitmap image = ReportLoader.EncodeQrCode("http://10.0.0.5:8501/", -1).ToBitmap(8, 4);

        // Version 2 holds this text: 25 modules, 4 of border on each side, 8 pixels each.
        Assert.Equal((25 + 2 * 4) * 8, image.Width);
        Assert.Equal(image.Width, image.Height);
        Assert.Equal(Color.White.ToArgb(), image.GetPixel(4 * 8 - 1, 4 * 8 - 1).ToArgb());
        // Pixel (32, 32) is the first module, the dark corner of the top-left finder pattern,
        // while (31, 31) just before it is still border.
        Assert.Equal(Color.Black.ToArgb(), image.GetPixel(4 * 8, 4 * 8).ToArgb());
        // Module (1, 1) lies in the finder pattern's light inner ring, so it must be white.
        Assert.Equal(Color.White.ToArgb(), image.GetPixel(5 * 8, 5 * 8).ToArgb());
    }
}
