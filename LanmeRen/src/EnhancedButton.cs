using Xamarin.Forms;

namespace LanmeRen
{
    /// <summary>
    /// Button with text and image used by the events filter bar and the device grid.
    /// </summary>
    public class EnhancedButton : Button
    {
    }
}
