// Stand-in for the outside framework's loader of images embedded as WPF resources.
using System;
using System.Windows.Media.Imaging;

namespace NationalInstruments.Core
{
    /// <summary>Loads resources.</summary>
    public static class ResourceHelpers
    {
        /// <summary>Loads an image resource of the assembly that defines <paramref name="type"/>.</summary>
        /// <param name="type">A type of the assembly that holds the resource.</param>
        /// <param name="path">The resource's path in that assembly, e.g. "Resources/Images/x.png".</param>
        public static BitmapImage LoadBitmapImage(Type type, string path)
        {
            var uri = new Uri("pack://application:,,,/" + type.Assembly.GetName().Name + ";component/" + path.TrimStart('/'), UriKind.Absolute);
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
    }
}
