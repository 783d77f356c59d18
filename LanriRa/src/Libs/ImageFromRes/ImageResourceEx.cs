using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriRa.Libs.ImageFromRes
{
    /// <summary>
    /// XAML use: {local:ImageResourceEx Source=Logo.png}. The images are embedded in this assembly
    /// under their bare file names, so Source is the file name alone.
    /// </summary>
    public class ImageResourceEx : IMarkupExtension
    {
        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return ImageSource.FromResource(Source, typeof(ImageResourceEx).Assembly);
        }
    }
}
