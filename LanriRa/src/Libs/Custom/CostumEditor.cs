using Xamarin.Forms;

namespace LanriRa.Libs.Custom
{
    /// <summary>
    /// The chat box. It adds nothing to Editor; being its own type lets a platform head give it a
    /// renderer of its own.
    /// </summary>
    public class CostumEditor : Editor
    {
    }
}
