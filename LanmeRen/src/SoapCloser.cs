/*
 * Holds a sender and a result until an asynchronous client close completes. FinishClose then
 * passes them to the stored callback, and does nothing if that callback is null.
 */
namespace LanmeRen
{
    public class SoapCloser
    {
        public delegate void FinishCloseDelegate(object sender, object eventParm);
        private object _sender;
        private object _eventParm;
        private FinishCloseDelegate _finishClose;

        public SoapCloser(object s, object e, FinishCloseDelegate f)
        {
            _sender = s;
            _eventParm = e;
            _finishClose = f;
        }

        public void FinishClose()
        {
            _finishClose?.Invoke(_sender, _eventParm);
        }
    }
}
