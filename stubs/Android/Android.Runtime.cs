// Plain stand-in for the Android API (Android.Runtime) that cannot run here: nothing from it is called; this file only makes the namespace exist for "using Android.Runtime".
namespace Android.Runtime
{
    internal static class NamespacePlaceholder
    {
    }
}
