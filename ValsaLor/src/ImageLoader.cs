using System.Drawing;
using System.IO;

namespace ValsaLor
{
    internal static class ImageLoader
    {
        /// <summary>
        /// The file is read into memory and copied, so no lock stays on it once this returns.
        /// </summary>
        public static Image LoadUnlocked(string path)
        {
            using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(path)))
            using (Image image = Image.FromStream(stream))
                return new Bitmap(image);
        }
    }
}
