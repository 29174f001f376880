/*
 * Loads the view and the images that are embedded in the exe.
 */
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

namespace EvdaLin
{
    static class Assets
    {
        static Stream Open(string name) { return typeof(Assets).Assembly.GetManifestResourceStream(name); }

        /// <summary>
        /// Loads a view with XamlReader; it has no code-behind, its elements are found by name.
        /// </summary>
        public static Window Window(string name)
        {
            using (var s = Open(name)) return (Window)XamlReader.Load(s);
        }

        /// <summary>
        /// Decodes an image once and freezes it, so it can be shared by any number of brushes.
        /// </summary>
        public static BitmapImage Image(string name)
        {
            var img = new BitmapImage();
            using (var s = Open(name))
            {
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = s;
                img.EndInit();
            }
            img.Freeze();
            return img;
        }
    }
}
