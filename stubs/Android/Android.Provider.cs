// Plain stand-in for the Android API (Android.Provider) that cannot run here: empty, it only lets "using static Android.Provider.Settings" compile.
namespace Android.Provider
{
    public static class Settings
    {
    }
}
