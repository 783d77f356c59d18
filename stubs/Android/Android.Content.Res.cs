// Plain stand-in for the Android API (Android.Content.Res) that cannot run here: members return neutral values and do nothing.
namespace Android.Content.Res
{
    using System.IO;

    public class AssetManager
    {
        /// <summary>No asset exists here: always null.</summary>
        public Stream Open(string fileName)
        {
            return null;
        }
    }
}
