// Plain stand-in for the Android API (Android.Content) that cannot run here: members return neutral values and do nothing.
namespace Android.Content
{
    using Android.Content.Res;
    using Android.Media;

    public class Context
    {
        public const string AudioService = "audio";

        static readonly AudioManager audioManager = new AudioManager();

        /// <summary>No assets here.</summary>
        public virtual AssetManager Assets => null;

        /// <summary>The stand-in AudioManager for AudioService, null for any other service.</summary>
        public virtual object GetSystemService(string name)
        {
            return name == AudioService ? audioManager : null;
        }
    }
}
