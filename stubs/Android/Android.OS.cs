// Plain stand-in for the Android API (Android.OS) that cannot run here: members return neutral values and do nothing.
namespace Android.OS
{
    public static class Build
    {
        /// <summary>No ABI here: empty.</summary>
        public static string CpuAbi => "";
    }
}
