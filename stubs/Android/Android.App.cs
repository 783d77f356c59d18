// Plain stand-in for the Android API (Android.App) that cannot run here: members return neutral values and do nothing.
namespace Android.App
{
    using Android.Content;

    /// <summary>Only used as the type of AndroidStateApp.LastActivity; Assets comes from Context.</summary>
    public class Activity : Context
    {
    }

    public class Application
    {
        static readonly Context context = new Context();

        /// <summary>The application context: one plain Context whose only service is the stand-in AudioManager.</summary>
        public static Context Context => context;
    }

    public class ActivityManager
    {
        /// <summary>Leaves the given info untouched, so its Importance stays at the default (not Foreground).</summary>
        public static void GetMyMemoryState(RunningAppProcessInfo outState)
        {
        }

        public class RunningAppProcessInfo
        {
            public Importance Importance { get; set; }
        }
    }

    /// <summary>Same number as the Android constant IMPORTANCE_FOREGROUND.</summary>
    public enum Importance
    {
        Foreground = 100
    }
}
