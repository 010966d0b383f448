/*
 * Base for content pages that must implement IUnregister's Unregister.
 */
using Xamarin.Forms;

namespace LanmeRen
{
    public abstract class SOLVETORPage : ContentPage, IUnregister
    {
        public abstract void Unregister();
    }

}
