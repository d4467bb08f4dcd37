// Stand-in for Silverlight's System.Windows.Media.Imaging.WriteableBitmap:
// only the members that ImageEffect.cs calls. Pixels holds one 32-bit ARGB int a pixel, row after row.
namespace System.Windows.Media.Imaging
{
    public class WriteableBitmap
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
        public int[] Pixels { get; private set; }
        // Silverlight redraws the bitmap here; there is no renderer, so nothing to do.
        public void Invalidate()
        {
        }
    }
}
