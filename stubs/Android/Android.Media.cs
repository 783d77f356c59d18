// Plain stand-in for the Android API (Android.Media) that cannot run here: members return neutral values and do nothing.
namespace Android.Media
{
    /// <summary>Holds what is set; starts in normal mode, normal ringer, speaker off.</summary>
    public class AudioManager
    {
        public Mode Mode { get; set; } = Mode.Normal;
        public RingerMode RingerMode { get; set; } = RingerMode.Normal;
        public bool SpeakerphoneOn { get; set; }
    }

    /// <summary>Same numbers as the Android constants AudioManager.MODE_*.</summary>
    public enum Mode
    {
        Normal = 0,
        InCall = 2,
        InCommunication = 3
    }

    /// <summary>Same numbers as the Android constants AudioManager.RINGER_MODE_*.</summary>
    public enum RingerMode
    {
        Silent = 0,
        Vibrate = 1,
        Normal = 2
    }

    public class MediaMetadataRetriever
    {
        public void SetDataSource(string path)
        {
        }

        /// <summary>No metadata here: always null.</summary>
        public string ExtractMetadata(MetadataKey keyCode)
        {
            return null;
        }

        public void Release()
        {
        }
    }

    /// <summary>Same numbers as the Android constants MediaMetadataRetriever.METADATA_KEY_*.</summary>
    public enum MetadataKey
    {
        VideoWidth = 18,
        VideoHeight = 19,
        VideoRotation = 24
    }
}
