// Plain stand-in for the Android API (Android.Widget) that cannot run here: nothing from it is called; this file only makes the namespace exist for "using Android.Widget".
namespace Android.Widget
{
    internal static class NamespacePlaceholder
    {
    }
}
