// Stand-in for the shared half of Toasts.Forms.Plugin (Plugin.Toasts), which no package registry serves.
// Each platform registers its IToastNotificator with Xamarin.Forms' DependencyService.
using System;
using System.Threading.Tasks;

namespace Plugin.Toasts
{
    public enum ToastNotificationType
    {
        Info,
        Error
    }

    public interface IToastNotificator
    {
        Task<bool> Notify(ToastNotificationType type, string title, string description, TimeSpan duration);
    }
}
