/*
 * Static helpers shared by the pages. Logging is forwarded to the registered IAppInfoService with
 * level 0, 1 or 2 for info, warning and exception. Toasts are marshalled to the main thread
 * through InvokeOnUiThreadAsync. Server replies are parsed as "-1|message|" errors or "index:name"
 * entries. The two clean-up methods call DoCleanUp on ICleanup members before emptying a
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Toasts;
using Xamarin.Forms;

namespace LanmeRen
{
    /// <summary>
    /// Helpers shared by the pages: colours, logging through the platform, toasts, reply parsing
    /// and clean-up of the status objects.
    /// </summary>
    public static class MiscUtils
    {
        public static readonly Color LightGrayColor = Color.LightGray;
        public static readonly Color LightRedColor = Color.LightCoral;
        public static readonly Color LightGreenColor = Color.LightGreen;
        public static readonly Color DarkRedColor = Color.DarkRed;
        public static readonly Color DarkGreenColor = Color.DarkGreen;

        /// <summary>
        /// One entry of a reply in the form "index:name".
        /// </summary>
        public struct IndexedStruct
        {
            public int index;
            public string name;
        }

        public static void DebugInfo(string msg)
        {
            LogIt(msg, 0);
        }

        public static void DebugWarning(string msg)
        {
            LogIt(msg, 1);
        }

        public static void DebugException(string msg)
        {
            LogIt(msg, 2);
        }

        public static void DebugException(Exception e, string msg)
        {
            LogIt(string.Format("{0}: {1}", msg, e.Message), 2);
        }

        static void LogIt(string msg, int type)
        {
            // When no IAppInfoService is registered, the message is dropped without an error.
            DependencyService.Get<IAppInfoService>()?.LogIt(msg, type);
        }

        public static Task InvokeOnUiThreadAsync(Action action)
        {
            // The task completes only after the action has run on the main thread. It faults if
            // the action threw, and that exception is also logged there.
            var tcs = new TaskCompletionSource<object>();
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    action();
                    tcs.SetResult(null);
                }
                catch (Exception ex)
                {
                    DebugException(string.Format("MiscUtils.InvokeOnUiThreadAsync:{0}", ex.Message));
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }

        public static void DoToast(string text, string title, ToastNotificationType type, int seconds = 3)
        {
            // Fire-and-forget: the returned task is not awaited, so this returns before the toast
            // shows, and a failure is only logged.
            InvokeOnUiThreadAsync(() => DependencyService.Get<IToastNotificator>().Notify(type, title, text, TimeSpan.FromSeconds(seconds)));
        }

        public static void ToastInfo(string text)
        {
            DoToast(text, "Info", ToastNotificationType.Info);
        }

        public static void ToastError(string text)
        {
            DoToast(text, "Error", ToastNotificationType.Error);
        }

        /// <summary>
        /// True when the reply is an error, "-1|message|"; text is then the message. It is logged,
        /// and when isHandled is false also shown as an error toast.
        /// </summary>
        public static bool ErrorWasReturned(string data, string caller, out string text, bool isHandled)
        {
            // text stays empty on every false return, including a null reply.
            text = "";
            if (data == null || !data.StartsWith("-1|"))
                return false;
            // Example: "-1|Bad login|" becomes "Bad login|" after the 3-character prefix, then
            // "Bad login" once the trailing delimiter is trimmed.
            text = TrimDelimiter(data.Substring(3), '|');
            DebugException(string.Format("{0}: {1}", caller, text));
            if (!isHandled)
                ToastError(text);
            return true;
        }

        public static string TrimDelimiter(string data, char delimiter)
        {
            // Removes at most one trailing delimiter, so "a||" becomes "a|".
            return data.EndsWith(delimiter.ToString()) ? data.Substring(0, data.Length - 1) : data;
        }

        public static string TrimDelimiter(string data, string delimiter)
        {
            // An empty delimiter matches every string and removes nothing, so data is returned as
            // is.
            return data.EndsWith(delimiter) ? data.Substring(0, data.Length - delimiter.Length) : data;
        }

        public static IndexedStruct DecodeIndexedParameter(string data)
        {
            // Splits at the first colon: "3:Door" gives 3 and "Door", "3:a:b" gives 3 and "a:b".
            // "Door" or "x:Door" keep index -1 with the whole input as name, because there is no
            // colon or the prefix does not parse.
            IndexedStruct result = new IndexedStruct { index = -1, name = data };
            int split = data.IndexOf(':');
            if (split >= 0 && int.TryParse(data.Substring(0, split), out int index))
            {
                result.index = index;
                result.name = data.Substring(split + 1);
            }
            return result;
        }

        public static void DictionaryCleanUp<K, V>(Dictionary<K, V> dictionary)
        {
            // Values that implement ICleanup are cleaned up before the dictionary is emptied;
            // others are simply dropped.
            foreach (V value in dictionary.Values)
                (value as ICleanup)?.DoCleanUp();
            dictionary.Clear();
        }

        public static void ListCleanUp<T>(List<T> list)
        {
            // Same rule as DictionaryCleanUp, applied to list items.
            foreach (T item in list)
                (item as ICleanup)?.DoCleanUp();
            list.Clear();
        }
    }
}
