using System.CodeDom.Compiler;

namespace LanmeRen.Droid
{
    /// <summary>Resource used in the application.</summary>
    [GeneratedCode("Xamarin.Android.Build.Tasks", "13.1.0.5")]
    public partial class Resource
    {
        static Resource()
        {
            Android.Runtime.ResourceIdManager.UpdateIdValues();
        }
    }
}
