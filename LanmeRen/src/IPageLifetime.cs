/*
 * Internal contract with two parameterless calls, NavPush and NavPop, for pages to implement.
 */
using Xamarin.Forms;

namespace LanmeRen
{
    internal interface IPageLifetime
    {
        void NavPop();
        void NavPush();
    }
}
