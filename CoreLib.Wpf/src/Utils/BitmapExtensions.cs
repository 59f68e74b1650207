using System.IO;
using System.Windows.Media.Imaging;

namespace CoreLib.Wpf.Utils
{
    public static class BitmapExtensions
    {
        /// <summary>
        /// The image encoded as PNG.
        /// </summary>
        public static byte[] ToBytes(this BitmapImage img)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(img));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }
    }
}
